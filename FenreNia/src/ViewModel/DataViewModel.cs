/*
 * Id-and-name pair used for the vali, matrix and analysis lists.
 */
namespace FenreNia.ViewModel
{
    public class DataViewModel
    {
        public int ID { get; set; }
        public string Name { get; set; }
    }
}
