/*
 * Declares vehicle-specific hooks that swap a PID's mode and request bytes, or add to a startup
 * command list and return a command index.
 */
using DrasaRio.Models;

namespace DrasaRio.Interfaces;

public interface IOemVehicle
{
    (bool alternatePidOverride, byte mode, byte[] requestBytes) GetAlternateRequestBytes(string pidName, uint canTxId, uint canRxId, byte mode, byte[] requestBytes, int alternateIndex);
    Task<(bool success, byte commandIndex)> OverrideStartupPidConfiguration(List<ZeusEsp32Message> commandList, byte commandIndex, string pidName, int port, int alternatePidIndex = 0);
}
