/*
 * Exposes lighting options on a connected module, each backed by a named entry in the shared
 * Feature.FeatureList. Every option has a static Supported gate plus a Read and a Write method. A
 * gate is true when its feature name is in the list or when demo mode is on. The Read/Write pair
 * touches the feature only when its gate passes, and otherwise returns 0, an empty string or
 * false. The DRL location is the one option translated between integers and display names through
 * the DRLLocations table. Demo mode is static, so constructing any instance sets it for every
 * gate.
 */
using Parallax.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Parallax.Models
{
    public class DRL
    {
        /// <summary>
        /// Maps stored location codes to display names. ReadDRLLocation looks codes up here and
        /// WriteDRLLocation searches the values in reverse, so both directions depend on this table
        /// staying one-to-one.
        /// </summary>
        public Dictionary<int, string> DRLLocations;

        /// <summary>
        /// The null-conditional and ?? false make a missing feature list count as unsupported
        /// rather than throw, unless demo mode forces the gate to true; each gate below repeats
        /// this pattern.
        /// </summary>
        public static bool FogAndHighBeamsDropoutSupported { get { return (Feature.FeatureList?.ContainsKey(FogsAndBeamsFeatureName) ?? false) || _isDemoMode; } }

        public static bool DRLLocationSupported { get { return (Feature.FeatureList?.ContainsKey(DRLLocationFeatureName) ?? false)|| _isDemoMode;} }

        public static bool DRLDropoutSupported { get { return (Feature.FeatureList?.ContainsKey(DRLDropoutFeatureName) ?? false) || _isDemoMode; } }

        public static bool LicensePlateDropoutSupported { get { return (Feature.FeatureList?.ContainsKey(LicenseDropoutFeatureName) ?? false) || _isDemoMode; } }
        public static bool DarkModeSupported { get { return (Feature.FeatureList?.ContainsKey(DarkModeFeatureName) ?? false) || _isDemoMode; } }
        public static bool HeadlampSwitchSupported { get { return (Feature.FeatureList?.ContainsKey(HeadlampSwitchFeatureName) ?? false) || _isDemoMode; } }
        public static bool DRLTypeSupported { get { return (Feature.FeatureList?.ContainsKey(DRLTypeFeatureName) ?? false) || _isDemoMode; } }
        public static bool DRLAmberSupported { get { return (Feature.FeatureList?.ContainsKey(DRLAmberFeatureName) ?? false) || _isDemoMode; } }

        private CANDeviceLibrary.Interfaces.IPCPDevice Parallax;
        public DRL(CANDeviceLibrary.Interfaces.IPCPDevice parallax, bool isDemoMode)
        {
            // Writes the static flag shared by every instance and every Supported gate, so the
            // most recently constructed DRL decides demo mode for all of them.
            _isDemoMode = isDemoMode;
            Parallax = parallax;
			DRLLocations = new Dictionary<int, String>
			{
				{ 0, "NO DAYTIME RUNNING LIGHTS" },
				{ 1, "HIGH BEAMS" },
				{ 2, "LOW BEAMS" },
				{ 3, "TURN SIGNALS" },
				{ 4, "FOG LIGHTS" },
				{ 5, "FENDER LIGHTS" }
			};
		}

        /// <summary>
        /// These names are the keys looked up in Feature.FeatureList. A gate and its Read/Write
        /// pair must use the same constant, or the gate can pass while the lookup targets a
        /// different entry.
        /// </summary>
        public const string FogsAndBeamsFeatureName = "FogsAndBeams";
        public const string DRLLocationFeatureName = "DRLLocation";
        public const string DRLDropoutFeatureName = "DRLDropout";
        public const string LicenseDropoutFeatureName = "LicenseDropout";
        public const string DarkModeFeatureName = "DarkMode";
        public const string HeadlampSwitchFeatureName = "HeadlampSwitch";
        public const string DRLTypeFeatureName = "DRLType";
        public const string DRLAmberFeatureName = "DRLAmber";

        static bool _isDemoMode = false;

        /// <summary>
        /// Returns String.Empty when unsupported; otherwise reads an integer and converts it to a
        /// name. For example a stored 3 yields "TURN SIGNALS", while a code with no entry in
        /// DRLLocations makes the dictionary indexer throw KeyNotFoundException.
        /// </summary>
        public async Task<String> ReadDRLLocation()
        {
            String result = String.Empty;
            if (DRLLocationSupported)
            {
                int drlLocation = await Feature.FeatureList[DRLLocationFeatureName].ReadInt(true, 0);
                result = DRLLocations[drlLocation];
            }
            return result;
        }

        /// <summary>
        /// Returns 0 both when the feature is unsupported and when the module reports 0, so the
        /// value alone does not tell those apart; the remaining Read methods follow the same rule.
        /// </summary>
        public async Task<int> ReadDRLDropout()
        {
            int result = 0;
            if (DRLDropoutSupported)
            {
                result = await Feature.FeatureList[DRLDropoutFeatureName].ReadInt(true, 0);
            }
            return result;
        }

        public async Task<int> ReadLicensePlateDropout()
        {
            int result = 0;
            if (LicensePlateDropoutSupported)
            {
                result = await Feature.FeatureList[LicenseDropoutFeatureName].ReadInt(true, 0);
            }
            return result;
        }

        public async Task<int> ReadFogAndHighBeamsDropout()
        {
            int result = 0;
            if (FogAndHighBeamsDropoutSupported)
            {
                result = await Feature.FeatureList[FogsAndBeamsFeatureName].ReadInt(true, 0);
            }
            return result;
        }

        public async Task<int> ReadDarkMode()
        {
            int result = 0;
            if (DarkModeSupported)
            {
                result = await Feature.FeatureList[DarkModeFeatureName].ReadInt(true, 0);
            }
            return result;
        }

        public async Task<int> ReadHeadlampSwitch()
        {
            int result = 0;
            if (HeadlampSwitchSupported)
            {
                result = await Feature.FeatureList[HeadlampSwitchFeatureName].ReadInt(true, 0);
            }
            return result;
        }

        public async Task<int> ReadDRLType()
        {
            int result = 0;
            if (DRLTypeSupported)
            {
                result = await Feature.FeatureList[DRLTypeFeatureName].ReadInt(true, 0);
            }
            return result;
        }

        public async Task<int> ReadDRLAmber()
        {
            int result = 0;
            if (DRLAmberSupported)
            {
                result = await Feature.FeatureList[DRLAmberFeatureName].ReadInt(true, 0);
            }
            return result;
        }

        /// <summary>
        /// Maps a display name back to its code with a case-insensitive match, so "low beams"
        /// writes 2. A name that matches nothing leaves drlLocation at 0 and writes the "NO DAYTIME
        /// RUNNING LIGHTS" code instead of failing.
        /// </summary>
        public async Task<bool> WriteDRLLocation(String value)
        {
            bool result = false;
            if (DRLLocationSupported)
            {
                int drlLocation = 0;
                foreach (var pair in DRLLocations)
                {
                    if(pair.Value.Equals(value, StringComparison.OrdinalIgnoreCase))
                    {
                        drlLocation = pair.Key;
					}
				}
				result = await Feature.FeatureList[DRLLocationFeatureName].WriteInt(drlLocation, true, 0);
            }
            return result;
        }

        /// <summary>
        /// Passes the value through unchecked. The result is false when unsupported, otherwise
        /// whatever WriteInt reports; the other Write methods behave the same way.
        /// </summary>
        public async Task<bool> WriteDRLDropout(int value)
        {
            bool result = false;
            if(DRLDropoutSupported)
            {
                result = await Feature.FeatureList[DRLDropoutFeatureName].WriteInt(value, true, 0);
            }
            return result;
        }

        public async Task<bool> WriteLicensePlateDropout(int value)
        {
            bool result = false;
            if (LicensePlateDropoutSupported)
            {
                result = await Feature.FeatureList[LicenseDropoutFeatureName].WriteInt(value, true, 0);
            }
            return result;
        }

        public async Task<bool> WriteFogAndHighBeamsDropout(int value)
        {
            bool result = false;
            if (FogAndHighBeamsDropoutSupported)
            {
                result = await Feature.FeatureList[FogsAndBeamsFeatureName].WriteInt(value, true, 0);
            }
            return result;
        }

        public async Task<bool> WriteDarkMode(int value)
        {
            bool result = false;
            if (DarkModeSupported)
            {
                result = await Feature.FeatureList[DarkModeFeatureName].WriteInt(value, true, 0);
            }
            return result;
        }

        public async Task<bool> WriteHeadlampSwitch(int value)
        {
            bool result = false;
            if (HeadlampSwitchSupported)
            {
                result = await Feature.FeatureList[HeadlampSwitchFeatureName].WriteInt(value, true, 0);
            }
            return result;
        }

        public async Task<bool> WriteDRLType(int value)
        {
            bool result = false;
            if (DRLTypeSupported)
            {
                result = await Feature.FeatureList[DRLTypeFeatureName].WriteInt(value, true, 0);
            }
            return result;
        }

        public async Task<bool> WriteDRLAmber(int value)
        {
            bool result = false;
            if (DRLAmberSupported)
            {
                result = await Feature.FeatureList[DRLAmberFeatureName].WriteInt(value, true, 0);
            }
            return result; 
        }
    }
}
