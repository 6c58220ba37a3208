/*
 * Describes an update item; PulsarBroker.InstallFile reads Filename and SetBootloaderMode from it.
 */
namespace DaldaLix.Models
{
	public class ItemMetadata
	{
		public string UpdateType { get; set; }
		public string Name { get; set; }
		public string Filename { get; set;}
		public bool MainCal { get; set; }
		public bool SetBootloaderMode { get; set; }
		public string Origination { get; set; }
	}
}
