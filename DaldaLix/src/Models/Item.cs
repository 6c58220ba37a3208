/*
 * Pairs an item identifier with the metadata describing that item.
 */
namespace DaldaLix.Models
{
	public class Item
	{
		public string Identifier { get; set; }
		public ItemMetadata Metadata { get; set; }
    }
}
