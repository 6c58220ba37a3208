/*
 * Carries an upload request: token, identifiers, network URL, file type, user, device serial, file
 * data, message and item.
 */
namespace DaldaLix.Models
{
	public class UploadFile
	{
		public string Token { get; set; }
		public string Identifier { get; set; }
		public string NetworkUrl { get; set; }
		public string FileType { get; set; }
		public string UserGuid { get; set; }
		public string SerialNumber { get; set; }
		public string FileData {  get; set; }
		public string Message {  get; set; }
		public Item Item {  get; set; }
    }
}
