using DrasaRio.Models;

namespace DrasaRio.Interfaces;

public interface IVehicle
{
    bool IsValid { get; }
    ZeusEsp32Message.CommandTypes CanSpeed { get; }
    /// <summary>
    /// Each step returns the next commandIndex, which the following step takes as input; the
    /// initialization step also returns the command whose jump target is patched (255 = none).
    /// </summary>
    Task<(bool success, byte commandIndex, byte fixUpCommandIndex)> CreateStartupConfigurationInitialization(List<ZeusEsp32Message> commandList, byte commandIndex);
    Task<(bool success, byte commandIndex)> CreateStartupConfigurationAfterInitializtion(List<ZeusEsp32Message> commandList, byte commandIndex);
    /// <summary>
    /// saeM and saeB are passed with the data type and request id to set up a PID on the given
    /// port.
    /// </summary>
    Task<(bool success, byte commandIndex)> CreateStartupConfigurationRunning(List<ZeusEsp32Message> commandList, byte commandIndex, string pidName, uint saeCanTxId, uint saeCanRxId, byte saeRequestId, byte saeDataType, float saeM, float saeB, int port, int alternatePidIndex = 0);
    /// <summary>
    /// responsePacketCount defaults to one packet.
    /// </summary>
    Task<CANMessage> SendReceiveAsync(CANMessage sendMessage, int timeout_ms = 0, bool blockUntilCallback = true, int responsePacketCount = 1);
    Task<int> VerifyVehicleHasPid(string pidName, uint canTxId, uint canRxId, byte mode, byte[] requestBytes);
    Task<bool> VerifyVehicleHasPidSetup();
    bool VerifyPidDefinition(string pidName);
    Task<bool> StartCANDaqing(List<SAEPid> obdiiPidList, Func<ZeusDevice.ZeusPID, Task> onData);
    Task<bool> StopCANDaqing();
}
