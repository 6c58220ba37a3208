/*
 * Recognises a vehicle by VIN prefix and supplies its PID handling. Alternate requests always come
 * back with mode 0xFF. Three named PIDs get a startup sequence appended to the caller's command
 * list, which reads a CAN frame, scales the value and sends it to a port, with the command index
 * passed in and returned.
 */
using DrasaRio.Interfaces;

namespace DrasaRio.Models;

public class AmpereEVVehicle : IOemVehicle
{
    public static async Task<AmpereEVVehicle> Identify(string vin, ZeusDevice zeusDevice)
    {
        AmpereEVVehicle ampereVehicle = null;

        // Any other VIN yields null, so callers must check the result; a null vin throws.
        if (vin.StartsWith("1G1"))
        {
            ampereVehicle = new AmpereEVVehicle();
        }

        return ampereVehicle;
    }

    public (bool alternatePidOverride, byte mode, byte[] requestBytes) GetAlternateRequestBytes(string pidName, uint canTxId, uint canRxId, byte mode, byte[] requestBytes, int alternateIndex)
    {
        // Every call reports an override with mode 0xFF, the same mode GMVehicle hands back once
        // its Oil Pressure alternates run out.
        mode = 0xFF;

        return (true, mode, requestBytes);
    }

    public async Task<(bool success, byte commandIndex)> OverrideStartupPidConfiguration(List<ZeusEsp32Message> commandList, byte commandIndex, string pidName, int port, int alternatePidIndex = 0)
    {
        bool success = false;

        // Constants
        uint txId = 0;
        byte offset = 17;
        byte length = 0;
        float a = 1.0f;
        float b = 0.0f;

        bool processPid = false;

        // Set specific PID parameters
        switch (pidName)
        {
            // S804 supported
            case "Speedometer":
                txId = 0x323;
                offset = 18;
                length = 0;
                a = 0.0078125f;
                b = -250.0f;
                processPid = true;
                break;

            // S283 supported
            case "Coolant Temperature":
                txId = 0x315;
                offset = 17;
                length = 7;
                a = 1.0f;
                b = -40.0f;
                processPid = true;
                break;

            // S30 supported
            case "Voltage":
                // Voltage reads the same 0x315 frame as Coolant Temperature, but two bytes at
                // offset 18 instead of seven at offset 17.
                txId = 0x315;
                offset = 18;
                length = 2;
                a = 1.0f;
                b = 0.0f;
                processPid = true;
                break;
        }

        // Four commands are added. The jump target is computed after commandIndex++ has already
        // run, so from a starting index of 5 the delay is 5, the receive is 6 with target 9, the
        // math step is 7 and the format step is 8. The method then returns 9 as the next free
        // index. Unknown PID names add nothing and return the index unchanged with success false.
        if (processPid)
        {
            // Delay
            commandList.Add(ZeusEsp32Message.Delay(commandIndex++, 1));

            // Get Speed
            commandList.Add(ZeusEsp32Message.CANReceiveTransmitSaveTemporaryOrJump(
                commandIndex++,
                txId,
                new byte[1], // Request bytes
                length,
                offset,
                (byte)(commandIndex + 2)));

            // Convert speed to proper units
            commandList.Add(ZeusEsp32Message.PerformMathOperation(commandIndex++, a, b));

            // Format Speed
            commandList.Add(ZeusEsp32Message.SerialSendFormattedString(commandIndex++, $"$GDS{port}, ,%f, "));

            success = true;
        }

        return (success, commandIndex);
    }
}
