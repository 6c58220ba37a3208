/*
 * Reads and writes the four-byte TPMS setting through the "TPMSMod" entry in Feature.FeatureList,
 * running each device call on a pool thread. Status and read errors go to the device's
 * text-message callback when one is set.
 */
using CANDeviceLibrary.Interfaces;
using System;
using System.Threading.Tasks;

namespace Parallax.Models
{
    public class TPMS
    {
        private IPCPDevice? Parallax;

        public TPMS(IPCPDevice? parallax)
        {
            Parallax = parallax;
        }

        /// <summary>
        /// Write-only; the message is dropped when there is no device or no callback.
        /// </summary>
        protected string? StatusMessage { set { if (Parallax != null && Parallax.IncludeTextMessage != null) Parallax.IncludeTextMessage(value); } }

        public async Task<byte[]?> ReadTPMS()
        {
            // Stays null when the feature is absent or the read throws, so callers must check for
            // null.
            byte[]? returnValue = null;

            await Task.Run(async () =>
            {
                try
                {
                    if (Feature.FeatureList.ContainsKey("TPMSMod"))
                    {
                        returnValue = (BitConverter.GetBytes(
                            await Feature.FeatureList["TPMSMod"].ReadInt(true)));

                        // BitConverter uses machine byte order; on a little-endian host, reversing
                        // puts the most significant byte first, so 0x01020304 becomes 01 02 03 04.
                        Array.Reverse(returnValue);
                    }
                }
                catch (System.Exception fe)
                {
                    StatusMessage = "TPMS Read Exception: " + fe.Message;
                }
            });

            return returnValue;
        }

        public async Task<bool> WriteTPMS(byte enabledByte0, byte enabledByte1, byte tpmsFront, byte tpmsRear)
        {
            bool complete = false;
            bool success = false;

            await Task.Run(async () =>
            {
                StatusMessage = "TPMS Write";
                Feature feature = Feature.FeatureList["TPMSMod"];
                byte[] writeBytes = new byte[] { enabledByte0, enabledByte1, tpmsFront, tpmsRear };

                // A false result from WriteBytes leaves success false, so the caller gets false.
                if (await feature.WriteBytes(writeBytes, true))
                    success = true;

                complete = true;
            });

            while (!complete)
                await Task.Delay(100);

            return success;
        }
    }
}
