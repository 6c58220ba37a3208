/*
 * Implements IVehicle without any vehicle PID work: validity, PID checks and data-acquisition
 * start/stop all report success without touching the CAN bus. Its only real output is in the
 * running-configuration step, which appends one serial formatted-string command for the given port
 * and advances the command index. The lazily created shared instance wraps BleCentral.Instance,
 * while the public constructor accepts any IBleCentral.
 */
using DrasaRio.Interfaces;
using DrasaRio.Services;

namespace DrasaRio.Models
{
    public class SensorOnlyVehicle : IVehicle
    {
        // Singleton instance of the sensor-only vehicle
        public static SensorOnlyVehicle Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new SensorOnlyVehicle(BleCentral.Instance);
                }

                return _instance;
            }
        }

        private static SensorOnlyVehicle _instance = null;

        IBleCentral _bleCentral;
        private ZeusDevice _zeusDevice;

        public SensorOnlyVehicle(IBleCentral bleCentral)
        {
            _bleCentral = bleCentral;
        }

        public bool IsValid => true;
        /// <summary>
        /// The CAN speed is fixed at 500K whatever the vehicle.
        /// </summary>
        public ZeusEsp32Message.CommandTypes CanSpeed => ZeusEsp32Message.CommandTypes.CANSpeed500K;

        public async Task<(bool, byte, byte)> CreateStartupConfigurationInitialization(List<ZeusEsp32Message> commandList, byte commandIndex)
        {
            // Both returned index slots are the input index unchanged, because no commands are
            // added to the list.
            return (true, commandIndex, commandIndex);
        }

        public async Task<(bool success, byte commandIndex)> CreateStartupConfigurationAfterInitializtion(List<ZeusEsp32Message> commandList, byte commandIndex)
        {
            return (true, commandIndex);
        }

        public async Task<(bool success, byte commandIndex)> CreateStartupConfigurationRunning(List<ZeusEsp32Message> commandList, byte commandIndex, string pidName, uint saeCanTxId, uint saeCanRxId, byte saeRequestId, byte saeDataType, float saeM, float saeB, int port, int alternatePidIndex = 0)
        {

            // Post-increment gives the message the current index and then advances it, so an index
            // of 5 yields message 5 and returns 6; only port goes into the string, and the SAE
            // parameters are ignored.
            commandList.Add(ZeusEsp32Message.SerialSendFormattedString(commandIndex++, $"$GDG{port}, "));

            return (true, commandIndex);
        }

        /// <summary>
        /// Sends nothing; the task completes with no reply.
        /// </summary>
        public Task<CANMessage> SendReceiveAsync(CANMessage sendMessage, int timeout_ms = 0, bool blockUntilCallback = true, int responsePacketCount = 1)
        {
            return Task.FromResult<CANMessage>(null);
        }
        public async Task<bool> StartCANDaqing(List<SAEPid> obdiiPidList, Func<ZeusDevice.ZeusPID, Task> onData)
        {
            return true;
        }
        public async Task<bool> StopCANDaqing()
        {
            return true;
        }
        public async Task<bool> VerifyVehicleHasPidSetup()
        {
            return true;
        }
        public async Task<int> VerifyVehicleHasPid(string pidName, uint canTxId, uint canRxId, byte mode, byte[] requestBytes)
        {
            // Returns 1 for every PID name and request.
            return 1;
        }
        public bool VerifyPidDefinition(string pidName)
        {
            return true;
        }
    }
}
