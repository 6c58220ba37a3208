/*
 * Models one configurable device parameter and the shared catalogue of such parameters, which is
 * built from a template the device supplies. ReadTemplate reads a header from the device and
 * compares its version with the local XML template. When they differ, it downloads the compressed
 * body, checks its CRC-32, LZMA-decompresses it and saves the XML. ParseTemplate then deserializes
 * that XML, maps each parameter name through FeatureAlias, and fills the static alias-keyed
 * catalogue, the recall list and per-feature messages. Each Feature reads and writes either
 * through the command interface, using its ReadID or WriteID with status polling and key-cycle
 * prompts, or directly at a word address. The static device, message list and catalogue are shared
 * by all instances, so ParseTemplate must run before features are looked up or messages fetched.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Text.Json.Serialization;
using CANDeviceLibrary;
using CANDeviceLibrary.Interfaces;
using Parallax.ViewModels;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using System.IO.Hashing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using SevenZip.Compression.LZMA;
using static CANDeviceLibrary.Phaser_Types;
using System.Collections.Generic;

namespace Parallax.Models
{
    /// <summary>
    /// A Feature reaches the device one of two ways: through the command interface when ReadID or
    /// WriteID is not -1, otherwise directly at EEPROMAddress in the WiFi_Socket area.
    /// </summary>
    public class Feature
    {
        /// <summary>
        /// Word addresses, each a template byte address divided by 4, from which ParseTemplate
        /// loads ReadID and WriteID for parameters under "interfaces". A value of 0 means that
        /// entry has not been seen yet.
        /// </summary>
        [JsonInclude]
        public int ReadIDAddress;
        [JsonInclude]
        public int WriteIDAddress;

        /// <summary>
        /// Word index of the stored value: template address "820" hex is 2080 bytes and is stored
        /// as 520. Zero turns off the direct path in ReadInt and ReadFloat.
        /// </summary>
        [JsonInclude]
        public int EEPROMAddress;


        /// <summary>
        /// Single-bit mask equal to 2 to the power StartBit (StartBit 3 gives 8) when the value is
        /// one flag inside a shared word. A value of 0 means the whole word is the value.
        /// </summary>
        [JsonInclude]
        public int BitMask;
        /// <summary>
        /// Whole word last read by ReadInt for a bitmask feature. WriteInt and WriteRecallFeatures
        /// rebuild the word from it, so the neighbouring bits survive a write.
        /// </summary>
        [JsonInclude]
        public int ExtraBits;

        /// <summary>
        /// Limits parsed with the invariant culture, from ValidValues for ordinary parameters or
        /// from InterfaceValues for interface parameters.
        /// </summary>
        [JsonInclude]
        public float Maximum;
        [JsonInclude]
        public float Minimum;
        /// <summary>
        /// Normally the alias. Recall features get a spaced accessory name instead, and the APP and
        /// gear backdown features keep the template function name.
        /// </summary>
        [JsonInclude]
        public string Name;
        /// <summary>
        /// Taken from AdjustmentIncrement.Minor and cast to int, and only for interface parameters.
        /// </summary>
        public int Step;

        /// <summary>
        /// Consecutive word addresses that ParseTemplate builds for the "APP" and "BoostByGear"
        /// function features. They stay null on every other feature.
        /// </summary>
        public List<int> APPLevelAddressList;
        public List<int> GearBackdownAddressList;

        /// <summary>
        /// For an array parameter, the parent holds its elements by index, and the parent object is
        /// itself the first element inserted. ReadInt, WriteInt, GetMinimum and GetMaximum pick an
        /// element with arrayIndex.
        /// </summary>
        [JsonInclude]
        public List<Feature> ArrayFeatureList;
        /// <summary>
        /// Comma-split parts of the template Flags text, not trimmed, so " a" and "a" count as
        /// different flags in HasFlag.
        /// </summary>
        [JsonInclude]
        public List<string> FlagList;

        /// <summary>
        /// Exact, case-sensitive match; a feature without flags answers false.
        /// </summary>
        public bool HasFlag(string flagName)
        {
            return FlagList?.Contains(flagName) ?? false;
        }

        public static List<Feature> RecallFeatureList; // Set this when template data is parsed. features.remember_settings only
        /// <summary>
        /// Device shared by every Feature. ReadTemplate and the read methods reassign it from
        /// BaseViewModel.Parallax, while the write methods use whatever was last assigned.
        /// </summary>
        protected static IPCPDevice Parallax;

        /// <summary>
        /// Loaded from messages.json by ParseTemplate; GetMessageByID needs that load to have
        /// happened first.
        /// </summary>
        private static List<JsonMessage> MessageList;
        /// <summary>
        /// Keyed by the second and third parts of a three-part parameter name, so a name "x.y.z"
        /// gives the key "y.z".
        /// </summary>
        private static Dictionary<String, TemplateMessage> MessageDictionary;
        /// <summary>
        /// Captures the digits of a bracketed index. ParseTemplate also requires the name to end in
        /// ']', so "boost[2]" becomes element 2 of "boost".
        /// </summary>
        private static readonly string arrayFeatureRegEx = @"\[(\d+)\]";
        /// <summary>
        /// Last deserialized template; each ParseTemplate call replaces it.
        /// </summary>
        public static Template FeatureTemplate;
        /// <summary>
        /// Alias-keyed catalogue behind FeatureList; null until ParseTemplate builds it.
        /// </summary>
        private static Dictionary<string, Feature> _featureList = null;

        /// <summary>
        /// A value of -1 means no command-interface ID, which sends reads to EEPROMAddress instead.
        /// Only the low byte is sent in a command, so 300 goes out as 44.
        /// </summary>
        private int _readID = -1;
        public int ReadID
        {
            get { return _readID; }
            set
            {
                if (_readID != value)
                {
                    _readID = value;
                }
            }
        }
        /// <summary>
        /// A value of -1 sends writes to EEPROMAddress instead of the command interface; as with
        /// ReadID, only the low byte is sent.
        /// </summary>
        private int _writeID = -1;
        public int WriteID
        {
            get { return _writeID; }
            set
            {
                if (value != _writeID)
                {
                    _writeID = value;
                }
            }
        }

        /// <summary>
        /// Messages by type, filled by ParseTemplate when a message name occurs inside the
        /// parameter name. It stays null when no message matched.
        /// </summary>
        protected Dictionary<TemplateMessageTypes, string> SkuSpecificMessageDictionary;

        /// <summary>
        /// Returns the element's Minimum truncated to int, so 2.7 gives 2. An out-of-range index or
        /// a non-array feature gives 0.
        /// </summary>
        public int GetMinimum(int arrayIndex)
        {
            if (ArrayFeatureList != null && arrayIndex >= 0 && arrayIndex < ArrayFeatureList.Count)
            {
                return (int)ArrayFeatureList[arrayIndex].Minimum;
            }
            return 0;
        }

        /// <summary>
        /// Same lookup as GetMinimum, but 999 is the fallback.
        /// </summary>
        public int GetMaximum(int arrayIndex)
        {
            if (ArrayFeatureList != null && arrayIndex >= 0 && arrayIndex < ArrayFeatureList.Count)
            {
                return (int)ArrayFeatureList[arrayIndex].Maximum;
            }
            return 999;
        }

        /// <summary>
        /// Until ParseTemplate runs, this hands out a new empty dictionary on each get, so entries
        /// added to it then are not kept.
        /// </summary>
        public static Dictionary<string, Feature> FeatureList
        {
            get
            {
                if (_featureList != null)
                {
                    return _featureList;
                }
                return new Dictionary<string, Feature>();
            }
            set { _featureList = value; }
        }

        /// <summary>
        /// Returns false and leaves message null when the feature has no message of this type.
        /// </summary>
        public bool GetSkuSpecificMessage(TemplateMessageTypes type, out string message)
        {
            bool found = false;
            message = null;
            if (SkuSpecificMessageDictionary != null && SkuSpecificMessageDictionary.ContainsKey(type))
            {
                message = SkuSpecificMessageDictionary[type];
                found = true;
            }
            return found;
        }

        /// <summary>
        /// Returns the first message with this id, or an empty string when none matches.
        /// </summary>
        public static string GetMessageByID(string id)
        {
            JsonMessage jMessage = MessageList.Where(m => m.Id == id).FirstOrDefault();
            if (jMessage != null)
            {
                return jMessage.Message;
            }
            return string.Empty;
        }

        /// <summary>
        /// Busy-indicator state that the read and write methods save before forcing the indicator
        /// on. DisplayError also restores the indicator to this value.
        /// </summary>
        public bool WasBusy { get; set; }

        /// <summary>
        /// Version of the local XML template. It is reset to 0 before each check, so a missing file
        /// never matches a device version other than 0.
        /// </summary>
        private static byte AppTemplateVersion = 0;

        /// <summary>
        /// Read template from product. If file won't open try pulling it off the device.
        /// </summary>
        /// <param name="xmlFileName"></param>
        public static async Task<(bool success, bool sameVersions)> ReadTemplate(string xmlFileName)
        {
            bool success = false;
            bool sameVersions = false;

            // Refreshes the shared device before any transfer.
            Parallax = BaseViewModel.Parallax;
            // Saved so the indicator returns to its earlier state at the end.
            bool wasBusy = MainPageViewModel.Instance.BusyIndicator;
            MainPageViewModel.Instance.BusyIndicator = true; // this can take a while.

            // upload the size of the data 
            byte[] tmplSize = await Parallax.Upload(ext.Template, 0, 4);
            byte[] data;

            // A null header gets up to four more tries, five in all. If it is still null, nothing
            // else runs and the method returns (false, false).
            if (tmplSize == null)
            {
                int retries = 4;
                for (int i = 0; i < retries; i++)
                {
                    tmplSize = await Parallax.Upload(ext.Template, 0, 4);
                    if (tmplSize != null)
                    {
                        break;
                    }
                }
            }

            if (tmplSize != null)
            {
                // Header bytes 0 and 1 give the size, big-endian, less 8: bytes 0x12 and 0x34 give
                // 4660, and 4660 - 8 = 4652.
                int totalDataSize = (tmplSize[0] << 8);
                totalDataSize |= tmplSize[1];
                totalDataSize -= 8;

                // Bytes 2 and 3 give the device's template version, big-endian.
                int tmplVersion = (tmplSize[2] << 8);
                tmplVersion |= tmplSize[3];

                // Bytes 4 to 7 give the expected CRC-32 of the compressed body, big-endian.
                int headerChecksum = tmplSize[4] << 24 | tmplSize[5] << 16 | tmplSize[6] << 8 | tmplSize[7];

                string appDataDir = FileSystem.AppDataDirectory;
                string templateFile = Path.Combine(appDataDir, xmlFileName);
                // The raw compressed body is kept in this file; the decompressed XML goes to
                // templateFile.
                string binaryFile = Path.Combine(appDataDir, "parallax_template.bin");

                MainPageViewModel.Instance.StatusMessage = $"Read Parallax Template Version: {tmplVersion}";
                AppTemplateVersion = 0;
                // An existing XML file counts as success and supplies the app version to compare,
                // even if a later download fails.
                if (File.Exists(templateFile))
                {
                    MainPageViewModel.Instance.BusyIndicator = true;
                    var uploadTemplateSerializer = new XmlSerializer(typeof(Template));
                    using (Stream reader = File.OpenRead(templateFile))
                    {
                        Template templateData = (Template)uploadTemplateSerializer.Deserialize(reader);
                        AppTemplateVersion = templateData.Version;
                        MainPageViewModel.Instance.StatusMessage = $"Existing App Template Version: {AppTemplateVersion}";
                        success = true;
                    }
                }

                // Any difference, including the case of no local file, leads to a download.
                sameVersions = AppTemplateVersion == tmplVersion;
                if (!sameVersions)
                {
                    MainPageViewModel.Instance.StatusMessage = $"App Template Version: {AppTemplateVersion}, Header Template Version: {tmplVersion}";
                    MainPageViewModel.Instance.BusyIndicator = true;
                    // Fetches the compressed body, using totalDataSize as the length and 2 as the
                    // start argument.
                    data = await Parallax.UploadLargeBlocks(ext.Template, 2, totalDataSize);
                    if (data != null)
                    {
                        try
                        {
                            // The compressed bytes are written to disk before the checksum is
                            // checked.
                            File.WriteAllBytes(binaryFile, data);
                            Crc32 crc32 = new Crc32();
                            // Crc32.Hash gives the CRC as little-endian bytes, so on a
                            // little-endian host ToInt32 yields its numeric value, which can be
                            // compared with the big-endian header value.
                            var fileChecksum = BitConverter.ToInt32(Crc32.Hash(data));
                            // Only a matching CRC leads to decompression and to overwriting the
                            // XML. On a mismatch the previous XML file stays, and only the status
                            // line reports both values.
                            if (fileChecksum == headerChecksum)
                            {
                                data = SevenZipHelper.Decompress(data);
                                File.WriteAllBytes(templateFile, data);
                                success = true;
                            }
                            MainPageViewModel.Instance.StatusMessage = $"File CRC is: {fileChecksum}, Header CRC is: {headerChecksum}";
                        }
                        catch (Exception ex)
                        {
                            throw ex;
                        }

                        // Reads the XML now on disk and records its version on the device object.
                        var uploadTemplateSerializer = new XmlSerializer(typeof(Template));
                        using (Stream reader = File.OpenRead(templateFile))
                        {
                            Template uploadTemplateData = (Template)uploadTemplateSerializer.Deserialize(reader);
                            Parallax.TemplateVersion = uploadTemplateData.Version;
                        }
                    }
                }
            }
            // Restores the indicator captured at the start.
            MainPageViewModel.Instance.BusyIndicator = wasBusy;
            return (success, sameVersions);
        }

        /// <summary>
        /// Parses the stored template into the feature list, the recall features and the SKU specific messages.
        /// </summary>
        /// <param name="xmlFileName"></param>
        public static async Task<bool> ParseTemplate(string xmlFileName)
        {
            bool success = true;
            // Kept so the ExtraBits of the recall features can be carried into the rebuilt list at
            // the end.
            List<Feature> savedRecallFeatureList = Feature.RecallFeatureList; // to be used below for ExtraBit values

            // Both lists are replaced before parsing starts, so callers see an empty catalogue
            // while the task runs and a partial one if it throws.
            _featureList = new Dictionary<string, Feature>();
            RecallFeatureList = new List<Feature>();

            // The work runs on a pool thread. Any exception inside, such as a bad hex address, a
            // bad number or a duplicate alias, ends parsing and makes the method return false.
            await Task.Run(async () =>
            {
                try
                {
                    var appDataDir = FileSystem.AppDataDirectory;
                    var templateFile = Path.Combine(appDataDir, xmlFileName);
                    if (File.Exists(templateFile))
                    {

                        var serializer = new XmlSerializer(typeof(Template));
                        using (Stream reader = File.OpenRead(templateFile))
                        {
                            FeatureTemplate = (Template)serializer.Deserialize(reader);
                        }

                        // Aliases map template names to catalogue keys; names without an alias are
                        // reported and skipped below.
                        await FeatureAlias.LoadAliases("Aliases.txt");
                        MessageList = await JsonMessages.Load("messages.json");
                        MessageDictionary = new Dictionary<String, TemplateMessage>();

                        // This first pass only collects messages. It must finish before the second
                        // pass, which attaches the messages to features.
                        foreach (TemplateParametersScalar item in FeatureTemplate.Parameters.Scalar)
                        {

                            if (string.IsNullOrWhiteSpace(item?.ID))
                            {
                                continue;
                            }
                            var mList = MessageList.Where(m => m.Id == item.ID).FirstOrDefault();
                            if (mList == null)
                            {
                                continue;
                            }
                            // Spaces become underscores and the listed substrings are rewritten
                            // before the name is split on '.'. Names that do not split into
                            // exactly three parts are skipped.
                            string[] tempM = item.Name.Replace(" ", "_").Replace("rememeber", "remember").Replace("display_gear", "gear_display").Split(".");
                            if (tempM == null || tempM.Count() != 3)
                            {
                                continue;
                            }
                            TemplateMessageTypes type;
                            // The third part must name a TemplateMessageTypes member. A later
                            // parameter with the same key replaces an earlier one.
                            if (Enum.TryParse<TemplateMessageTypes>(tempM[2], out type))
                            {
                                MessageDictionary[tempM[1] + "." + tempM[2]] = new TemplateMessage { Name = tempM[1], Type = type, Message = mList.Message };
                            }
                        }

                        // Tracks the parent of the array being read, so the elements of one array
                        // are expected to follow one another in the template.
                        Feature arrayParentFeature = null;
                        string lastName = string.Empty;
                        foreach (TemplateParametersScalar item in FeatureTemplate.Parameters.Scalar)
                        {
                            string name = item.Name;
                            bool isArrayFeature = false;
                            int arrayIndex = -1;
                            Match arrayFeatureMatch = Regex.Match(name, arrayFeatureRegEx);
                            // Both a bracketed number and a closing ']' are needed, so "a[2].b" is
                            // not treated as an array element.
                            isArrayFeature = arrayFeatureMatch.Success && name.EndsWith("]");
                            if (isArrayFeature)
                            {
                                if (Int32.TryParse(arrayFeatureMatch.Groups[1].Value, out arrayIndex))
                                {
                                    // Strips the index, so "boost[2]" becomes "boost". A different
                                    // array name drops the old parent so that a new one is
                                    // created.
                                    name = name.Substring(0, name.IndexOf("["));
                                    if (arrayParentFeature != null && lastName != name)
                                    {
                                        arrayParentFeature = null;
                                    }
                                    lastName = name;
                                }
                                else
                                {
                                    isArrayFeature = false;
                                }
                            }

                            string alias = FeatureAlias.GetAlias(name);

                            // App page features
                            // App page between 820 and 920 are controlled via Display_Power_APP_Level_1 through 10 and must
                            // be parsed out to individual Feature objects.
                            // For some products DAQ Frequency also has extra EEPROM addresses and features, so it has to be handled differently. #869
                            if (!string.IsNullOrWhiteSpace(alias))
                            {
                                Feature feature = new Feature();
                                // Interface parameters carry their read and write ID addresses in
                                // separate entries under one alias. The first entry creates the
                                // feature and a later one fills in the other address.
                                if (name.Contains("interfaces"))
                                {
                                    // Converts the hex byte address to a word index: "10" hex is
                                    // 16, which becomes 4.
                                    int address = int.Parse(item.MemoryInfo.Address, System.Globalization.NumberStyles.HexNumber) / 4;
                                    if (_featureList.ContainsKey(alias))
                                    {
                                        feature = _featureList[alias];
                                        if (name.Contains("read"))
                                        {
                                            feature.ReadIDAddress = address;
                                        }
                                        else
                                        {
                                            feature.WriteIDAddress = address;
                                        }
                                        // For an existing feature, IDs are loaded from the device
                                        // only once both addresses are non-zero.
                                        if (feature.ReadIDAddress != 0 && feature.WriteIDAddress != 0)
                                        {
                                            feature.ReadID = await BaseViewModel.Parallax.UploadInt(ext.WiFi_Socket, feature.ReadIDAddress);
                                            feature.WriteID = await BaseViewModel.Parallax.UploadInt(ext.WiFi_Socket, feature.WriteIDAddress);
                                        }
                                    }
                                    else
                                    {
                                        // Limits and step come from the interface section here,
                                        // not from ValidValues.
                                        feature.Minimum = (float)Double.Parse(item.InterfaceValues.Minimum, System.Globalization.CultureInfo.InvariantCulture);
                                        feature.Maximum = (float)Double.Parse(item.InterfaceValues.Maximum, System.Globalization.CultureInfo.InvariantCulture);
                                        feature.Step = (int)item.Configuration.AdjustmentIncrement.Minor;
                                        if (name.Contains("read"))
                                        {
                                            feature.ReadIDAddress = address;
                                        }
                                        else
                                        {
                                            feature.WriteIDAddress = address;
                                        }

                                        // Names containing dtc, regen or emission load whichever
                                        // ID address is already set, without waiting for the pair.
                                        if (name.Contains("dtc") || name.Contains("regen") || name.Contains("emission"))
                                        {
                                            if (feature.ReadIDAddress != 0)
                                            {
                                                feature.ReadID = await BaseViewModel.Parallax.UploadInt(ext.WiFi_Socket, feature.ReadIDAddress);
                                            }
                                            if (feature.WriteIDAddress != 0)
                                            {
                                                feature.WriteID = await BaseViewModel.Parallax.UploadInt(ext.WiFi_Socket, feature.WriteIDAddress);
                                            }
                                        }
                                        else if (name.StartsWith("interfaces.DAQ"))
                                        {
                                            // For names starting with "interfaces.DAQ", the ID
                                            // read from the address becomes WriteID; for exactly
                                            // "interfaces.daq" it becomes ReadID. Both comparisons
                                            // are case-sensitive.
                                            if (address != 0)
                                            {
                                                feature.WriteID = await BaseViewModel.Parallax.UploadInt(ext.WiFi_Socket, address);
                                            }
                                        }
                                        else if (name.Equals("interfaces.daq"))
                                        {
                                            if (address != 0)
                                            {
                                                feature.ReadID = await BaseViewModel.Parallax.UploadInt(ext.WiFi_Socket, address);
                                            }
                                        }

                                        // Dictionary.Add throws on a duplicate alias, which ends
                                        // parsing.
                                        _featureList.Add(alias, feature);
                                    }
                                }
                                else if (isArrayFeature || !_featureList.ContainsKey(alias))
                                {
                                    // Array elements always get a new Feature here, while a scalar
                                    // whose alias is already present is not added again.
                                    feature.EEPROMAddress = int.Parse(item.MemoryInfo.Address, System.Globalization.NumberStyles.HexNumber) / 4;

                                    if (item.MemoryInfo.BitMask != null)
                                    {
                                        // StartBit 3 gives mask 8; with no BitMask element the
                                        // mask stays 0, and the whole word is the value.
                                        feature.BitMask = (int)Math.Pow(2, item.MemoryInfo.BitMask.StartBit);
                                    }

                                    feature.Minimum = (float)Double.Parse(item.Configuration.ValidValues.Minimum, System.Globalization.CultureInfo.InvariantCulture);
                                    feature.Maximum = (float)Double.Parse(item.Configuration.ValidValues.Maximum, System.Globalization.CultureInfo.InvariantCulture);

                                    if (item.MemoryInfo.DataType != null)
                                    {
                                        // "System.UInt32" maps to "int", "System.Single" to
                                        // "float", and anything else to an empty string, which
                                        // Read and Write treat as neither type.
                                        feature.DataType = (item.MemoryInfo.DataType.Equals("System.UInt32", StringComparison.OrdinalIgnoreCase)) ? "int" :
                                                           (item.MemoryInfo.DataType.Equals("System.Single", StringComparison.OrdinalIgnoreCase)) ? "float" : "";
                                    }

                                    if (isArrayFeature) 
                                    {
                                        // The first element becomes the parent and is registered
                                        // under the alias. Every element, the first included, goes
                                        // into the parent's list.
                                        if (arrayParentFeature == null)
                                        {
                                            arrayParentFeature = feature;
                                            arrayParentFeature.ArrayFeatureList = new List<Feature>();
                                            _featureList.Add(alias, feature);
                                        }
                                        // Insert needs indices in order from 0 with no gaps; an
                                        // index beyond the end of the list throws, which ends
                                        // parsing.
                                        arrayParentFeature.ArrayFeatureList.Insert(arrayIndex, feature);
                                    }
                                    else
                                    {
                                        // All alias features should exist in _featureList dictionary
                                        _featureList.Add(alias, feature);
                                    }
                                    // Set after registration; recall features overwrite it just
                                    // below.
                                    feature.Name = alias;

                                    // Save the Accessory Recall features, they don't have an UI element
                                    if (name.Contains("remember settings", StringComparison.OrdinalIgnoreCase))
                                    {
                                        // Takes the text after the first '.' up to "_enable" and
                                        // turns underscores into spaces, so "remember
                                        // settings.seat_heat_enable" gives "seat heat". A name
                                        // without "_enable" after the dot makes Remove throw.
                                        int start = name.IndexOf('.') + 1;
                                        string accessoryName = name.Substring(start);
                                        int end = accessoryName.IndexOf("_enable");
                                        feature.Name = accessoryName.Remove(end).Replace('_', ' ');
                                        // Feature does not override Equals here, so this check
                                        // only skips the very same object.
                                        if (!RecallFeatureList.Contains(feature))
                                        {
                                            RecallFeatureList.Add(feature);
                                        }
                                    }
                                }

                                // Matching is by substring, after "interfaces." is removed and
                                // spaces become underscores, so one message name can attach to
                                // several features. A later message of the same type replaces an
                                // earlier one.
                                var skuSpecificMessages = MessageDictionary.Where(m => name.Replace("interfaces.", "").Replace(" ", "_").Contains(m.Value.Name));
                                if (skuSpecificMessages != null && skuSpecificMessages.Count() > 0)
                                {
                                    feature.SkuSpecificMessageDictionary = new Dictionary<TemplateMessageTypes, string>();
                                    foreach (var sku in skuSpecificMessages)
                                    {
                                        feature.SkuSpecificMessageDictionary[sku.Value.Type] = sku.Value.Message;

                                    }
                                }

                                if (!string.IsNullOrEmpty(item.Flags))
                                {
                                    // Flags are split on commas with no trimming; the list
                                    // replaces any earlier one on this object.
                                    string[] found = item.Flags.Split(",");
                                    if (found != null && found.Length > 0)
                                    {
                                        feature.FlagList = found.ToList();
                                    }
                                }
                            }
                            else
                            {
                                // Unaliased names are shown in the status line, tracked as an
                                // analytics event, and skipped.
                                MainPageViewModel.Instance.StatusMessage = "feature alias doesn't exist: " + name;
                                MainPageViewModel.Instance.AnalyticsTrackEvent("Missing Feature Alias", new Dictionary<string, string> { { "Alias", name } });
                            }
                        }

                        // Also handle StringScalar section of Template
                        if (FeatureTemplate.Parameters.StringScalar != null)
                        {
                            // StringScalar entries go through the same two passes, without the
                            // name rewrites of the scalar pass and without array handling.
                            foreach (var item in FeatureTemplate.Parameters.StringScalar)
                            {

                                if (string.IsNullOrWhiteSpace(item?.ID))
                                {
                                    continue;
                                }
                                var mList = MessageList.Where(m => m.Id == item.ID).FirstOrDefault();
                                if (mList == null)
                                {
                                    continue;
                                }
                                // Only spaces are rewritten here, so a name still needs exactly
                                // three dot-separated parts to yield a message.
                                string[] tempM = item.Name.Replace(" ", "_").Split(".");
                                if (tempM == null || tempM.Count() != 3)
                                {
                                    continue;
                                }
                                TemplateMessageTypes type;
                                if (Enum.TryParse<TemplateMessageTypes>(tempM[2], out type))
                                {
                                    MessageDictionary[tempM[1] + "." + tempM[2]] = new TemplateMessage { Name = tempM[1], Type = type, Message = mList.Message };
                                }
                            }

                            foreach (var item in FeatureTemplate.Parameters.StringScalar)
                            {
                                string name = item.Name;

                                string alias = FeatureAlias.GetAlias(name);
                                if (!string.IsNullOrWhiteSpace(alias))
                                {
                                    Feature feature = new Feature();
                                    // String scalars never replace an existing alias, and Name is
                                    // set only on a newly added feature.
                                    if (!_featureList.ContainsKey(alias))
                                    {
                                        feature.EEPROMAddress = int.Parse(item.MemoryInfo.Address, System.Globalization.NumberStyles.HexNumber) / 4;
                                        if (item.MemoryInfo.DataType != null)
                                        {
                                            // This adds "string", which Read and Write do not
                                            // handle; such values go through ReadBytes and
                                            // WriteBytes.
                                            feature.DataType = (item.MemoryInfo.DataType.Equals("System.UInt32", StringComparison.OrdinalIgnoreCase)) ? "int" :
                                                               (item.MemoryInfo.DataType.Equals("System.Single", StringComparison.OrdinalIgnoreCase)) ? "float" :
                                                               (item.MemoryInfo.DataType.Equals("System.String", StringComparison.OrdinalIgnoreCase)) ? "string" : "";
                                        }
                                        _featureList.Add(alias, feature);

                                        // All alias features should exist in _featureList dictionary
                                        feature.Name = alias;
                                    }

                                    // Here spaces become underscores, but "interfaces." is not
                                    // removed before the substring test.
                                    var skuSpecificMessages = MessageDictionary.Where(m => name.Replace(" ", "_").Contains(m.Value.Name));
                                    if (skuSpecificMessages != null && skuSpecificMessages.Count() > 0)
                                    {
                                        feature.SkuSpecificMessageDictionary = new Dictionary<TemplateMessageTypes, string>();
                                        foreach (var sku in skuSpecificMessages)
                                        {
                                            feature.SkuSpecificMessageDictionary[sku.Value.Type] = sku.Value.Message;

                                        }
                                    }
                                }
                                else
                                {
                                    MainPageViewModel.Instance.StatusMessage = "feature alias doesn't exist: " + name;
                                    MainPageViewModel.Instance.AnalyticsTrackEvent("Missing Feature Alias", new Dictionary<string, string> { { "Alias", name } });
                                }
                            }
                        }

                        // APP Level values are a function, not a scalar. They have to be handled differently.
                        if (FeatureTemplate.Parameters.Function != null)
                        {
                            // Parameters.Function is a single entry. An "APP.level" function
                            // becomes the feature "APP", with one word address per axis point.
                            if (FeatureTemplate.Parameters.Function.Name.Equals("APP.level") && !_featureList.ContainsKey("APP"))
                            {
                                Feature feature = new Feature
                                {
                                    Name = FeatureTemplate.Parameters.Function.Name,
                                    APPLevelAddressList = new List<int>(),
                                    ReadID = -1
                                };

                                int count = FeatureTemplate.Parameters.Function.AxisDescription.Count;
                                // For example, base address "100" hex is word 64, and a count of
                                // 10 gives words 64 to 73.
                                feature.EEPROMAddress = int.Parse(FeatureTemplate.Parameters.Function.AxisDescription.MemoryInfo.Address, System.Globalization.NumberStyles.HexNumber) / 4;
                                for (int i = 0; i < count; i++)
                                {
                                    feature.APPLevelAddressList.Add(feature.EEPROMAddress + i);
                                }
                                _featureList.Add("APP", feature);
                                // This return leaves only the background lambda; the recall
                                // restore after the task still runs.
                                return;
                            }

                            // A "gear_backdown.gear_backdown" function becomes "BoostByGear" in
                            // the same way, and is read and written as floats.
                            if (FeatureTemplate.Parameters.Function.Name.Equals("gear_backdown.gear_backdown") && !_featureList.ContainsKey("BoostByGear"))
                            {
                                Feature feature = new Feature
                                {
                                    Name = FeatureTemplate.Parameters.Function.Name,
                                    GearBackdownAddressList = new List<int>(),
                                    ReadID = -1
                                };
                                int count = FeatureTemplate.Parameters.Function.AxisDescription.Count;
                                feature.EEPROMAddress = int.Parse(FeatureTemplate.Parameters.Function.AxisDescription.MemoryInfo.Address, System.Globalization.NumberStyles.HexNumber) / 4;
                                for (int i = 0; i < count; i++)
                                {
                                    feature.GearBackdownAddressList.Add(feature.EEPROMAddress + i);
                                }
                                _featureList.Add("BoostByGear", feature);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // The exception is swallowed here; the caller only sees false.
                    success = false;
                }
            });

            // Now populate saved ExtraBit values for the Accessory Recall features
            if (savedRecallFeatureList != null && RecallFeatureList != null && RecallFeatureList.Count > 0)
            {
                // A saved feature is matched on both Name and EEPROMAddress; unmatched features
                // keep ExtraBits at 0.
                foreach (Feature feature in RecallFeatureList)
                {
                    var savedFeature = savedRecallFeatureList.Where(sr => sr.Name.Equals(feature.Name) && sr.EEPROMAddress == feature.EEPROMAddress).FirstOrDefault();
                    if (savedFeature != null)
                    {
                        feature.ExtraBits = savedFeature.ExtraBits;
                    }
                }

            }
            return success;
        }

        /// <summary>
        /// Reads the bitmask based remember settings of all recall features into their ExtraBits value.
        /// Returns the value read for the last feature.
        /// </summary>
        public static async Task<int> RecallEnabled()
        {
            // Each ReadInt of a bitmask feature also stores the full word in ExtraBits, which
            // WriteRecallFeatures relies on. An empty list returns 0.
            int rememberSettingAddressValue = 0;
            foreach (Feature feature in RecallFeatureList)
            {
                rememberSettingAddressValue = await feature.ReadInt();
            }
            return rememberSettingAddressValue;
        }

        /// <summary>
        /// An enable of 0 clears every recall bit and 1 sets every one, keeping the other bits from
        /// the saved words. Any other value is written as given. Only the first feature's address
        /// is written, and only when the list has one to four entries.
        /// </summary>
        public static async Task<bool> WriteRecallFeatures(int enable)
        {
            bool success = false;
            int enableAll = 0;
            int savedFeatures = 0;

            // bitmask concateneate the 4 features into one value. This is done to reduce the number of key-cycles needed 
            // to write once address with 4 values rather than 4 addresses
            foreach (Feature feature in RecallFeatureList)
            {
                // Features without a mask add nothing to either word.
                if (feature.BitMask != 0)
                {
                    enableAll |= feature.BitMask;
                    savedFeatures |= feature.ExtraBits;
                }
            }
            if (enable == 0)
            {
                // For example, masks 1, 2, 4 and 8 give enableAll 15. With saved word 0x35, enable
                // 0 gives 0x30 and enable 1 gives 0x3F.
                enable = savedFeatures & ~enableAll;
            }
            else if (enable == 1)
            {
                enable = savedFeatures | enableAll;
            }

            // The combined word goes to the first feature's address, so all the recall bits are
            // expected to live in that one word.
            if (RecallFeatureList.Count > 0 && RecallFeatureList.Count <= 4)
            {
                Feature feature = RecallFeatureList[0];
                // Uses BitConverter byte order with no reversal, as the direct path of WriteInt
                // also does.
                byte[] value = BitConverter.GetBytes(enable);
                // CAUTION: DamageNOK = 0, DamageOK = 1; SensorNOK = 3, SensorOK = 4; IdleNOK = 7, IdleOK = 8; PIDDamageOK = 10, PIDOkremember SettingsDamageNOK
                // Do not write values other than 1 or 0.  Writing 2s to remember settings flags is a bad idea. 
                if (await Parallax.Download(ext.WiFi_Socket, feature.EEPROMAddress, value))
                {
                    success = true;
                }
            }
            return success;
        }

        /// <summary>
        /// Holds a value as Data, so int and float features share one property.
        /// </summary>
        [JsonInclude]
        public Data Value { get; set; }

        /// <summary>
        /// Set by ParseTemplate to "int", "float", "string" or an empty string; null is treated as
        /// int.
        /// </summary>
        public string DataType { get; set; }

        /// <summary>
        /// Explicit layout puts i and f on the same four bytes, so setting one reinterprets the
        /// other: i = 0x3F800000 reads as f = 1.0.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct Data
        {
            [FieldOffset(0)]
            [JsonInclude]
            public int i;
            [FieldOffset(0)]
            [JsonInclude]
            public float f;
        }

        /// <summary>
        /// Types other than int and float leave the all-zero Data unchanged.
        /// </summary>
        public async Task<Data> Read(bool returnHome = true)
        {
            Data result = new Data { i = 0 };
            if (DataType == null || DataType.Equals("int"))
            {
                int val = await ReadInt(returnHome);
                result.i = val;
            }
            else if (DataType.Equals("float"))
            {
                float val = await ReadFloat(returnHome);
                result.f = val;
            }
            return result;
        }

        /// <summary>
        /// Read an int32 feature value.
        /// </summary>
        /// <param name="returnHome"></param>
        /// <param name="arrayIndex"></param>
        /// <returns></returns>
        public async Task<int> ReadInt(bool returnHome = true, int arrayIndex = 0)
        {
            int result = 0;

            // Refreshes the shared device, for this call and for later writes.
            Parallax = BaseViewModel.Parallax;

            await Task.Run(async () =>
            {
                // Non-array features read themselves, and an out-of-range index also falls back to
                // this feature.
                var address = this;
                if (ArrayFeatureList != null && arrayIndex >= 0 && arrayIndex < ArrayFeatureList.Count)
                {
                    address = ArrayFeatureList[arrayIndex];
                }

                // Command path: wait for the component, send the ID as the last of four bytes at
                // offset 1, confirm through VerifyResponse, then fetch the reply.
                if (address.ReadID != -1)
                {
                    byte[] cmd = new byte[] { 0, 0, 0, (byte)address.ReadID };
                    if (await Parallax.WaitForComponent(Parallax.Timeout))
                    {
                        if (await Parallax.Download(ext.PCP_Dyno_Command, 1, cmd))
                        {
                            if (await VerifyResponse(returnHome, false))
                            {
                                (byte[] bytesRes, bool success) = await Parallax.InterfaceUpload(Parallax.Timeout);
                                byte[] bytes = bytesRes;
                                int nonZeroCount = 0;
                                if (success && bytes != null)
                                {
                                    // Sums the byte values, so the total is zero only when every
                                    // byte is zero.
                                    for (int i = 0; i < bytes.Length; i++)
                                    {
                                        nonZeroCount += bytes[i];
                                    }
                                    // A longer reply is read as an Int32 from its first four
                                    // bytes. Two bytes are read as a sign-extended Int16, so 0xFF
                                    // and 0xFF give -1, and a single byte gives 0 to 255.
                                    if (bytes.Length > 2)
                                    {
                                        if (nonZeroCount > 0)
                                        {
                                            result = BitConverter.ToInt32(bytes);
                                        }
                                        else
                                        {
                                            result = 0;
                                        }
                                    }
                                    else if (bytes.Length == 2)
                                    {
                                        result = BitConverter.ToInt16(bytes);
                                    }
                                    else if (bytes.Length == 1)
                                    {
                                        result = bytes[0];
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // When the component does not become ready, the status word at offset 0 is
                        // read and shown as an error, and the result stays 0.
                        int err = await Parallax.UploadInt(ext.PCP_Dyno_Command, 0);
                        await DisplayError(err);
                    }
                }
                else if (address.EEPROMAddress != 0)
                {
                    // Direct path reads the word at EEPROMAddress. With a bitmask, the full word
                    // is kept in ExtraBits and the result becomes 1 or 0: word 13 with mask 8
                    // gives 1, and word 5 gives 0.
                    int val = await Parallax.UploadInt(ext.WiFi_Socket, address.EEPROMAddress);
                    result = val;
                    if (address.BitMask != 0)
                    {
                        address.ExtraBits = result;
                        int bit = result & address.BitMask;
                        if (bit == address.BitMask)
                        {
                            result = 1;
                        }
                        else
                        {
                            result = 0;
                        }
                    }
                }
            });
            return result;
        }

        /// <summary>
        /// Read a single precision float feature (f32)
        /// </summary>
        /// <param name="returnHome"></param>
        /// <returns></returns>
        public async Task<float> ReadFloat(bool returnHome = true)
        {
            float result = 0f;

            Parallax = BaseViewModel.Parallax;
            // Saved on the instance, so DisplayError restores the indicator to this value as well.
            WasBusy = MainPageViewModel.Instance.BusyIndicator;
            MainPageViewModel.Instance.BusyIndicator = true;
            await Task.Run(async () =>
            {
                // Same command sequence as ReadInt, but with no array selection; the reply's first
                // four bytes become a float.
                if (ReadID != -1)
                {
                    byte[] cmd = new byte[] { 0, 0, 0, (byte)ReadID };
                    if (await Parallax.WaitForComponent(Parallax.Timeout))
                    { 
                        if (await Parallax.Download(ext.PCP_Dyno_Command, 1, cmd))
                        {
                            if (await VerifyResponse(returnHome, false))
                            {
                                (byte[] bytesRes, bool success) = await Parallax.InterfaceUpload(Parallax.Timeout);
                                byte[] bytes = bytesRes;
                                if (success && bytes != null)
                                {
                                    // The reply is copied into a new array of the same length
                                    // before conversion.
                                    byte[] wrkBytes = new byte[bytes.Length];
                                    for (int i = 0; i < bytes.Length; i++)
                                    {
                                        wrkBytes[i] = bytes[i];
                                    }
                                    result = BitConverter.ToSingle(wrkBytes);
                                }
                            }
                        }
                    }
                    else
                    {
                        int err = await Parallax.UploadInt(ext.PCP_Dyno_Command, 0);
                        await DisplayError(err);
                    }
                }
                else if (EEPROMAddress != 0)
                {
                    // Direct path reads the float at EEPROMAddress; with neither an ID nor an
                    // address, the result is 0.
                    result = await Parallax.UploadFloat(ext.WiFi_Socket, EEPROMAddress);
                }
            });
            MainPageViewModel.Instance.BusyIndicator = WasBusy;
            return result;
        }

        /// <summary>
        /// Read the raw bytes of a feature value.
        /// </summary>
        /// <param name="returnHome"></param>
        /// <param name="byteCount"></param>
        /// <returns></returns>
        public async Task<byte[]> ReadBytes(bool returnHome = true, int byteCount = 0)
        {
            // A one-byte zero array is returned when the command path fails.
            byte[] result = new byte[1];

            Parallax = BaseViewModel.Parallax;
            WasBusy = MainPageViewModel.Instance.BusyIndicator;
            MainPageViewModel.Instance.BusyIndicator = true;
            if (ReadID != -1)
            {
                byte[] cmd = new byte[] { 0, 0, 0, (byte)ReadID };
                if (await Parallax.WaitForComponent(Parallax.Timeout))
                {
                    if (await Parallax.Download(ext.PCP_Dyno_Command, 1, cmd))
                    {
                        if (await VerifyResponse(returnHome, false))
                        {
                            (byte[] bytesRes, bool success) = await Parallax.InterfaceUpload(15000);
                            // The upload above waits a fixed 15000 ms instead of Parallax.Timeout.
                            byte[] bytes = bytesRes;
                            if (success && bytes != null)
                            {
                                result = bytes;
                            }
                        }
                    }
                }
                else
                {
                    int err = await Parallax.UploadInt(ext.PCP_Dyno_Command, 0);
                    await DisplayError(err);
                }
            }
            else
            {
                // Without a read ID, byteCount bytes are fetched from EEPROMAddress, even when
                // that address is 0. Unlike the other reads, this runs on the caller's thread.
                result = await Parallax.UploadLargeBlocks(ext.WiFi_Socket, (uint)EEPROMAddress, byteCount);
            }
            MainPageViewModel.Instance.BusyIndicator = WasBusy;
            return result;
        }

        /// <summary>
        /// Read a raw DAQ block from the interface.
        /// </summary>
        /// <returns></returns>
        public async Task<byte[]> ReadInterfaceDAQBlock()
        {
            // Null unless the raw upload succeeds; this uses neither ReadID nor EEPROMAddress.
            byte[] result = null;

            Parallax = BaseViewModel.Parallax;
            (byte[] bytesRes, bool success) = await Parallax.InterfaceUploadRaw(500, 80);
            byte[] bytes = bytesRes;
            if (success && bytes != null)
            {
                result = bytes;
            }
            return result;
        }

        /// <summary>
        /// Like Read, other types return false without writing anything.
        /// </summary>
        public async Task<bool> Write(Data value, bool returnHome = true)
        {
            bool success = false;
            if (DataType == null || DataType.Equals("int"))
            {
                success = await WriteInt(value.i, returnHome);
            }
            else if (DataType.Equals("float"))
            {
                success = await WriteFloat(value.f, returnHome);
            }
            return success;
        }

        public async Task<bool> WriteFloat(float value, bool returnHome = true)
        {
            bool success = false;

            // Command path order: the value goes to offset 3 first, then the ID to offset 1, then
            // any key cycle is handled before the status check.
            if (WriteID != -1)
            {
                WasBusy = MainPageViewModel.Instance.BusyIndicator;
                MainPageViewModel.Instance.BusyIndicator = true;
                if (await Parallax.Download(ext.PCP_Dyno_Command, 3, value))
                {
                    byte[] cmd = new byte[] { 0, 0, 0, (byte)WriteID };
                    if (await Parallax.Download(ext.PCP_Dyno_Command, 1, cmd))
                    {
                        await CheckKeyCycle();
                        if (await VerifyResponse(returnHome, false))
                        {
                            success = true;
                        }

                    }
                }
                MainPageViewModel.Instance.BusyIndicator = WasBusy;
            }
            else if (await Parallax.Download(ext.WiFi_Socket, EEPROMAddress, value))
            {
                // Direct path: the float was written at EEPROMAddress.
                success = true;
            }
            return success;
        }

        /// <summary>
        /// Write an int32 feature value to the device 
        /// </summary>
        /// <param name="value"></param>
        /// <param name="returnHome"></param>
        /// <param name="arrayIndex"></param>
        public async Task<bool> WriteInt(int value, bool returnHome = true, int arrayIndex = 0)
        {
            bool success = false;
            Feature feature = this;
            if (ArrayFeatureList != null && arrayIndex >= 0 && arrayIndex < ArrayFeatureList.Count)
            {
                feature = ArrayFeatureList[arrayIndex];
            }
            // Bitmask features turn 0 and 1 into a whole word built from ExtraBits: with ExtraBits
            // 13 and mask 8, 0 becomes 5 and 1 stays 13. Other values are written unchanged, so
            // ExtraBits needs a prior ReadInt.
            if (feature.BitMask != 0)
            {
                // CAUTION: DamageNOK = 0, DamageOK = 1; SensorNOK = 3, SensorOK = 4; IdleNOK = 7, IdleOK = 8; PIDDamageOK = 10, PIDOkremember SettingsDamageNOK
                // Do not write values other than 1 or 0.  Writing 2s to remember settings flags is a bad idea. 
                if (value == 0)
                {
                    value = feature.ExtraBits & ~feature.BitMask;
                }
                else if (value == 1)
                {
                    value = feature.ExtraBits | feature.BitMask;
                }
            }
            byte[] data = BitConverter.GetBytes(value);
            if (feature.WriteID != -1)
            {

                WasBusy = MainPageViewModel.Instance.BusyIndicator;
                MainPageViewModel.Instance.BusyIndicator = true;
                // Only the command path reverses the bytes, so 0x01020304 is sent as 01 02 03 04
                // on a little-endian host. The direct path below sends them unreversed.
                Array.Reverse(data);
                if (await Parallax.Download(ext.PCP_Dyno_Command, 3, data))
                {
                    byte[] cmd = new byte[] { 0, 0, 0, (byte)feature.WriteID };
                    if (await Parallax.Download(ext.PCP_Dyno_Command, 1, cmd))
                    {
                        await CheckKeyCycle();
                        if (await VerifyResponse(returnHome, false))
                        {
                            success = true;
                        }
                    }
                }
                MainPageViewModel.Instance.BusyIndicator = WasBusy;
            }
            else if (await Parallax.Download(ext.WiFi_Socket, feature.EEPROMAddress, data))
            {
                success = true;
            }
            return success;
        }

        public async Task<bool> WriteBytes(byte[] value, bool returnHome = true)
        {
            bool success = false;

            // Bytes are sent as given on both paths, and the saved busy state is passed on to
            // VerifyResponse.
            if (WriteID != -1)
            {
                WasBusy = MainPageViewModel.Instance.BusyIndicator;
                MainPageViewModel.Instance.BusyIndicator = true;
                if (await Parallax.Download(ext.PCP_Dyno_Command, 3, value))
                {
                    byte[] cmd = new byte[] { 0, 0, 0, (byte)WriteID };
                    if (await Parallax.Download(ext.PCP_Dyno_Command, 1, cmd))
                    {
                        await CheckKeyCycle();
                        if (await VerifyResponse(returnHome, WasBusy))
                        {
                            success = true;
                        }
                    }
                }
                MainPageViewModel.Instance.BusyIndicator = WasBusy;
            }
            else if (await Parallax.Download(ext.WiFi_Socket, EEPROMAddress, value))
            {
                success = true;
            }
            return success;
        }

        /// <summary>
        /// Waits with the caller's timeout and discards the result of the wait.
        /// </summary>
        public async Task MonitorStatus(int timeout)
        {
            await Parallax.WaitForComponent(timeout);
        }

        /// <summary>
        /// Called after a command write. It waits up to 15000 ms, then re-reads the status while it
        /// asks for key off and then key on, prompting each time. Each key-on check pauses 3 s, and
        /// the busy indicator is cleared so the prompts show, then restored.
        /// </summary>
        protected async Task CheckKeyCycle()
        {
            await Parallax.WaitForComponent(15000);
            int status = await Parallax.UploadInt(ext.PCP_Dyno_Command, 0);
            if (status == (int)interface_status.Write_Success_Awaiting_Key_Cycle_Turn_Off)
            {
                bool wasBusy = MainPageViewModel.Instance.BusyIndicator;
                while (status == (int)interface_status.Write_Success_Awaiting_Key_Cycle_Turn_Off)
                {
                    MainPageViewModel.Instance.BusyIndicator = false;
                    await MainPageViewModel.Instance.MessageBoxAsync("", "Please turn key off", "", "OK", 0, false, Colors.Transparent, null);
                    status = await Parallax.UploadInt(ext.PCP_Dyno_Command, 0);
                }

                // Entered straight after the key-off loop, so a status that goes directly to
                // awaiting turn-on is also handled.
                while (status == (int)interface_status.Write_Success_Awaiting_Key_Cycle_Turn_On)
                {
                    await MainPageViewModel.Instance.MessageBoxAsync("", "Please turn key on", "", "OK", 0, false, Colors.Transparent, null);
                    MainPageViewModel.Instance.BusyIndicator = true;
                    await Task.Delay(3000);
                    MainPageViewModel.Instance.BusyIndicator = false;
                    status = await Parallax.UploadInt(ext.PCP_Dyno_Command, 0);
                }
                MainPageViewModel.Instance.BusyIndicator = wasBusy;
            }
        }

        /// <summary>
        /// Reads the status word at offset 0 of the command area as an interface_status.
        /// </summary>
        public static async Task<interface_status> GetStatus()
        {
            return (interface_status)(await Parallax.UploadInt(ext.PCP_Dyno_Command, 0));
        }

        /// <summary>
        /// Reverses the byte order, so 0x01020304 becomes 0x04030201.
        /// </summary>
        protected int SwapEndianness(int val)
        {
            byte[] bytes = BitConverter.GetBytes(val);
            Array.Reverse(bytes);
            return (BitConverter.ToInt32(bytes));
        }

        /// <summary>
        /// Uses the device's own error text when it knows the code; otherwise it shows a generic
        /// text with the number.
        /// </summary>
        protected async Task DisplayError(int status)
        {
            string msg;
            if (Parallax.InterfaceErrors.ContainsKey(status))
            {
                msg = Parallax.InterfaceErrors[status];
            }
            else
            {
                msg = string.Format("Device returned error number: {0}", status);
            }
            MainPageViewModel.Instance.BusyIndicator = false;
            await MainPageViewModel.Instance.MessageBoxAsync("ERROR", msg);
            MainPageViewModel.Instance.BusyIndicator = WasBusy;
            // Writes 0 to offset 0, the status word read elsewhere, after the user closes the
            // message.
            await Parallax.Download(ext.PCP_Dyno_Command, 0, 0);
        }

        /// <summary>
        /// Returns true for Command_Success, Write_Success or Read_Cancelled. Read_Complete makes
        /// it read the status again, while any other value is shown as an error, may navigate back,
        /// and returns false.
        /// </summary>
        protected async Task<bool> VerifyResponse(bool returnHome, bool wasBusy = false)
        {
            int status;
            bool result = false;
            // Short pause before waiting for the component to go quiet. If that 15000 ms wait
            // fails, the method returns false without reading the status.
            await Task.Delay(100);

            // wait for component to stop sending updates
            if (await Parallax.WaitForComponent(15000))
            {
                status = -1;
                await Task.Run(async () =>
                {
                    do
                    {
                        status = await Parallax.UploadInt(ext.PCP_Dyno_Command, 0);
                        // The value -1 from the status read is also handled as an error.
                        if ((status != (int)interface_status.Command_Success &&
                             status != (int)interface_status.Write_Success &&
                             status != (int)interface_status.Read_Complete &&
                             status != (int)interface_status.Read_Cancelled)
                            || status == -1)
                        {
                            wasBusy = MainPageViewModel.Instance.BusyIndicator;
                            MainPageViewModel.Instance.BusyIndicator = false;
                            await DisplayError(status);
                            MainPageViewModel.Instance.BusyIndicator = wasBusy;
                            if (returnHome)
                            {
                                MainPageViewModel.Instance.ExecuteBackCommand(null);
                            }
                        }
                        else if (status == (int)interface_status.Command_Success ||
                                 status == (int)interface_status.Write_Success ||
                                 status == (int)interface_status.Read_Cancelled)
                        {
                            result = true;
                            break;
                        }
                    }
                    while (status == (int)interface_status.Read_Complete);
                });
            }
            return result;
        }

        /// <summary>
        /// Reads Count ints in one upload from the first address, which relies on the consecutive
        /// addresses ParseTemplate builds. Only the APP feature has this list.
        /// </summary>
        public async Task<List<int>> GetPowerLevelAPPLevels()
        {
            return (await Parallax.UploadIntList(ext.WiFi_Socket, APPLevelAddressList[0], APPLevelAddressList.Count));
        }


        /// <summary>
        /// Writes one word per level and stops at the first failed write. The result is true once
        /// any write has succeeded, and false for an empty list or a failed first write.
        /// </summary>
        public async Task<bool> WritePowerLevelAPPLevels(List<int> APPLevels, Action<string> logAction = null)
        {
            bool success = false;
            for (int i = 0; i < APPLevels.Count; i++)
            {
                if (logAction != null)
                {
                    // The log shows the byte address, so word 520 prints as 0x820.
                    logAction($"*************************** Post Update Writing APP {this.Name} EEProm Address: 0x{APPLevelAddressList[i] * 4:X} Value: {APPLevels[i]}");
                }
                if (!await Parallax.Download(ext.WiFi_Socket, APPLevelAddressList[i], APPLevels[i]))
                {
                    break;
                }
                success = true;
            }
            return success;
        }

        /// <summary>
        /// Reads Count floats in one upload from the first address; only the BoostByGear feature
        /// has this list.
        /// </summary>
        public async Task<List<float>> ReadGearBackdownValues()
        {
            return (await Parallax.UploadFloatList(ext.WiFi_Socket, GearBackdownAddressList[0], GearBackdownAddressList.Count));
        }


        /// <summary>
        /// Same write loop as WritePowerLevelAPPLevels, but for floats: it stops at the first
        /// failure and returns true once any write has succeeded.
        /// </summary>
        public async Task<bool> WriteGearBackdownValues(List<float> GearBackdownValues, Action<string> logAction = null)
        {
            bool success = false;
            for (int i = 0; i < GearBackdownValues.Count; i++)
            {
                if (logAction != null)
                {
                    // The address is logged as a byte address, the word index times 4.
                    logAction($"*************************** Post Update Writing Gear Backdown {this.Name} EEProm Address: 0x{GearBackdownAddressList[i] * 4:X} Value: {GearBackdownValues[i]}");
                }
                if (!await Parallax.Download(ext.WiFi_Socket, GearBackdownAddressList[i], GearBackdownValues[i]))
                {
                    break;
                }
                success = true;
            }
            return success;
        }
    }
}
