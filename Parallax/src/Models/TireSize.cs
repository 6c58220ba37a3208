/*
 * Reads and writes tire size through the "TireSizeMod" entry and an optional "TireSizeStock" entry
 * of Feature.FeatureList, in one of two layouts. With both entries, stock and modified sizes are
 * floats passed through as they are. With only TireSizeMod, the device holds an int circumference
 * in millimetres, and this class converts between that and an inch diameter. The unit choice is
 * kept in preferences under PreferenceValues.TireSizeUnits.
 */
using CANDeviceLibrary.Interfaces;
using TelviRen.Models;

namespace Parallax.Models
{
    public class TireSize
    {
        private IPCPDevice Parallax;
        private TelviRen.Models.Distance.Types _tireUnits;

        public float Stock { get; set; }
        public float Mod { get; set; }

        /// <summary>
        /// Rounds to the nearest millimetre: 33 inches gives 838.2, returned as 838.
        /// </summary>
        public int INtoMM(double inch)
        {
            return (int)Math.Round(inch * 25.4);
        }

        public Distance.Types TireUnits
        {
            get
            {
                return _tireUnits;
            }
            set
            {
                // Saves only on a real change. KMM is stored as "KMM", and every other unit as
                // "MIFT".
                if (_tireUnits != value)
                {
                    _tireUnits = value;

                    if (value == Distance.Types.KMM)
                    {
                        Preferences.Set(PreferenceValues.TireSizeUnits, "KMM");
                    }
                    else
                    {
                        Preferences.Set(PreferenceValues.TireSizeUnits, "MIFT");
                    }
                }
            }
        }

        /// <summary>
        /// Returns 0.1 unless the unit is KMM.
        /// </summary>
        public double TIRE_SIZE_STEP
        {
            get
            {
                double returnValue = 0.1;

                if (_tireUnits == Distance.Types.KMM)
                {
                    returnValue = 0.393700787;
                }

                return returnValue;
            }
        }

        protected string? StatusMessage { set { Parallax?.IncludeTextMessage?.Invoke(value); } }

        public TireSize(IPCPDevice parallax)
        {
            Parallax = parallax;

            // Any stored text other than "KMM", including the "MIFT" default, selects MIFT.
            if (Preferences.Get(PreferenceValues.TireSizeUnits, "MIFT").Equals("KMM"))
            {
                _tireUnits = Distance.Types.KMM;
            }
            else
            {
                _tireUnits = Distance.Types.MIFT;
            }
        }

        /// <summary>
        /// The result length tells the layout. The list is empty when TireSizeMod is missing or a
        /// read throws; both adds come after both reads, so a failure in either read also leaves it
        /// empty. It holds two values, stock then mod, when both entries exist, and one inch value
        /// when only TireSizeMod exists.
        /// </summary>
        public async Task<List<double>> ReadTireSize()
        {
            List<double> returnValue = new List<double>();

            await Task.Run(async () =>
            {
                try
                {
                    if (Feature.FeatureList.ContainsKey("TireSizeMod"))
                    {
                        var modTire = Feature.FeatureList["TireSizeMod"];

                        if (Feature.FeatureList.ContainsKey("TireSizeStock"))
                        {
                            var stockTire = Feature.FeatureList["TireSizeStock"];

                            float stock = await stockTire.ReadFloat(true);
                            float mod = await modTire.ReadFloat(true);

                            returnValue.Add(stock);
                            returnValue.Add(mod);
                        }
                        else
                        {
                            // Example: a 2639 mm circumference gives 2639 / π / 25.4 ≈ 33.07
                            // inches.
                            float mmCirc = await modTire.ReadInt(true);

                            returnValue.Add(MMCircToInchDiameter(mmCirc));
                        }

                    }
                }
                catch (Exception ex)
                {
                    StatusMessage = "Tire Size Read Exception: " + ex.Message;
                }
            });

            return returnValue;
        }

        public async Task<bool> WriteTireSize(float mod, float stock = 0)
        {
            bool complete = false;
            bool success = false;
            // These lookups come before the try block, so any exception from them is outside the
            // catch below.
            var max = Feature.FeatureList["TireSizeMod"].Maximum;
            var min = Feature.FeatureList["TireSizeMod"].Minimum;

            await Task.Run(async () =>
            {
                StatusMessage = "Tire Size Write";

                try
                {
                    var modTire = Feature.FeatureList["TireSizeMod"];

                    if (!Feature.FeatureList.ContainsKey("TireSizeStock"))
                    {
                        // Converts inches to a clamped millimetre circumference: 33 becomes 838,
                        // then 838 × π ≈ 2632.65, rounded to 2633 and held within min and max. The
                        // GetBytes and ToInt32 pair yields the same int, and stock is ignored in
                        // this layout.
                        int value = BitConverter.ToInt32(BitConverter.GetBytes(Convert.ToInt32(Math.Clamp(Convert.ToInt32(INtoMM(mod) * Math.PI), min, max))));
                        
                        if (await modTire.WriteInt(value, true))
                        {
                            success = true;
                            complete = true;
                        }
                    }
                    else if (await Feature.FeatureList["TireSizeStock"].WriteFloat(stock, true))
                    {
                        if (await modTire.WriteFloat(mod, true))
                        {
                            success = true;
                            complete = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    StatusMessage = "Tire Size Write Exception: " + ex.Message;
                    complete = true;
                }
                finally
                {
                    // complete is set on every path, so the wait below ends; success alone carries
                    // the outcome.
                    complete = true;
                }
            });

            while (!complete)
            {
                await Task.Delay(100);
            }

            return success;
        }

        /// <summary>
        /// Inverse of the write conversion, without its rounding or clamping.
        /// </summary>
        public float MMCircToInchDiameter(float mmCirc)
        {
            return (float)(mmCirc / Math.PI / 25.4);
        }
    }
}
