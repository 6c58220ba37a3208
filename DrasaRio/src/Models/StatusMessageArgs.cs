/*
 * Event argument carrying one status text, fixed at construction.
 */
namespace DrasaRio.Models;

public class StatusMessageArgs : EventArgs
{
    public string Message { get; }

    public StatusMessageArgs(string message)
    {
        Message = message;
    }
}
