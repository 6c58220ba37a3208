namespace DrasaRio.Models;

/// <summary>
/// Data type of a PID value, named as the PID list XML writes it (Gauge reads the width and sign
/// from it).
/// </summary>
public enum DataTypes
{
    int8,
    uint8,
    int16,
    uint16
}
