/*
 * Represents one diagnostic trouble code and turns its code string into readable text using two
 * static lookup tables loaded from comma-separated app package files. LoadDescriptions and
 * LoadExtendedDescriptions must run before Description gives more than its fallback text, since
 * until then both tables are null. The static clear routines send diagnostic CAN messages through
 * BleCentral.Instance and report failures by setting its StatusMessage rather than throwing.
 * ClearDTCs instead goes through the "DTCClear" entry of Feature.FeatureList on a background task.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using DrasaRio.Services;
using DrasaRio.Models;
using System.Threading.Tasks;
using Microsoft.Maui.Storage;


namespace Parallax.Models
{
    public class DiagnosticTroubleCode
    {
        #region public properites

        public DiagnosticCategories Category { get; set; }

		public String Code { get; set; }
        /// <summary>
        /// Recomputes Description on every read, so it reflects whichever tables are loaded at that
        /// moment.
        /// </summary>
        public string CodeDescription
        {
            get
            {
                return string.Format("{0} - {1}", Code, Description);
            }
        }
        public bool SetsMIL
        {
            get;set;
        }      

        public System.Windows.Input.ICommand InfoCommand
        {
            get; set;
        }

        /// <summary>
        /// Built from two lookups. The first five characters key the base table. If Code has at
        /// least eight characters, the two at positions 6 and 7 key the extended table, and the
        /// character at position 5 is skipped. For Code "P0123-1A" the keys are "P0123" and "1A". A
        /// Code shorter than five characters returns the fallback text, and a null Code throws on
        /// Length.
        /// </summary>
        public String Description
        {
            get
            {
				String description = "Description Not Available";
				if(Code.Length >= 5)
				{
					String dtcString = Code.Substring(0, 5);
					if (_dtcDescriptions != null && _dtcDescriptions.ContainsKey(dtcString))
					{
						description = _dtcDescriptions[dtcString];
					}
					if (Code.Length >= 8)
					{
						bool hasDescriptionForID = false;
						dtcString = Code.Substring(6, 2);
						if (_extendedDTCDescriptions != null && _extendedDTCDescriptions.ContainsKey(dtcString))
						{
							string extendedDescription = _extendedDTCDescriptions[dtcString];
							// A "reserved" entry (exact, case-sensitive match) is treated like a
							// missing one, so both cases append the same unavailable note instead
							// of extended text.
							if(extendedDescription.Equals("reserved"))
							{
								hasDescriptionForID = true;
							}
							else
							{
								description += " (" + extendedDescription + ")";
							}
						}
						else
						{
							hasDescriptionForID = true;
						}
						if (hasDescriptionForID)
						{
							description += " (Ext. DTC reason unavailable)";
						}
					}
				}
				return description;

            }
		}
		#endregion
		private static System.Collections.Generic.Dictionary<string, string> _dtcDescriptions;
		public static async Task LoadDescriptions(string filename)
		{
			// The table is replaced before the file is opened. A second call therefore discards
			// earlier entries, and an exception while opening leaves an empty table rather than
			// the previous one.
			_dtcDescriptions = new System.Collections.Generic.Dictionary<string, string>();
			using (Stream stream = await FileSystem.Current.OpenAppPackageFileAsync(filename))
			{
				if (stream != null)
				{
					IEnumerable<string> lines = ReadLines(stream, Encoding.UTF8);
					if (lines != null)
					{
						foreach (string line in lines)
						{
							// Only the first two comma-separated fields are used. A line
							// "P0123,Some text" stores key "P0123". Extra fields and any text
							// after a comma inside the description are dropped, and a repeated key
							// keeps the last line's text.
							string[] fields = line.Split(new char[] { ',' });
							if (fields.Length >= 2 && !string.IsNullOrEmpty(fields[0]) && !string.IsNullOrEmpty(fields[1]))
							{
								_dtcDescriptions[fields[0]] = fields[1];
							}
						}
					}
				}
			}
		}

		private static System.Collections.Generic.Dictionary<string, string> _extendedDTCDescriptions;
		public static async Task LoadExtendedDescriptions(string filename)
		{
			// Same rules as LoadDescriptions: reset first, first two fields per line, last
			// duplicate wins. Its keys are the two-character values Description extracts from
			// positions 6 and 7 of Code.
			_extendedDTCDescriptions = new System.Collections.Generic.Dictionary<string, string>();
			using (Stream stream = await FileSystem.Current.OpenAppPackageFileAsync(filename))
			{
				if (stream != null)
				{
					IEnumerable<string> lines = ReadLines(stream, Encoding.UTF8);
					if (lines != null)
					{
						foreach (string line in lines)
						{
							string[] fields = line.Split(new char[] { ',' });
							if (fields.Length >= 2 && !string.IsNullOrEmpty(fields[0]) && !string.IsNullOrEmpty(fields[1]))
							{
								_extendedDTCDescriptions[fields[0]] = fields[1];
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Yields lines lazily, so the file is read while the caller's foreach runs inside its
		/// using block. Empty lines are skipped, and disposing the StreamReader also closes the
		/// stream.
		/// </summary>
		protected static IEnumerable<string> ReadLines(Stream stream, Encoding encoding)
		{
			using (var reader = new StreamReader(stream, encoding))
			{
				string line;
				while ((line = reader.ReadLine()) != null)
				{
					if (!string.IsNullOrEmpty(line))
					{
						yield return line;
					}
				}
			}
		}
        /// <summary>
        /// The callback runs on a thread-pool thread, never on the caller's thread, and gets true
        /// in demo mode, false when the module does not expose the "DTCClear" feature.
        /// </summary>
        public static void ClearDTCs(System.Action<bool> callback)
        {
            Task.Run(async () =>
            {
                if (Parallax.ViewModels.MainPageViewModel.Instance.IsDemoMode)
                {
                    callback?.Invoke(true);
                }
                else if (Feature.FeatureList.ContainsKey("DTCClear"))
                {
                    // Writes the value 1 to the "DTCClear" feature and hands WriteInt's result to
                    // the callback unchanged.
                    var success = await Feature.FeatureList["DTCClear"].WriteInt(1, false, 0);
                    callback?.Invoke(success);
                }
                else
                {
                    callback?.Invoke(false);
                }
            });
        }

        /// <summary>
        /// Runs the two-message sequence of KWP_Clear_DTCs against each of the 64 IDs in turn; the
        /// byte counter runs 0x00 to 0x3F, matching the array length. A failure on one ID only
        /// updates StatusMessage and the loop continues.
        /// </summary>
        private static void KWP_Clear_DTCs_All_Nodes()
        {
            ushort[] ecu_tx_targets = new ushort[64] { 0x600, 0x620, 0x622, 0x628, 0x630, 0x638, 0x640, 0x648, 0x650, 0x658, 0x660, 0x670, 0x678, 0x688, 0x698, 0x6A0, 0x6A8, 0x6B0, 0x6CA, 0x6D2, 0x6D8, 0x6DA, 0x6E0, 0x6E2, 0x6E8, 0x6F0, 0x708, 0x710, 0x716, 0x718, 0x728, 0x730, 0x738, 0x770, 0x778, 0x780, 0x784, 0x788, 0x7A0, 0x7AA, 0x7B0, 0x7B9, 0x7B6, 0x7C8, 0x7D0, 0x7D8, 0x7DA, 0x7E0, 0x7E1, 0x7F0, 0x7F8, 0x747, 0x743, 0x740, 0x74A, 0x742, 0x749, 0x74B, 0x763, 0x744, 0x75A, 0x75E, 0x762, 0x751 };

            for (byte i = 0x00; i < 0x40; ++i)
            {
                KWP_Clear_DTCs(ecu_tx_targets[i]);
            }
        }

        private static void KWP_Clear_DTCs_All_Nodes_2009()
        {
            // Entries are consumed as pairs: each even index is a transmit ID and the next one is
            // the receive ID checked against it, giving 20 pairs from 40 entries. The length must
            // stay even or the i + 1 access runs past the end.
            ushort[] ecu_tx_targets = new ushort[40] { 0x620, 0x504, 0x7E1, 0x7E9, 0x747, 0x4C7, 0x743, 0x4C3, 0x740, 0x4C0, 0x74A, 0x4CA, 0x742, 0x4C2, 0x749, 0x4C9, 0x74B, 0x4CB, 0x763, 0x4E3, 0x744, 0x4C4, 0x75A, 0x4DA, 0x75E, 0x4DE, 0x762, 0x4E2, 0x751, 0x4D1, 0x7E7, 0x7EF, 0x753, 0x4D3, 0x754, 0x4D4, 0x7E2, 0x7EA, 0x776, 0x4F6 };
            // 0x7E0 is cleared with the routine that passes no reply handler, before the paired
            // loop; the per-pair results are discarded.
            KWP_Clear_DTCs(0x7E0);
            for (int i = 0; i < 40; i += 2)
            {
                KWP_Clear_DTCs_2009(ecu_tx_targets[i], ecu_tx_targets[i + 1]);
            }
        }

        /// <summary>
        /// Nothing is sent when CanSendCommands is false. The second message is queued only after
        /// the first SendReceive returns true, and neither call supplies a reply handler.
        /// </summary>
        private static void KWP_Clear_DTCs(ushort txTarget)
        {
            if (BleCentral.Instance.CanSendCommands)
            {
                try
                {
                    var canMessage = new CANMessage()
                    {
                        ID = txTarget,
                        Data = new byte[] { 0x02, 0x10, 0x92, 0x00, 0x00, 0x00, 0x00, 0x00, 0x07 }
                    };
                    ///Enter the diagnostic session.
                    if (BleCentral.Instance.SendReceive(null, canMessage,0,false))
                    {
                        canMessage = new CANMessage()
                        {
                            ID = txTarget,
                            Data = new byte[] { 0x03, 0x14, 0xFF, 0x00, 0xFF, 0x00, 0x00, 0x00, 0x07 }
                        };
                        ///Send the Clear DTC command.
                        if (!BleCentral.Instance.SendReceive(null, canMessage,0,false))
                        {
                            BleCentral.Instance.StatusMessage = "Error queueing clear DTCs can message";
                        }
                    }
                    else
                    {
                        BleCentral.Instance.StatusMessage = "Error queueing Clear DTC diagnostic can message";
                    }
                }
                catch (Exception e)
                {
                    BleCentral.Instance.StatusMessage = "DTC Clear Exception: " + e.Message;
                }
            }
        }

        /// <summary>
        /// Returns true only when the reply handler saw a message from rxTarget whose second data
        /// byte is 0x54; every other outcome returns false and may set StatusMessage. The returned
        /// value is whatever success holds when SendReceive returns.
        /// </summary>
        public static bool KWP_Clear_DTCs_2009(ushort txTarget, ushort rxTarget)
        {
            bool success = false;
            if (BleCentral.Instance.CanSendCommands)
            {
                try
                {
                    var canMessage = new CANMessage()
                    {
                        ID = txTarget,
                        Data = new byte[] { 0x02, 0x10, 0x03, 0x00, 0x00, 0x00, 0x00, 0x00, 0x07 }
                    };
                    ///Enter the diagnostic session.
                    if (BleCentral.Instance.SendReceive(null, canMessage, 0, false))
                    {
                        canMessage = new CANMessage()
                        {
                            ID = txTarget,
                            Data = new byte[] { 0x04, 0x14, 0xFF, 0xFF, 0xFF, 0x00, 0x00, 0x00, 0x07 }
                        };
                        ///Send the Clear DTC command.
                        if (BleCentral.Instance.SendReceive(
                            (canMessage) =>
                            {
                                // The handler returns -1 in each case that settles the outcome and
                                // 0 otherwise. Checks run in order: an error string first, then a
                                // match on rxTarget, then a reply from txTarget + 0x08 matching
                                // the listed bytes.
                                if (!String.IsNullOrEmpty(canMessage.Error))
                                {
                                    BleCentral.Instance.StatusMessage = "Error queueing Clear DTCs can message";
                                    return -1;
                                }
                                else if (canMessage.ID == rxTarget && canMessage.Data[1] == 0x54)
                                {
                                    success = true;
                                    return -1;
                                }
                                else if (canMessage.Compare(txTarget + 0x08, new byte[] { 0x7f, 0x04, 0x14, 0xff, 0xff, 0xff}))
                                {
                                    BleCentral.Instance.StatusMessage = "Error no reply for Clear DTCs";
                                    return -1;
                                }
                                return 0;
                            }, canMessage, 5000, false))
                        {
                        }
                        else
                        {
                            BleCentral.Instance.StatusMessage = "Error queueing Clear DTCs can message";
                        }
                        return success;
                    }
                    else
                    {
                        BleCentral.Instance.StatusMessage = "Error queueing Clear DTC diagnostic can message";
                        return false;
                    }
                }
                catch (Exception e)
                {
                    BleCentral.Instance.StatusMessage = "DTC Clear Exception: " + e.Message;
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Sends a single message to txTarget with no session step and no reply handler; as in the
        /// KWP routines, failure only updates StatusMessage.
        /// </summary>
        private static void SAE_Clear_DTCs(ushort txTarget)
        {
            if (BleCentral.Instance.CanSendCommands)
            {
                try
                {
                    var canMessage = new CANMessage()
                    {
                        ID = txTarget,
                        Data = new byte[] { 0x01, 0x04, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x07 }
                    };
                    ///Send the Clear DTC command.
                    if (BleCentral.Instance.SendReceive(null, canMessage, 0, false))
                    {
                    }
                    else
                    {
                        BleCentral.Instance.StatusMessage = "Error queueing clear DTCs can message";
                    }
                }
                catch (Exception e)
                {
                    BleCentral.Instance.StatusMessage = "DTC Clear Exception: " + e.Message;
                }
            }
        }
    }
}
