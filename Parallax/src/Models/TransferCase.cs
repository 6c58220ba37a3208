/*
 * Reads and writes the "TransferCase" entry of Feature.FeatureList, returning 0 or false when that
 * entry is absent, and forwards status text to the device's IncludeTextMessage delegate.
 */
using CANDeviceLibrary.Interfaces;

namespace Parallax.Models
{
    public class TransferCase
    {
        private IPCPDevice Parallax { get; set; }
        public TransferCase(IPCPDevice parallax) {
            Parallax = parallax;
        }
        
        /// <summary>
        /// Write-only; text is dropped when the device or its delegate is null.
        /// </summary>
        protected string StatusMessage { 
            set {
                if (Parallax != null && Parallax.IncludeTextMessage != null) {
                    Parallax.IncludeTextMessage(value);
                }
            }
        }

        public async Task<float> ReadTransferCase() {
            float result = 0.0f;
            if (Feature.FeatureList.ContainsKey("TransferCase")) {
                result = (await Feature.FeatureList["TransferCase"].ReadInt(true, 0));
            }
            return result;
        }
        public async Task<bool> WriteTransferCase(float value) {
            bool result = false;
            if (Feature.FeatureList.ContainsKey("TransferCase")) {
                Feature feature = Feature.FeatureList["TransferCase"];
                // Scaled by 1000 and rounded to the nearest thousandth, so 2.5 becomes 2500.
                int temp = (int)Math.Round(value * 1000.0f);
                byte[] data = BitConverter.GetBytes(temp);
                // BitConverter gives bytes in host order; reversing them makes them big-endian on
                // little-endian hosts, so 2500 (0x000009C4) goes out as 00 00 09 C4.
                Array.Reverse(data);
                
                // The result is true only when WriteBytes reports success.
                if (await feature.WriteBytes(data, true)) {
                    result = true;
                }
            }
            return result;
        }        
	}
}
