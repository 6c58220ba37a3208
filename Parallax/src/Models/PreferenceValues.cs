/*
 * Holds the key strings under which the app saves settings in its preferences store, so every
 * reader and writer of a setting uses the same spelling. TireSize, for example, reads and stores
 * its unit choice under TireSizeUnits.
 */
using
System.Collections.Generic;

namespace Parallax.Models
{
    /// <summary>
    /// A saved setting is found only by its string value. Changing a value leaves anything stored
    /// under the old string unreachable, while renaming a constant has no effect on stored data.
    /// </summary>
    public class PreferenceValues
    {
        public const string AppVersion = "AppVersion";
        public const string LicenseAccepted = "LicenseAccepted";
        public const string GaugeListJSon = "GaugeListJSon";
        public const string UnavailablePIDList = "UnavailablePIDList";
        public const string LastVIN = "LastVIN";
        public const string TireSizeUnits = "TireSizeUnits";
        public const string TPMSUnits = "TPMSUnits";
        public const string AutoTireMasterUnits = "AutoTireMasterUnits";
        public const string AutoTireSizeUnits = "AutoTireSizeUnits";
        public const string AutoTireSizeSpeedUnits = "AutoTireSizeSpeedUnits";
        public const string SavedDeviceName = "SavedDeviceName";
        public const string MaxCruiseName = "MaxCruiseName";
        public const string SpeedLimiterName = "SpeedLimiterName";
        public const string ProfileUserName = "ProfileUserName";
        /// <summary>
        /// The stored key is InsightWarningHidden, not the constant's name, so saved data lives
        /// under that string.
        /// </summary>
        public const string InsightWarning = "InsightWarningHidden";
        public const string ButtonRecallShown = "ButtonRecallShown";
        public const string ECTProtectionShown = "ECTProtectionShown";
        public const string FogHiBeamsShown = "FogHiBeamsShown";
        public const string TurboTimerShown = "TurboTimerShown";
        public const string DisplayGearShown = "DisplayGearShown";
        public const string SwayBarShown = "SwayBarShown";
        public const string AxleLockShown = "AxleLockShown";
        public const string AxleLockWarningShown = "AxleLockWarningShown";
        public const string TCKillShown = "TCKillShown";
        public const string AutoSSShown = "AutoSSShown";
        public const string AxleRatioModified = "AxleRatioModified";
        public const string TransferCaseRatioModified = "TransferCaseRatioModified";
        public const string UpdateRequired = "UpdateRequired";
        public const string SavedRecallFeatureValue = "SavedRecallFeatureValue";
        public const string SerializedEEPROMFeatureList = "SerializedEEPROMFeatureList";
        public const string APPLevels = "APPLevels";
        public const string BoostByGear = "BoostByGear";
    }
}
