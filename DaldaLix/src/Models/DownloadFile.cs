/*
 * Describes a downloaded file: identifiers, name, data as a string, and its Item.
 */
namespace DaldaLix.Models
{
	public class DownloadFile
	{
		public string Identifier { get; set; }
		public string Filename { get; set; }
		public string Filedata { get; set; }
		public Item Item { get; set; }
	}
}
