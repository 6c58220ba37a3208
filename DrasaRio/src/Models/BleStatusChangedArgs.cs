/*
 * Event arguments carrying a status string fixed at construction.
 */
namespace DrasaRio.Models;

public class BleStatusChangedArgs : EventArgs
{
    public string Status { get; }

    public BleStatusChangedArgs(string status)
    {
        Status = status;
    }
}
