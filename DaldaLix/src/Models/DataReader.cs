/*
 * Wraps a single string property holding file data.
 */
namespace DaldaLix.Models
{
    public class DataReader
    {
        public string Filedata { get; set; }
    }
}
