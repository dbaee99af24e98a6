/*
 * Record of an ID with two text fields, Updated and UpdatedBy.
 */
namespace FenreNia.ViewModel
{
    public class HistoryViewModel
    {
        public int ID { get; set; }
        public string Updated { get; set; }
        public string UpdatedBy { get; set; }
    }
}
