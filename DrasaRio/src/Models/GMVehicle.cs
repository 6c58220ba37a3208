/*
 * Handles PID requests for a vehicle that Identify accepts for any VIN. GetAlternateRequestBytes
 * rewrites the mode and the first two request bytes for Voltage and for two Oil Pressure
 * alternates. OverrideStartupPidConfiguration uses those same request bytes to append a send,
 * wait, receive, scale and format sequence to the caller's command list.
 */
using DrasaRio.Interfaces;

namespace DrasaRio.Models;

public class GMVehicle : IOemVehicle
{
    public static async Task<GMVehicle> Identify(string vin, ZeusDevice zeusDevice)
    {
        return new GMVehicle();
    }

    public (bool alternatePidOverride, byte mode, byte[] requestBytes) GetAlternateRequestBytes(string pidName, uint canTxId, uint canRxId, byte mode, byte[] requestBytes, int alternateIndex)
    {
        // Writes into the caller's requestBytes array, which needs at least two elements, and
        // returns it. PIDs other than Voltage and Oil Pressure come back unchanged with override
        // true.
        bool alternatePidOverride = true;

        // Voltage
        if (pidName.Equals("Voltage"))
        {
            mode = 0x01;
            requestBytes[0] = 0x00;
            requestBytes[1] = 0x42;
        }

        // Oil pressure
        else if (pidName.Equals("Oil Pressure"))
        {
            alternatePidOverride = false;
            mode = 0x22;

            if (alternateIndex == 0)
            {
                requestBytes[0] = 0x14;
                requestBytes[1] = 0x70;
            }
            else if (alternateIndex == 1)
            {
                requestBytes[0] = 0x11;
                requestBytes[1] = 0x5C;
            }
            else
            {
                // Indexes past 1 get mode 0xFF and leave the request bytes as they were.
                mode = 0xFF;
            }
        }

        return (alternatePidOverride, mode, requestBytes);
    }

    public async Task<(bool success, byte commandIndex)> OverrideStartupPidConfiguration(List<ZeusEsp32Message> commandList, byte commandIndex, string pidName, int port, int alternatePidIndex = 0)
    {
        bool success = false;
        byte requestByte1 = 0x00;
        byte requestByte2 = 0x00;
        byte responseOffset = 17;
        float a = 0.01f;
        float b = 0.00f;

        if (pidName.Equals("Voltage"))
        {
            requestByte1 = 0x00;
            requestByte2 = 0x42;
            responseOffset = 18;
            a = 0.001f;
            b = 0f;
            success = true;
        }
        else if (pidName.Equals("Oil Pressure"))
        {
            if (alternatePidIndex == 0)
            {
                requestByte1 = 0x14;
                requestByte2 = 0x70;
                responseOffset = 17;
                a = 0.577f;
                b = 0;
                success = true;
            }
            else if (alternatePidIndex == 1)
            {
                requestByte1 = 0x11;
                requestByte2 = 0x5C;
                responseOffset = 17;
                a = 0.65f;
                b = -17.5f;
                success = true;
            }
        }

        // The frame to 0x7E0 always uses 0x22, and the receive step expects 0x62 followed by the
        // same two request bytes. Its first match byte is (responseOffset & 0xF) + 3, so 4 for
        // offset 17 and 5 for offset 18. From index 10 the send is 10, the delay 11, the receive
        // 12 with target 15, the math step 13 and the format step 14, and 15 is returned.
        if (success)
        {
            // First request
            // 02 1F E0 03 22 14 70 00 00 00 00
            commandList.Add(ZeusEsp32Message.SendCANMessage(commandIndex++, 0x7E0, new byte[] { 0x03, 0x22, requestByte1, requestByte2, 0x00, 0x00, 0x00, 0x00 }));
            commandList.Add(ZeusEsp32Message.Delay(commandIndex++, 1));

            // Get the response not the ack
            // 02 1F E8 06 62 14 70 07 4E 65 2f
            commandList.Add(ZeusEsp32Message.CANReceiveTransmitSaveTemporaryOrJump(
                commandIndex++,
                0x7E8,
                new byte[] { (byte)((responseOffset & 0xF) + 3), 0x62, requestByte1, requestByte2 }, // Request bytes
                4,
                responseOffset,
                (byte)(commandIndex + 2)));

            // Convert to proper units
            commandList.Add(ZeusEsp32Message.PerformMathOperation(commandIndex++, a, b));

            commandList.Add(ZeusEsp32Message.SerialSendFormattedString(commandIndex++, $"$GDS{port}, ,%f, "));
        }

        return (success, commandIndex);
    }
}
