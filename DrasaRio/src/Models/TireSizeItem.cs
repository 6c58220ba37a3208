/*
 * Holds a tire size result for a VIN, with the same error codes and zero-defaulted NAK value as
 * the pressure result.
 */
namespace DrasaRio.Models;

public class TireSizeItem
{
    public float Size { get; set; }
    public string Vin { get; set; }
    public ErrorMessages Error { get; set; }
    public int NakValue { get; set; } = 0;

    // Enum to represent possible error messages
    public enum ErrorMessages
    {
        None = 0,
        GeneralError = 1,
        BadVinLocked = 2,
        VehicleResponseNak = 3
    }
}
