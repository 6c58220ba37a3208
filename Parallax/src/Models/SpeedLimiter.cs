/*
 * Reads and writes a float setting through the "SpeedLimiter" entry of Feature.FeatureList,
 * reporting exceptions as text through the device given to the constructor.
 */
using CANDeviceLibrary.Interfaces;

namespace Parallax.Models
{
    public class SpeedLimiter
    {
        private IPCPDevice Parallax;

        /// <summary>
        /// Write-only. It forwards text to the device's IncludeTextMessage handler and does nothing
        /// when the device or the handler is null.
        /// </summary>
        protected string? StatusMessage { set { Parallax?.IncludeTextMessage?.Invoke(value); } }

        public SpeedLimiter(IPCPDevice parallax)
        {
            Parallax = parallax;
        }

        public async Task<float> ReadSpeedLimiter()
        {
            // Stays 0 when the feature is absent or the read throws, so a 0 result also covers
            // those cases.
            float returnValue = 0;

            await Task.Run(async () =>
            {
                try
                {
                    if (Feature.FeatureList.ContainsKey("SpeedLimiter"))
                    {
                        returnValue = await Feature.FeatureList["SpeedLimiter"].ReadFloat(true);
                    }
                }
                catch (Exception ex)
                {
                    StatusMessage = "SpeedLimiter Read Exception: " + ex.Message;
                }
            });

            return returnValue;
        }

        public async Task<bool> WriteSpeedLimiter(float value)
        {
            bool complete = false;
            bool success = false;

            await Task.Run(async () =>
            {
                StatusMessage = "SpeedLimiter Write";

                try
                {
                    // There is no ContainsKey check here. An exception from the lookup or the
                    // write lands in the catch and leaves success false, as does WriteFloat
                    // returning false.
                    if (await Feature.FeatureList["SpeedLimiter"].WriteFloat(value, true))
                    {
                        success = true;
                        complete = true;
                    }
                }
                catch (Exception ex)
                {
                    StatusMessage = "SpeedLimiter Write Exception: " + ex.Message;
                    complete = true;
                }
                finally
                {
                    complete = true;
                }
            });

            while (!complete)
            {
                await Task.Delay(100);
            }

            return success;
        }
    }
}
