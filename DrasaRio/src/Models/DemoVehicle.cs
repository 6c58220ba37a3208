/*
 * Implements IVehicle with fixed results and no vehicle traffic: every check succeeds, and the
 * startup configuration methods append nothing to the command list and return the index they were
 * given. It is reached through one lazily created shared instance and holds no other state.
 */
using System.Collections.Generic;
using System;
using System.Threading.Tasks;
using static DrasaRio.Models.ZeusDevice;
using DrasaRio.Interfaces;
using DrasaRio.Models;
namespace DrasaRio.Models;

public class DemoVehicle : IVehicle
{
    private static DemoVehicle? _instance;
    public static DemoVehicle Instance
    {
        get
        {
            // Created on the first read of Instance; later reads return that same object.
            if (_instance == null)
            {
                _instance = new DemoVehicle();
            }
            return _instance;
        }
    }

    public bool IsValid { get => true; }

    public ZeusEsp32Message.CommandTypes CanSpeed => ZeusEsp32Message.CommandTypes.CANSpeed250K;

    public async Task<bool> VerifyVehicleHasPidSetup()
    {
        return true;// always yes for demo
    }

    public async Task<int> VerifyVehicleHasPid(string pidName, uint canTxId, uint canRxId, byte mode, byte[] requestBytes)
    {
        return 1; // always index 1 for demo
    }

    public bool VerifyPidDefinition(string pidName)
    {
        return true; // always true for demo
    }

    public async Task<(bool success, byte commandIndex, byte fixUpCommandIndex)> CreateStartupConfigurationInitialization(List<ZeusEsp32Message> commandList, byte commandIndex)
    {
        // Nothing is appended, so the incoming index comes back unchanged alongside 0xFF as the
        // fix-up index.
        return (true, commandIndex, 0xFF);
    }

    public async Task<(bool success, byte commandIndex)> CreateStartupConfigurationAfterInitializtion(List<ZeusEsp32Message> commandList, byte commandIndex)
    {
        return (true, commandIndex);
    }

    public async Task<(bool success, byte commandIndex)> CreateStartupConfigurationRunning(List<ZeusEsp32Message> commandList, byte commandIndex, string pidName, uint saeCanTxId, uint saeCanRxId, byte saeRequestId, byte saeDataType, float saeM, float saeB, int port, int alternatePidIndex = 0)
    {
        return (true, commandIndex);
    }
   
    public Task<CANMessage> SendReceiveAsync(CANMessage sendMessage, int timeout_ms = 0, bool blockUntilCallback = true, int responsePacketCount = 1)
    {
        // Completes at once with a null message; the timeout, blocking flag and packet count are
        // ignored.
        return Task.FromResult<CANMessage>(null);
    }

    public async Task<bool> StartCANDaqing(List<SAEPid> obdiiPidList, Func<ZeusPID, Task> onData)
    {
        // onData is never called, so no PID data reaches the caller.
        return true;
    }

    public async Task<bool> StopCANDaqing()
    {
        return true;
    }
}
