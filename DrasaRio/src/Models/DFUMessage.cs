/*
 * Holds a raw payload and an error text for one message.
 */
namespace DrasaRio.Models;

public class DFUMessage
{
    public byte[] Data { get; set; }
    public string Error { get; set; }
}
