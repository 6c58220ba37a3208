/*
 * Holds front and rear tire pressure results for a VIN, with an error code and a NAK value that
 * defaults to zero.
 */
namespace DrasaRio.Models;

public class TirePressureItem
{
    public int Front { get; set; }
    public int Rear { get; set; }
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
