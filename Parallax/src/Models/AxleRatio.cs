namespace Parallax.Models
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Threading.Tasks;

    /// <summary>
    /// THis class reads and writes the Axle Ratio values in the PCM
    /// </summary>
    public class AxleRatio
    {
        /// <summary>
        /// A reference to the device used for status message handling
        /// </summary>
        private CANDeviceLibrary.Interfaces.IPCPDevice Parallax;

        /// <summary>
        /// Initializes a new instance of the <see cref="AxleRatio"/> class.
        /// </summary>
        /// <param name="parallax">The device reference indicating the Parallax base module</param>
        public AxleRatio(CANDeviceLibrary.Interfaces.IPCPDevice parallax)
        {
            this.Parallax = parallax;
        }

        /// <summary>
        /// The interface to use when updating user messages
        /// </summary>
        protected string StatusMessage
        {
            set
            {
                if ((this.Parallax != null) && (this.Parallax.IncludeTextMessage != null))
                {
                    this.Parallax.IncludeTextMessage(value);
                }
            }
        }

        /// <summary>
        /// The read state request for getting the stock and user selected Axle Ratio
        /// </summary>
        public async Task<List<float>> ReadAxleRatio()
        {
            // An empty list means the AxleMod feature is absent or the read failed; one entry
            // means the modified ratio only; two mean stock then modified.
            List<float> axleRatios = new List<float>();

            await Task.Run(async () =>
            {
                try
                {
                    if (Feature.FeatureList.ContainsKey("AxleMod") == true)
                    {
                        Feature axleMod = Feature.FeatureList["AxleMod"];

                        if (Feature.FeatureList.ContainsKey("AxleStock") == true)
                        {
                            Feature axleStock = Feature.FeatureList["AxleStock"];

                            float stock = await axleStock.ReadFloat();
                            float mod = await axleMod.ReadFloat();

                            axleRatios.Add(stock);
                            axleRatios.Add(mod);
                        }
                        else
                        {
                            // Without AxleStock the modified ratio is stored as an integer in
                            // thousandths, so 3730 reads as 3.73.
                            float ratio = await axleMod.ReadInt() * 0.001f;

                            axleRatios.Add(ratio);
                        }
                    }
                }
                catch (Exception ex)
                {
                    this.StatusMessage = "Axle Ratio Read Exception: " + ex.Message;
                }
            });

            return axleRatios;
        }

        /// <summary>
        /// The write request for setting the stock and user selected Axle Ratio
        /// </summary>
        public async Task<bool> WriteAxleRatio(float Stock, float Mod)
        {
            // Set on every path, including after an exception, so the polling loop below ends.
            bool readComplete = false;
            bool successful = false;

            await Task.Run(async () =>
            {
                this.StatusMessage = "Tire Size Write";

                try
                {
                    // The indexer throws if AxleMod is missing, and the catch then reports that
                    // error.
                    Feature axleMod = Feature.FeatureList["AxleMod"];

                    if (Feature.FeatureList.ContainsKey("AxleStock") == false)
                    {
                        // Thousandths in big-endian byte order to match the integer read path; for
                        // example 3.73 becomes 3730, rounded to the nearest thousandth.
                        int value = (int)Math.Round(Mod * 1000.0f);

                        byte[] temp = BitConverter.GetBytes(value);
                        Array.Reverse(temp);

                        if (await axleMod.WriteBytes(temp) == true)
                        {
                            successful = true;
                            readComplete = true;
                        }
                    }
                    else
                    {
                        // Stock is written first, and the modified ratio only if that write
                        // succeeds.
                        bool complete = await Feature.FeatureList["AxleStock"].WriteFloat(Stock);

                        if (complete == true)
                        {
                            complete = await axleMod.WriteFloat(Mod);

                            if (complete == true)
                            {
                                successful = true;
                                readComplete = true;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    this.StatusMessage = "Axle Ratio Write Exception: " + ex.Message;
                    readComplete = true;
                }

                readComplete = true;
            });

            while (readComplete == false)
            {
                await Task.Delay(100);
            }

            return successful;
        }
    }
}
