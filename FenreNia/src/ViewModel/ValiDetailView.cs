/*
 * A plain data holder with settable properties and no logic.
 */
namespace FenreNia.ViewModel
{
	public class ValiDetailView
	{
		public int ID { get; set; }
		public string ShortName { get; set; }
		public string Description { get; set; }
		public string Path { get; set; }
	}
}
