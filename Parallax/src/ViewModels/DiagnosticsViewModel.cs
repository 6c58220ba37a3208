/*
 * Drives a diagnostics screen with a menu and three sub-views: reading trouble codes, clearing
 * them, and showing emissions readiness. Each command hides the menu, sets a visibility flag, asks
 * for the named view and installs a back command; onShowEvent starts the matching work when that
 * view is shown. Codes arrive as raw bytes in three fixed buffers with 2-, 3- and 4-byte record
 * layouts, and ParseAndSaveDTCs decodes them on the main thread into lists grouped by category
 * through AddDTC. The CAN readers share the request and response ID fields and the buffer counts,
 * so their callback chains run them one after another.
 */
using Microsoft.Maui.ApplicationModel;
using DrasaRio.Models;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Parallax.Models;

namespace Parallax.ViewModels
{
    /// <summary>
    /// Most bindable properties raise a change notification through SafePropertyChanged only when
    /// the stored value really changes, so assigning the current value again triggers no UI update.
    /// </summary>
    public class DiagnosticsViewModel : BaseViewModel
    {
        
        /// <summary>
        /// Files a code under the list whose Heading equals the code's category title, and creates
        /// and appends a new list when none matches. Lists with a null or empty Heading are never
        /// matched. A code is dropped when that list already holds an entry with the same Code, so
        /// the check is per list and the same Code under two categories appears twice.
        /// </summary>
        public void AddDTC(DiagnosticTroubleCode dtc)
        {
            // DTCListList must already hold a collection; ReadDTCs replaces it with a fresh one
            // before any code is added.
            DiagnosticTroubleCodeList list = DTCListList.Where(l =>
                !String.IsNullOrEmpty(l.Heading) && l.Heading.Equals(dtc.Category.Title)).FirstOrDefault();

            // With no matching list, a new empty one is appended to the bound collection before
            // the code goes into it.
            if (list == null)
            {
                list = new DiagnosticTroubleCodeList();
                DTCListList.Add(list);
            }

            if (list != null)
            {
                bool bFound = false;
                // Codes are compared as exact strings, so "P1400" and "P1400-C8" count as two
                // different codes.
                foreach (DiagnosticTroubleCode d in list)
                {
                    if (d.Code == dtc.Code)
                    {
                        bFound = true;
                        break;
                    }
                }

                if (!bFound)
                {
                    list.AddDTC(dtc);
                }
            }
        }

        /// <summary>
        /// Replacing the whole collection, as ReadDTCs does, raises one notification here; later
        /// additions are reported by the ObservableCollection itself.
        /// </summary>
        public ObservableCollection<DiagnosticTroubleCodeList> DTCListList
        {
            get
            {
                return _dtcListList;
            }
            set
            {
                if (_dtcListList != value)
                {
                    _dtcListList = value;
                    SafePropertyChanged("DTCListList");
                }
            }
        }

        /// <summary>
        /// Both this property and its negation are notified, because DTCListIsNotVisible has no
        /// field of its own and bound views would otherwise never refresh it.
        /// </summary>
        public bool DTCListIsVisible
        {
            get
            {
                return _dtcListIsVisible;
            }
            set
            {
                if (_dtcListIsVisible != value)
                {
                    _dtcListIsVisible = value;
                    SafePropertyChanged("DTCListIsVisible");
                    SafePropertyChanged("DTCListIsNotVisible");
                }
            }
        }

        public bool DTCListIsNotVisible
        {
            get
            {
                return !DTCListIsVisible;
            }
        }

        /// <summary>
        /// Set by ShowReadDTCsView and cleared by that command's back action or by SetToMenu(true).
        /// </summary>
        public bool ReadDTCsIsVisible
        {
            get
            {
                return _readDTCsIsVisible;
            }
            set
            {
                if (_readDTCsIsVisible != value)
                {
                    _readDTCsIsVisible = value;
                    SafePropertyChanged("ReadDTCsIsVisible");
                }
            }
        }
        

        /// <summary>
        /// Unlike the other setters, a null or empty current value always counts as a change, so
        /// assigning string.Empty over string.Empty still notifies; otherwise a notification is
        /// raised only when the text differs.
        /// </summary>
        public string ClearingText
        {
            get
            {
                return _clearingText;
            }
            set
            {
                if (String.IsNullOrEmpty(_clearingText) || !_clearingText.Equals(value))
                {
                    _clearingText = value;
                    SafePropertyChanged("ClearingText");
                }
            }
        }

        public bool ClearDTCsIsVisible
        {
            get
            {
                return _clearDTCsIsVisible;
            }
            set
            {
                if (_clearDTCsIsVisible != value)
                {
                    _clearDTCsIsVisible = value;
                    SafePropertyChanged("ClearDTCsIsVisible");
                }
            }
        }
        
        /// <summary>
        /// onShowEvent sets this to false before a clear starts, and the clear callback sets it to
        /// true after ClearingText holds the result. A view can use it to switch from progress to
        /// result.
        /// </summary>
        public bool ClearComplete
        {
            get
            {
                return _clearComplete;
            }
            set
            {
                if (_clearComplete != value)
                {
                    _clearComplete = value;
                    SafePropertyChanged("ClearComplete");
                }
            }
        }
        
        public bool EmissionsReadinessStatusIsVisible
        {
            get
            {
                return _emissionsReadinessStatusIsVisible;
            }
            set
            {
                if (_emissionsReadinessStatusIsVisible != value)
                {
                    _emissionsReadinessStatusIsVisible = value;
                    SafePropertyChanged("EmissionsReadinessStatusIsVisible");
                }
            }
        }

        /// <summary>
        /// The live path of EmissionsReadinessStatus builds a complete list and assigns it once.
        /// The demo path assigns an empty collection first and then adds to it, so views see each
        /// addition.
        /// </summary>
        public ObservableCollection<EmissionsReadinessStatusItem> EmissionsReadinessStatusList
        {
            get
            {
                return _emissionsReadinessStatusList;
            }
            set
            {
                if (_emissionsReadinessStatusList != value)
                {
                    _emissionsReadinessStatusList = value;
                    SafePropertyChanged("EmissionsReadinessStatusList");
                }
            }
        }

        /// <summary>
        /// With resetView true all three sub-view flags are cleared; with false they are left as
        /// they are. The ShowMenu notification is raised in both cases, and this method is the only
        /// place that raises it.
        /// </summary>
        protected void SetToMenu(bool resetView)
        {
            if (resetView)
            {
                ReadDTCsIsVisible = false;
                ClearDTCsIsVisible = false;
                EmissionsReadinessStatusIsVisible = false;
            }

            SafePropertyChanged("ShowMenu");
        }

        /// <summary>
        /// Setting true returns to the menu and hides every sub-view. Setting false only notifies,
        /// and the command that set it then turns one sub-view on itself. Assigning the current
        /// value does nothing, not even a notification.
        /// </summary>
        public bool ShowMenu
        {
            get
            {
                return _showMenu;
            }
            set
            {
                if (_showMenu != value)
                {
                    _showMenu = value;
                    SetToMenu(_showMenu);
                }
            }            
        }

        private bool _showMenu;

        /// <summary>
        /// Created in the constructor and bound by the views.
        /// </summary>
        public ICommand ShowReadDTCsView { get; set; }
        public ICommand ShowClearDTCsView { get; set; }
        public ICommand ClearDTCsFromList { get; set; }
        public ICommand ShowEmissionsReadinessStatusView { get; set; }

        private ObservableCollection<DiagnosticTroubleCodeList> _dtcListList;
        private bool _dtcListIsVisible;
        private bool _readDTCsIsVisible;
        private string _clearingText;
        private bool _clearDTCsIsVisible;
        private bool _clearComplete;
        private bool _emissionsReadinessStatusIsVisible;

        private ObservableCollection<EmissionsReadinessStatusItem> _emissionsReadinessStatusList;

        private const int MAX_MESSAGE_SIZE = 500;  // DTCs are 2 bytes in legacy so this should be big enough to handle timeout resets
        /// <summary>
        /// MAX_DTC_COUNT records of this size need 121 × 4 = 484 bytes, which fits inside the
        /// 500-byte buffers.
        /// </summary>
        private const int MAX_BYTES_PER_DTC = 4;
        /// <summary>
        /// Number of complete records each reader has stored. Each reader starts writing at count ×
        /// record size, so replies from several ECUs append one after another. ReadDTCs resets all
        /// three.
        /// </summary>
        private uint _dtcCount2Bytes = 0;
        private uint _dtcCount3Bytes = 0;
        private uint _dtcCount4Bytes = 0;
        /// <summary>
        /// Raw records for ParseAndSaveDTCs: 2 code bytes; 2 code bytes plus a status byte; 3 code
        /// bytes plus a status byte.
        /// </summary>
        private byte[] _dtcList2Bytes = new byte[MAX_MESSAGE_SIZE];
        private byte[] _dtcList3Bytes = new byte[MAX_MESSAGE_SIZE];
        private byte[] _dtcList4Bytes = new byte[MAX_MESSAGE_SIZE];
        /// <summary>
        /// Upper bound on the records per buffer. A reply that would push a count past it is rolled
        /// back and ends that read.
        /// </summary>
        private const int MAX_DTC_COUNT = 121;
        /// <summary>
        /// One slot shared by the three sub-view commands. Each command stores the back command it
        /// replaced and hands it back to SetBack when its own back action runs.
        /// </summary>
        private ICommand _previousBackCommand;
        


        /// <summary>
        /// Set in onShowEvent from the feature table when a DTCRead entry exists; the live path of
        /// ReadDTCs gets raw 2-byte codes through it.
        /// </summary>
        private Feature _DTCRead;

        /// <summary>
        /// Returned to SendReceive when an ECU answers busy, so that the wait for a reply is
        /// extended by this amount.
        /// </summary>
        int _timeoutIncreaseAmount = 500;

        /// <summary>
        /// Shared by the readers: each reader builds its request with _requestID and accepts
        /// replies only from _responseID, so the chain methods set both fields just before each
        /// call.
        /// </summary>
        ushort _requestID = 0x7e0;
        ushort _responseID = 0x7e8;
        
        /// <summary>
        /// The back command that InfoCommand replaces, restored when the info view's own back
        /// action runs.
        /// </summary>
        private ICommand _savedBackCommandForDTCs;

        /// <summary>
        /// ShowMenu = true runs first, so SetToMenu clears the sub-view flags from the start.
        /// onShowEvent is subscribed so that showing a view later starts its work.
        /// </summary>
        public DiagnosticsViewModel()
        {
            ShowMenu = true;
            OnShowEvent += onShowEvent;
            DTCListIsVisible = true;
            // The busy indicator is turned on here and turned off by ReadDTCs or DemoModeDTCs once
            // decoding is queued or the read fails.
            ShowReadDTCsView = new Command(delegate ()
            {
                MainPageViewModel.Instance.BusyIndicator = true;

                ShowMenu = false;
                ReadDTCsIsVisible = true;

                // This view name must match the one onShowEvent tests, because that handler starts
                // the read.
                ShowView(this, "ReadDTCs", true);

                // The value SetBack returns is kept and passed back to SetBack when this back
                // action runs. One press of back therefore restores the earlier back behaviour,
                // records Diagnostics as the last view, hides the sub-view and returns to the
                // menu.
                _previousBackCommand = MainPageViewModel.Instance.SetBack(new Command(delegate ()
                {
                    MainPageViewModel.Instance.SetBack(_previousBackCommand);
                    LastViewShown = "Diagnostics";
                    ReadDTCsIsVisible = false;
                    ShowMenu = true;
                }));
            });

            // The confirmation runs inside Task.Run because MessageBoxAsync is awaited. Only a
            // true result goes on to the clear view; any other result leaves the menu as it was.
            ShowClearDTCsView = new Command(delegate ()
            {
                Task.Run(async () =>
                {

                    if (await MainPageViewModel.Instance.MessageBoxAsync("WARNING", "Clearing DTC's will reset all Emissions Readiness tests" +
                        " - do you wish to continue?", "NO", "YES"))
                    {
                        // From here the steps mirror ShowReadDTCsView, with "ClearDTCs" as the
                        // view name that onShowEvent reacts to.
                        MainPageViewModel.Instance.BusyIndicator = true;

                        ShowMenu = false;
                        ClearDTCsIsVisible = true;

                        ShowView(this, "ClearDTCs", true);

                        _previousBackCommand = MainPageViewModel.Instance.SetBack(new Command(delegate ()
                        {
                            MainPageViewModel.Instance.SetBack(_previousBackCommand);
                            LastViewShown = "Diagnostics";
                            ClearDTCsIsVisible = false;
                            ShowMenu = true;
                        }));
                    }
                });
            });

            // Runs the current back command first, leaving the code list the way its back button
            // would, then starts the clear flow, which asks for confirmation again.
            ClearDTCsFromList = new Command(delegate ()
            {
                MainPageViewModel.Instance.ExecuteBackCommand(null);

                ShowClearDTCsView.Execute(null);
            });

            ShowEmissionsReadinessStatusView = new Command(async delegate ()
            {
                // Outside demo mode, without the IMReady feature, the view is never shown and only
                // a warning appears.
                if (Feature.FeatureList.ContainsKey("IMReady") || MainPageViewModel.Instance.IsDemoMode)
                {
                    // Same sequence as the read command, with "EmissionsReadinessStatus" as the
                    // view name.
                    MainPageViewModel.Instance.BusyIndicator = true;

                    ShowMenu = false;
                    EmissionsReadinessStatusIsVisible = true;

                    ShowView(this, "EmissionsReadinessStatus", true);

                    _previousBackCommand = MainPageViewModel.Instance.SetBack(new Command(delegate ()
                    {
                        MainPageViewModel.Instance.SetBack(_previousBackCommand);
                        LastViewShown = "Diagnostics";
                        EmissionsReadinessStatusIsVisible = false;
                        ShowMenu = true;
                    }));
                }
                else
                {
                    await MainPageViewModel.Instance.MessageBoxAsync("WARNING", "Emmisions readiness is not available for this vehicle.", "", "OK");
                }
            });
        }

        /// <summary>
        /// Opens the web entry for one code. It saves the current BackCommand and installs one that
        /// restores it, empties the saved slot and hides the web view. It then sets the code before
        /// making the web view visible.
        /// </summary>
        protected void InfoCommand(string code)
        {
            _savedBackCommandForDTCs = MainPageViewModel.Instance.BackCommand;
            MainPageViewModel.Instance.BackCommand = new Command(delegate ()
            {
                MainPageViewModel.Instance.BackCommand = _savedBackCommandForDTCs;
                _savedBackCommandForDTCs = null;
                MainViewViewModel.Instance.WebDTCIsVisible = false;
            });

            WebDTCViewModel.Instance.DTCCode = code;
            MainViewViewModel.Instance.WebDTCIsVisible = true;
        }

        /// <summary>
        /// Bit positions in the readiness integer for spark engines, passed to MaskIMData.
        /// Numbering starts at 8 and each member adds one, so MisfireReady is 12, CatalystSupported
        /// is 16 and EGRVVTReady is 31. The reserved members keep every later member on its bit
        /// number.
        /// </summary>
        public enum SparkMonitors
        {
            MisfireSupported = 8,
            FuelSupported,
            CCMSupported,
            IgnitionType,
            MisfireReady,
            FuelReady,
            CCMReady,
            reserved1,
            CatalystSupported,
            HeatedCatalystSupported,
            EvapSupported,
            SAIRSupported,
            reserved3,
            O2SensorSupported,
            O2SensorHeaterSupported,
            EGRVVTSupported,
            CatalystReady,
            HeatedCatalystReady,
            EvapReady,
            SAIRReady,
            reserved4,
            O2SensorReady,
            O2SensorHeaterReady,
            EGRVVTReady
        }

        /// <summary>
        /// Same scheme for compression engines. Positions 8 to 15 match SparkMonitors and differ
        /// from 16 on: NMHCCatalystSupported is 16 and NMHCCatalystReady is 24. reserved2 is 18,
        /// which EmissionsReadinessStatus passes when it only needs the IgnitionType bit.
        /// </summary>
        public enum CompressionMonitors
        {
            MisfireSupported = 8,
            FuelSupported,
            CCMSupported,
            IgnitionType,
            MisfireReady,
            FuelReady,
            CCMReady,
            reserved1,
            NMHCCatalystSupported,
            NOXSupported,
            reserved2,
            BoostSupported,
            reserved3,
            ExhaustGasSensorSupported,
            PMFilterSupported,
            EGRVVTSupported,
            NMHCCatalystReady,
            NOXReady,
            reserved4,
            BoostReady,
            reserved5,
            ExhaustGasSensorReady,
            PMFilterReady,
            EGRVVTReady
        }

        /// <summary>
        /// Reacts only to views being shown. The three sub-view names start their work, and showing
        /// any other view returns this model to the menu. Because the handler is async void,
        /// whoever raises the event does not wait for the work to finish.
        /// </summary>
        protected async void onShowEvent(object sender, ShowEventArgs showEventArgs)
        {
            if (showEventArgs.ContentViewName.Equals("ReadDTCs") && showEventArgs.Showing)
            {
                MainPageViewModel.Instance.BusyIndicator = true;

                // The feature is looked up on every show, so entries added to the table after
                // construction are still found. Without a DTCRead entry, _DTCRead keeps its
                // previous value.
                if (Feature.FeatureList.ContainsKey("DTCRead"))
                {
                    _DTCRead = Feature.FeatureList["DTCRead"];
                }
                await ReadDTCs();
            }
            else if (showEventArgs.ContentViewName.Equals("ClearDTCs") && showEventArgs.Showing)
            {
                // ShowClearDTCsView already turned the busy indicator on, so only its text is set
                // here. ClearComplete goes false before ClearDTCs, so the view shows progress
                // until the callback sets it true.
                MainPageViewModel.Instance.BusyText = "Clearing DTCs";


                ClearComplete = false;

                ClearDTCs();
            }
            else if (showEventArgs.ContentViewName.Equals("EmissionsReadinessStatus") && showEventArgs.Showing)
            {
                await EmissionsReadinessStatus();
            }
            else if (showEventArgs.Showing)
            {
                // ShowMenu changes only if it was false; in that case the setter clears all
                // sub-view flags.
                ShowMenu = true;
            }
        }


        /// <summary>
        /// Starts with a fresh collection so codes from an earlier read never mix with this one,
        /// then fills it from demo data or from the DTCRead feature. The live path fills only the
        /// 2-byte buffer, so the 3- and 4-byte passes of ParseAndSaveDTCs find zero counts and add
        /// nothing.
        /// </summary>
        protected async Task ReadDTCs()
        {
            StatusMessage = "Read DTCs";
            MainPageViewModel.Instance.AnalyticsTrackEvent("Read DTCs");
            DTCListList = new ObservableCollection<DiagnosticTroubleCodeList>();
            DTCListIsVisible = true;

            if (MainPageViewModel.Instance.IsDemoMode)
            {
                DemoModeDTCs();
            }
            else
            {
                // Counts and buffers are reset together. The parser reads only up to count ×
                // record size, so bytes beyond a count are never decoded.
                _dtcCount2Bytes = 0;
                _dtcCount3Bytes = 0;
                _dtcCount4Bytes = 0;
                for (int i = 0; i < MAX_MESSAGE_SIZE; ++i)
                {
                    _dtcList2Bytes[i] = 0;
                    _dtcList3Bytes[i] = 0;
                    _dtcList4Bytes[i] = 0;
                }

                try
                {
                    // ReadBytes returns bare 2-byte codes. Copying them into the fixed buffer lets
                    // ParseAndSaveDTCs handle this read like any other 2-byte layout.
                    byte[] _dtcList2BytesTemp = await _DTCRead.ReadBytes(true, 0);
                    for (int i = 0; i < _dtcList2BytesTemp.Length; ++i)
                    {
                        _dtcList2Bytes[i] = _dtcList2BytesTemp[i];
                    }
                    // Only whole codes count: 7 bytes give 3 codes and the last byte is ignored.
                    _dtcCount2Bytes = (uint)(_dtcList2BytesTemp.Length / 2);
                    // Parsing is queued through the main thread, so the busy indicator may go off
                    // before the codes appear.
                    ParseAndSaveDTCs();

                    MainPageViewModel.Instance.BusyIndicator = false;
                }
                catch (Exception e)
                {
                    // After a failure the list stays visible only if it already holds codes.
                    StatusMessage = "DTC Exception: " + e.Message;

                    DTCListIsVisible = DTCListList.Count != 0;

                    MainPageViewModel.Instance.BusyIndicator = false;
                }
            }
        }

        /// <summary>
        /// Adds six fixed codes in three categories, covering both the 5-character form and the
        /// hyphenated 4-byte form. It then turns off the busy indicator, which ReadDTCs leaves on
        /// in demo mode.
        /// </summary>
        private void DemoModeDTCs()
        {
            AddDTC(new DiagnosticTroubleCode
            {
                Code = "P0113",
                Category = new DiagnosticCategories
                {
                    Category = DiagnosticCategories.Categories.Pending
                },
                SetsMIL = false,
                InfoCommand = new Command(delegate ()
                {
                    // Each demo command passes its own code literal to InfoCommand.
                    InfoCommand("P0113");
                })
            });
            AddDTC(new DiagnosticTroubleCode
            {
                Code = "P1400",
                Category = new DiagnosticCategories
                {
                    Category = DiagnosticCategories.Categories.Pending
                },
                SetsMIL = false,
                InfoCommand = new Command(delegate ()
                {
                    InfoCommand("P1400");
                })
            });
            AddDTC(new DiagnosticTroubleCode
            {
                Code = "P1400-C8",
                Category = new DiagnosticCategories
                {
                    Category = DiagnosticCategories.Categories.Pending
                },
                SetsMIL = false,
                InfoCommand = new Command(delegate ()
                {
                    InfoCommand("P1400-C8");
                })
            });
            AddDTC(new DiagnosticTroubleCode
            {
                Code = "B16B7-15",
                Category = new DiagnosticCategories
                {
                    Category = DiagnosticCategories.Categories.Historical
                },
                SetsMIL = false,
                InfoCommand = new Command(delegate ()
                {
                    InfoCommand("B16B7-15");
                })
            });
            AddDTC(new DiagnosticTroubleCode
            {
                Code = "U0010-00",
                Category = new DiagnosticCategories
                {
                    Category = DiagnosticCategories.Categories.Historical
                },
                SetsMIL = false,
                InfoCommand = new Command(delegate ()
                {
                    InfoCommand("U0010-00");
                })
            });
            AddDTC(new DiagnosticTroubleCode
            {
                Code = "P012D",
                Category = new DiagnosticCategories
                {
                    Category = DiagnosticCategories.Categories.Current
                },
                SetsMIL = true,
                InfoCommand = new Command(delegate ()
                {
                    InfoCommand("P012D");
                })
            });

            MainPageViewModel.Instance.BusyIndicator = false;
        }


        /// <summary>
        /// Polls five ECU address pairs one after another by chaining callbacks. The first pair
        /// gets the 3-byte request and the other four get the 4-byte request. A null callback
        /// throws before any request is sent.
        /// </summary>
        private void Get_DTCs_CAN_2018(Action<bool> callback)
        {
            if (callback == null)
            {
                throw new Exception("DTC Callback is null");
            }
            // The chain runs on a started Task, off the caller's thread. Each pair is set only
            // inside the previous reader's callback, which runs after that reader has finished, so
            // each reply handler still sees its own IDs.
            new Task(delegate ()
            {
                _requestID = 0x7e0;
                _responseID = 0x7e8;
                Get3ByteDTCs(delegate (bool success)
                {
                    // Only this first result is checked. If it fails, the chain stops with false;
                    // after that, failures are ignored and the chain ends with true.
                    if (success)
                    {
                        _requestID = 0x7e1;
                        _responseID = 0x7e9;
                        Get4ByteDTCs(delegate (bool success2)
                        {
                            _requestID = 0x784;
                            _responseID = 0x785;
                            Get4ByteDTCs(delegate (bool success3)
                            {
                                _requestID = 0x620;
                                _responseID = 0x504;
                                Get4ByteDTCs(delegate (bool success4)
                                {
                                    _requestID = 0x7b6;
                                    _responseID = 0x7b7;
                                    Get4ByteDTCs(delegate (bool success5)
                                    {
                                        callback(true);
                                    });
                                });
                            });
                        });
                    }
                    else
                    {
                        callback(false);
                    }
                });
            }).Start();
        }

        /// <summary>
        /// Same five-pair chain as Get_DTCs_CAN_2018, but every pair gets the 3-byte request, so
        /// all records collect in _dtcList3Bytes and only the first result decides success.
        /// </summary>
        private void Get_DTCs_CAN(Action<bool> callback)
        {
            if (callback == null)
            {
                throw new Exception("DTC Callback is null");
            }
            new Task(delegate ()
            {
                _requestID = 0x7e0;
                _responseID = 0x7e8;
                Get3ByteDTCs(delegate (bool success)
                {
                    if (success)
                    {
                        _requestID = 0x7e1;
                        _responseID = 0x7e9;
                        Get3ByteDTCs(delegate (bool success2)
                        {
                            _requestID = 0x784;
                            _responseID = 0x785;
                            Get3ByteDTCs(delegate (bool success3)
                            {
                                _requestID = 0x620;
                                _responseID = 0x504;
                                Get3ByteDTCs(delegate (bool success4)
                                {
                                    _requestID = 0x7b6;
                                    _responseID = 0x7b7;
                                    Get3ByteDTCs(delegate (bool success5)
                                    {
                                        callback(true);
                                    });
                                });
                            });
                        });
                    }
                    else
                    {
                        callback(false);
                    }
                });
            }).Start();
        }

        /// <summary>
        /// Sends one request to _requestID and decodes replies from _responseID in the handler
        /// given to SendReceive, appending 2-byte codes after those already stored. The handler's
        /// return value steers SendReceive: -1 stops, 0 waits for another message, and a positive
        /// value, returned on a busy reply, extends the wait. Results go through internalCallback.
        /// </summary>
        private void Get2ByteDTCs(Action<bool> callback)
        {
            // Because every result passes through this wrapper, the caller's callback runs on a
            // new task after the delay and never inside the reply handler.
            Action<bool> internalCallback = new Action<bool>(delegate (bool success)
            {
                // Wait a bit before invoking the callback to give the CAN sniffer a chance to pick up the message
                new Task(async delegate ()
                {
                    await Task.Delay(100);
                    if (callback != null)
                    {
                        callback(success);
                    }
                }).Start();
            });

            // Writing starts after the codes stored by earlier calls: with 3 codes stored, index
            // is 6.
            uint index = _dtcCount2Bytes * 2;
            byte numberOfDTCsInReplyMessage = 0;
            uint replyMessageIndex = 0;

            // Without a connection that can send commands, the read fails at once with false.
            if (BaseViewModel.BleCentral.CanSendCommands)
            {
                try
                {
                    // The first two request data bytes also form the pattern for the
                    // negative-reply check and the expected positive-reply byte below.
                    CANMessage getMessage = new CANMessage
                    {
                        ID = _requestID,
                        Data = new byte[] { 0x01, 0x03, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x01 }
                    };
                    if (!BaseViewModel.BleCentral.SendReceive(new Func<CANMessage, int>(delegate (CANMessage canMessage)
                    {
                        if (!String.IsNullOrEmpty(canMessage.Error))
                        {
                            StatusMessage = "Error processing read DTCs can message: " + canMessage.Error;
                            internalCallback(false);
                            return -1;
                        }
                        // Compare is given the ID _requestID + 8 (0x7e8 for 0x7e0) and 0x7f
                        // followed by the first two request bytes. A match ends the read with
                        // false as "no reply".
                        if (canMessage.Compare(_requestID + 8, new byte[] { 0x7f, getMessage.Data[0], getMessage.Data[1] }))
                        {
                            StatusMessage = "Warning no reply for read DTCs";
                            internalCallback(false);
                            return -1; // No reply message
                        }
                        else if (canMessage.ID == _responseID)
                        {
                            // A high nibble of 0 or 1 marks a single or first frame, which carries
                            // the reply header. A high nibble of 2, handled below, marks a frame
                            // that continues a multi-frame reply.
                            if ((canMessage.Data[0] & 0xF0) == 0x00 || (canMessage.Data[0] & 0xF0) == 0x10)  // New is 00's in list below
                            {
                                // Is this a firstframe or signleframe message?
                                if (canMessage.Data[0] < 8)
                                {
                                    // A single frame has one header byte before the payload and a
                                    // first frame has two, so the payload starts at index 1 or 2.
                                    replyMessageIndex = 1;
                                }
                                else
                                {
                                    replyMessageIndex = 2;
                                }
                                // Check if it is a 0x7f reply which would suggest the request was malformed
                                if (canMessage.Data[1] == 0x7f && canMessage.Data[2] == getMessage.Data[1])
                                {
                                    // A 0x78 code is not final: returning _timeoutIncreaseAmount
                                    // keeps the request open for a later reply. Any other negative
                                    // code counts as success with nothing stored.
                                    if (canMessage.Data[3] == 0x78)
                                    {
                                        // Error diff ecu could be busy
                                        // Increase timeout and try again
                                        StatusMessage = $"Increasing timeout by {_timeoutIncreaseAmount}";
                                        return _timeoutIncreaseAmount;
                                    }
                                    else
                                    {
                                        StatusMessage = "Warning NAK reply for read DTCs"; // 'Nak' no dtcs
                                        internalCallback(true);
                                        return -1;
                                    }
                                }

                                if (canMessage.Compare(_requestID + 8, new byte[] { 0x7f, getMessage.Data[0], getMessage.Data[1] }))
                                {
                                    StatusMessage = "Warning no reply for read DTCs";
                                    internalCallback(false);
                                    return -1; // No reply message
                                }
                                if (canMessage.ID != _responseID)
                                {
                                    return 0; // Caller will call WaitFirstMessageAfterTimeout() again
                                }
                                // The payload must start with 0x40 plus the request's second byte
                                // (0x43 for 0x03). Other messages from the response ID are ignored
                                // and waiting continues.
                                if (canMessage.Data[(int)replyMessageIndex] != 0x40 + getMessage.Data[1])
                                {
                                    return 0; // Caller will call WaitFirstMessageAfterTimeout() again
                                }
                                replyMessageIndex++;
                                numberOfDTCsInReplyMessage = canMessage.Data[(int)replyMessageIndex];
                                // The count is added before the data is stored, so continuation
                                // frames can tell when the total is reached. If the total passes
                                // MAX_DTC_COUNT it is rolled back and the read ends with true; for
                                // example 120 stored plus 3 gives 123, which goes back to 120.
                                _dtcCount2Bytes += numberOfDTCsInReplyMessage;
                                if (_dtcCount2Bytes > MAX_DTC_COUNT)
                                {
                                    _dtcCount2Bytes -= numberOfDTCsInReplyMessage;
                                    internalCallback(true); // Stop waiting, we have filled the list
                                    return -1;
                                }
                                // A count of zero ends the read successfully with nothing added.
                                if (numberOfDTCsInReplyMessage == 0)
                                {
                                    internalCallback(true);  // Stop waiting and return to callback
                                    return -1;
                                }
                                replyMessageIndex++;
                                // The first code sits right after the count byte.
                                _dtcList2Bytes[index++] = canMessage.Data[(int)replyMessageIndex];
                                _dtcList2Bytes[index++] = canMessage.Data[(int)replyMessageIndex + 1];
                                if (numberOfDTCsInReplyMessage == 1)
                                {
                                    internalCallback(true);
                                    return -1; // Stop waiting and return to callback
                                }
                                else if (numberOfDTCsInReplyMessage > 1)
                                {
                                    // With more than one code, a second code is taken from this
                                    // frame. A single frame ends there; after a first frame the rest
                                    // are expected in consecutive frames.
                                    _dtcList2Bytes[index++] = canMessage.Data[(int)replyMessageIndex + 2];
                                    _dtcList2Bytes[index++] = canMessage.Data[(int)replyMessageIndex + 3];
                                    if ((canMessage.Data[0] & 0xF0) == 0x00)
                                    {
                                        internalCallback(true);
                                        return -1; // Stop waiting and return to callback
                                    }

                                    return 0; // Caller will call WaitFirstMessageAfterTimeout() again
                                }
                                internalCallback(false);  // Stop waiting and return to callback
                                return -1;
                            }
                            else if ((canMessage.Data[0] & 0xF0) == 0x20)  // OLD is 20's in list
                            {
                                // Each continuation frame carries seven payload bytes, copied
                                // without regard to code boundaries. index keeps its value across
                                // handler calls because the handler captures the local declared
                                // outside it.
                                _dtcList2Bytes[index++] = canMessage.Data[1];
                                _dtcList2Bytes[index++] = canMessage.Data[2];
                                _dtcList2Bytes[index++] = canMessage.Data[3];
                                _dtcList2Bytes[index++] = canMessage.Data[4];
                                _dtcList2Bytes[index++] = canMessage.Data[5];
                                _dtcList2Bytes[index++] = canMessage.Data[6];
                                _dtcList2Bytes[index++] = canMessage.Data[7];

                                // index / 2 counts every code stored so far, earlier ECUs' too, so it
                                // is checked against the total that includes this reply's count.
                                if (index / 2 >= _dtcCount2Bytes)
                                {
                                    // Example: 2 codes from an earlier ECU (index 4) and a reply
                                    // count of 5 make the total 7. The first frame adds 2 codes
                                    // (index 8), one continuation frame adds 7 bytes (index 15),
                                    // and 15 / 2 = 7 ends the read.
                                    internalCallback(true);  // Stop waiting and return to callback
                                    return -1;
                                }
                                return 0; // Caller will call WaitFirstMessageAfterTimeout() again
                            }
                        }
                        // Messages from other IDs, or with other frame types, leave the read
                        // waiting.
                        return 0;  // Call WaitFirstMessageAfterTimeout() again
                    }), getMessage, 5000, false))
                    {
                        // A false return from SendReceive is reported as a queueing error and
                        // fails the read.
                        StatusMessage = "Error queueing read DTCs can message";
                        internalCallback(false);
                    }
                }
                catch (Exception e)
                {
                    StatusMessage = "DTC Read Exception: " + e.Message;
                    internalCallback(false);
                }
            }
            else
            {
                internalCallback(false);
            }
        }

        /// <summary>
        /// Same exchange as Get2ByteDTCs with a different request, storing records of two code
        /// bytes plus a status byte in _dtcList3Bytes. The negative-reply match uses the first five
        /// request bytes. A count that would pass MAX_DTC_COUNT ends the read with false instead of
        /// true.
        /// </summary>
        private void Get3ByteDTCs(Action<bool> callback)
        {
            Action<bool> internalCallback = new Action<bool>(delegate (bool success)
            {
                // Wait a bit before invoking the callback to give the CAN sniffer a chance to pick up the message
                new Task(async delegate ()
                {
                    await Task.Delay(100);
                    if (callback != null)
                    {
                        callback(success);
                    }
                }).Start();
            });

            // index = 3 × stored records, so with 4 records stored the next write lands at 12.
            uint index = _dtcCount3Bytes * 3;
            byte numberOfDTCsInReplyMessage = 0;
            uint replyMessageIndex = 0;

            if (BaseViewModel.BleCentral.CanSendCommands)
            {
                try
                {
                    CANMessage getMessage = new CANMessage
                    {
                        ID = _requestID,
                        Data = new byte[] { 0x04, 0x18, 0x00, 0xff, 0x00, 0x00, 0x00, 0x00, 0x01 }
                    };
                    if (!BaseViewModel.BleCentral.SendReceive(new Func<CANMessage, int>(delegate (CANMessage canMessage)
                    {
                        if (!String.IsNullOrEmpty(canMessage.Error))
                        {
                            StatusMessage = "Error processing read DTCs can message: " + canMessage.Error;
                            internalCallback(false);
                            return -1;
                        }
                        if (canMessage.Compare(_requestID + 8, new byte[] {
                            0x7f, getMessage.Data[0], getMessage.Data[1], getMessage.Data[2], getMessage.Data[3], getMessage.Data[4]}))
                        {
                            StatusMessage = "Warning no reply for read DTCs";
                            internalCallback(false);
                            return -1; // No reply message
                        }
                        else if (canMessage.ID == _responseID)
                        {
                            if ((canMessage.Data[0] & 0xF0) == 0x00 || (canMessage.Data[0] & 0xF0) == 0x10)  // New is 00's in list below
                            {
                                // Is this a firstframe or signleframe message?
                                if (canMessage.Data[0] < 8)
                                {
                                    replyMessageIndex = 1;
                                }
                                else
                                {
                                    replyMessageIndex = 2;
                                }
                                // Check if it is a 0x7f reply which would suggest the request was malformed
                                if (canMessage.Data[1] == 0x7f && canMessage.Data[2] == getMessage.Data[1])
                                {
                                    if (canMessage.Data[3] == 0x78)
                                    {
                                        // Error diff ecu could be busy
                                        // Increase timeout and try again
                                        StatusMessage = $"Increasing timeout by {_timeoutIncreaseAmount}";
                                        return _timeoutIncreaseAmount;
                                    }
                                    else
                                    {
                                        StatusMessage = "Warning NAK reply for read DTCs"; // 'Nak' no dtcs
                                        internalCallback(true);
                                        return -1;
                                    }
                                }

                                if (canMessage.Compare(_requestID + 8, new byte[] {
                                    0x7f, getMessage.Data[0], getMessage.Data[1], getMessage.Data[2], getMessage.Data[3], getMessage.Data[4] }))
                                {
                                    StatusMessage = "Warning no reply for read DTCs";
                                    internalCallback(false);
                                    return -1; // No reply message
                                }
                                if (canMessage.ID != _responseID)
                                {
                                    return 0; // Caller will call WaitFirstMessageAfterTimeout() again
                                }
                                // The expected first payload byte here is 0x40 + 0x18 = 0x58.
                                if (canMessage.Data[(int)replyMessageIndex] != 0x40 + getMessage.Data[1])
                                {
                                    return 0; // Caller will call WaitFirstMessageAfterTimeout() again
                                }
                                replyMessageIndex++;
                                numberOfDTCsInReplyMessage = canMessage.Data[(int)replyMessageIndex];   // could be 6 ... would need 4 replies for this reply so never get 3???
                                _dtcCount3Bytes += numberOfDTCsInReplyMessage;
                                if (_dtcCount3Bytes > MAX_DTC_COUNT)
                                {
                                    _dtcCount3Bytes -= numberOfDTCsInReplyMessage;
                                    internalCallback(false); // Stop waiting, we have filled the list
                                    return -1;
                                }
                                if (numberOfDTCsInReplyMessage == 0)
                                {
                                    internalCallback(true); // Stop waiting and return to callback
                                    return -1;
                                }
                                replyMessageIndex++;
                                // The first record's two code bytes and its status byte follow the
                                // count byte.
                                _dtcList3Bytes[index++] = canMessage.Data[(int)replyMessageIndex];
                                _dtcList3Bytes[index++] = canMessage.Data[(int)replyMessageIndex + 1];
                                _dtcList3Bytes[index++] = canMessage.Data[(int)replyMessageIndex + 2];
                                if (numberOfDTCsInReplyMessage == 1)
                                {
                                    internalCallback(true); // Stop waiting and return to callback
                                    return -1;
                                }
                                else if (numberOfDTCsInReplyMessage > 1)
                                {
                                    // With more records, only the next byte is taken from this
                                    // frame, and the read keeps waiting whether the frame was
                                    // single or first; the remaining bytes are expected in
                                    // continuation frames.
                                    _dtcList3Bytes[index++] = canMessage.Data[(int)replyMessageIndex + 3];
                                    return 0; // Caller will call WaitFirstMessageAfterTimeout() again
                                }
                                internalCallback(false); // Stop waiting and return to callback
                                return -1;
                            }
                            else if ((canMessage.Data[0] & 0xF0) == 0x20)  // OLD is 20's in list
                            {
                                // Example: a fresh read of 3 records stores 4 bytes from the first
                                // frame (index 4). One continuation frame brings index to 11, and
                                // 11 / 3 = 3 ends the read.
                                _dtcList3Bytes[index++] = canMessage.Data[1];
                                _dtcList3Bytes[index++] = canMessage.Data[2];
                                _dtcList3Bytes[index++] = canMessage.Data[3];
                                _dtcList3Bytes[index++] = canMessage.Data[4];
                                _dtcList3Bytes[index++] = canMessage.Data[5];
                                _dtcList3Bytes[index++] = canMessage.Data[6];
                                _dtcList3Bytes[index++] = canMessage.Data[7];

                                // index / 3 counts every record stored so far, earlier ECUs' too, so
                                // it is checked against the total that includes this reply's count.
                                if (index / 3 >= _dtcCount3Bytes)
                                {
                                    internalCallback(true); // Stop waiting and return to callback
                                    return -1;
                                }
                                return 0; // Caller will call WaitFirstMessageAfterTimeout() again
                            }
                        }
                        return 0;  // Call WaitFirstMessageAfterTimeout() again
                    }), getMessage, 5000, false))
                    {
                        StatusMessage = "Error queueing read DTCs can message";
                        internalCallback(false);
                    }
                }
                catch (Exception e)
                {
                    StatusMessage = "DTC Read Exception: " + e.Message;
                    internalCallback(false);
                }
            }
            else
            {
                internalCallback(false);
            }
        }

        /// <summary>
        /// Reads records of three code bytes plus a status byte into _dtcList4Bytes with a third
        /// request form. Unlike the other readers, it drops messages from other IDs before any
        /// frame parsing. The reply has no count byte, so the record count is derived from the
        /// frame contents or length.
        /// </summary>
        private void Get4ByteDTCs(Action<bool> callback)
        {
            Action<bool> internalCallback = new Action<bool>(delegate (bool success)
            {
                // Wait a bit before invoking the callback to give the CAN sniffer a chance to pick up the message
                new Task(async delegate ()
                {
                    await Task.Delay(100);
                    if (callback != null)
                    {
                        callback(success);
                    }
                }).Start();
            });

            uint index = _dtcCount4Bytes * 4;
            byte numberOfDTCsInReplyMessage = 0;
            uint replyMessageIndex = 0;

            if (BaseViewModel.BleCentral.CanSendCommands)
            {
                try
                {
                    CANMessage getMessage = new CANMessage
                    {
                        ID = _requestID,
                        Data = new byte[] { 0x03, 0x19, 0x02, 0x0D, 0x00, 0x00, 0x00, 0x00, 0x01 }
                    };
                    if (!BaseViewModel.BleCentral.SendReceive(new Func<CANMessage, int>(delegate (CANMessage canMessage)
                    {
                        if (!String.IsNullOrEmpty(canMessage.Error))
                        {
                            StatusMessage = "Error processing read DTCs can message: " + canMessage.Error;
                            internalCallback(false);
                            return -1;
                        }
                        if (canMessage.Compare(_requestID + 8, new byte[] {
                            0x7f, getMessage.Data[0], getMessage.Data[1], getMessage.Data[2], getMessage.Data[3] }))
                        {
                            StatusMessage = "Warning no reply for read DTCs";
                            internalCallback(false);
                            return -1; // No reply message
                        }
                        // Because of this early filter, the continuation-frame branch below also
                        // accepts frames only from _responseID.
                        if (canMessage.ID != _responseID)
                        {
                            return 0; // Caller will call WaitFirstMessageAfterTimeout() again
                        }

                        if ((canMessage.Data[0] & 0xF0) == 0x00 || (canMessage.Data[0] & 0xF0) == 0x10)  // New is 00's in list below
                        {
                            // Is this a firstframe or signleframe message?
                            if (canMessage.Data[0] < 8)
                            {
                                replyMessageIndex = 1;
                            }
                            else
                            {
                                replyMessageIndex = 2;
                            }
                            // Check if it is a 0x7f reply which would suggest the request was malformed
                            if (canMessage.Data[1] == 0x7f && canMessage.Data[2] == getMessage.Data[1])
                            {
                                if (canMessage.Data[3] == 0x78)
                                {
                                    // Error diff ecu could be busy
                                    // Increase timeout and try again
                                    StatusMessage = $"Increasing timeout by {_timeoutIncreaseAmount}";

                                    return _timeoutIncreaseAmount;
                                }
                                else
                                {
                                    StatusMessage = "Warning NAK reply for read DTCs"; // 'Nak' no dtcs
                                    internalCallback(true);
                                    return -1;
                                }
                            }

                            if (canMessage.Compare(_requestID + 8, new byte[] {
                                0x7f, getMessage.Data[0], getMessage.Data[1], getMessage.Data[2], getMessage.Data[3] }))
                            {
                                StatusMessage = "Warning no reply for read DTCs";
                                internalCallback(false);
                                return -1; // No reply message
                            }
                            if (canMessage.ID != _responseID)
                            {
                                return 0; // Caller will call WaitFirstMessageAfterTimeout() again
                            }
                            // The payload must begin with 0x40 + 0x19 = 0x59 and then echo the
                            // request's third byte, 0x02.
                            if (canMessage.Data[(int)replyMessageIndex] != 0x40 + getMessage.Data[1] ||
                                canMessage.Data[(int)replyMessageIndex + 1] != getMessage.Data[2])
                            {
                                return 0; // Caller will call WaitFirstMessageAfterTimeout() again
                            }

                            // A single frame holds 0 or 1 record. A 0xff at Data[3], or zeros at
                            // both Data[4] and Data[5], mean no record; anything else is one
                            // record in Data[4..7].
                            if ((canMessage.Data[0] & 0xF0) == 0x00)
                            {
                                if (canMessage.Data[3] == 0xff)
                                {
                                    numberOfDTCsInReplyMessage = 0;
                                }
                                else
                                {
                                    if (canMessage.Data[4] == 0x00 && canMessage.Data[5] == 0x00)
                                    {
                                        numberOfDTCsInReplyMessage = 0;
                                    }
                                    else
                                    {
                                        numberOfDTCsInReplyMessage = 1;
                                    }
                                }
                            }
                            // For a first frame the length byte gives the count: three header
                            // bytes are removed and the rest is divided by four, so Data[1] = 0x0F
                            // gives (15 - 3) / 4 = 3 records.
                            if ((canMessage.Data[0] & 0xF0) == 0x10)
                            {
                                numberOfDTCsInReplyMessage = (byte)((canMessage.Data[1] - 3) / 4);
                            }
                            _dtcCount4Bytes += numberOfDTCsInReplyMessage;
                            // A count that would pass MAX_DTC_COUNT is rolled back and fails the
                            // read.
                            if (_dtcCount4Bytes > MAX_DTC_COUNT)
                            {
                                _dtcCount4Bytes -= numberOfDTCsInReplyMessage;
                                internalCallback(false); // Stop waiting, we have filled the list
                                return -1;
                            }
                            if (numberOfDTCsInReplyMessage == 0)
                            {
                                internalCallback(true); // Stop waiting and return to callback
                                return -1;
                            }

                            // Skipping the three header bytes lands on Data[4] in a single frame
                            // and on Data[5] in a first frame.
                            replyMessageIndex++;
                            replyMessageIndex++;
                            replyMessageIndex++;

                            _dtcList4Bytes[index++] = canMessage.Data[(int)replyMessageIndex];
                            _dtcList4Bytes[index++] = canMessage.Data[(int)replyMessageIndex + 1];
                            _dtcList4Bytes[index++] = canMessage.Data[(int)replyMessageIndex + 2];
                            // Only a single frame has room for the status byte. In a first frame
                            // Data[7] is the last byte, so the record's fourth byte arrives with
                            // the next continuation frame.
                            if ((canMessage.Data[0] & 0xF0) == 0x00)
                            {
                                _dtcList4Bytes[index++] = canMessage.Data[(int)replyMessageIndex + 3];
                            }
                            if (numberOfDTCsInReplyMessage == 1)
                            {
                                internalCallback(true); // Stop waiting and return to callback
                                return -1;
                            }
                            else if (numberOfDTCsInReplyMessage > 1)
                            {
                                return 0; // Caller will call WaitFirstMessageAfterTimeout() again
                            }
                            internalCallback(false); // Stop waiting and return to callback
                            return -1;
                        }
                        else if ((canMessage.Data[0] & 0xF0) == 0x20)  // OLD is 20's in list
                        {
                            // Example for the end test below: a fresh read of 3 records stores 3
                            // bytes from the first frame. After one continuation frame index is 10
                            // (10 / 4 = 2, keep waiting); after the next it is 17 (17 / 4 = 4),
                            // which ends the read.
                            _dtcList4Bytes[index++] = canMessage.Data[1];
                            _dtcList4Bytes[index++] = canMessage.Data[2];
                            _dtcList4Bytes[index++] = canMessage.Data[3];
                            _dtcList4Bytes[index++] = canMessage.Data[4];
                            _dtcList4Bytes[index++] = canMessage.Data[5];
                            _dtcList4Bytes[index++] = canMessage.Data[6];
                            _dtcList4Bytes[index++] = canMessage.Data[7];

                            // index / 4 counts every record stored so far, earlier ECUs' too, so it
                            // is checked against the total that includes this reply's count.
                            if (index / 4 >= _dtcCount4Bytes)
                            {
                                internalCallback(true); // Stop waiting and return to callback
                                return -1;
                            }
                            return 0; // Caller will call WaitFirstMessageAfterTimeout() again
                        }

                        return 0;  // Call WaitFirstMessageAfterTimeout() again
                    }), getMessage, 5000, false))
                    {
                        StatusMessage = "Error queueing read DTCs can message";
                        internalCallback(false);
                    }
                }
                catch (Exception e)
                {
                    StatusMessage = "DTC Read Exception: " + e.Message;
                    internalCallback(false);
                }
            }
            else
            {
                internalCallback(false);
            }
        }

        /// <summary>
        /// Decodes the three buffers in order (2-, 3- then 4-byte layout) into
        /// DiagnosticTroubleCode entries added through AddDTC. It runs through
        /// BeginInvokeOnMainThread because it changes the bound collection and the visibility flag.
        /// The loop variable j selects the layout and is also the record stride. An exception stops
        /// the remaining records and is shown in StatusMessage.
        /// </summary>
        private void ParseAndSaveDTCs()
        {
            MainThread.BeginInvokeOnMainThread(delegate ()
            {
                // These are declared once for all records. category carries over from the previous
                // record when a status byte sets none of the bits tested below, while bSetsMIL is
                // reassigned for every record.
                uint dtcCodeValue = 0;
                byte dtcStatusValue = 0;
                uint lastDTCIndex = 0;
                uint longestDTCCount = 0;
                bool bSetsMIL = false;
                DiagnosticCategories.Categories category = DiagnosticCategories.Categories.Current;

                try
                {
                    for (uint j = 2; j <= 4; ++j)
                    {
                        // Each buffer is read from its start.
                        lastDTCIndex = 0;
                        switch (j)
                        {
                            case 2:
                                longestDTCCount = _dtcCount2Bytes;
                                break;
                            case 3:
                                longestDTCCount = _dtcCount3Bytes;
                                break;
                            case 4:
                                longestDTCCount = _dtcCount4Bytes;
                                break;
                            default:
                                break;
                        }
                        // longestDTCCount iterations - each could have a status at some point depending on args
                        for (uint i = 0; i < longestDTCCount; ++i)
                        {
                            // dCode is declared inside the loop, so each InfoCommand closure
                            // captures the code of its own record rather than the last one.
                            string dCode = "";
                            switch (j)
                            {
                                case 2:
                                    // Two bytes form a 16-bit value: the top two bits pick the
                                    // letter and the other 14 bits give four hex digits. Example:
                                    // bytes 0x01 0x13 give 0x0113; top bits 00 give P, then 0, 1,
                                    // 1 and 3 give P0113.
                                    dtcCodeValue = (uint)(_dtcList2Bytes[lastDTCIndex] * 0x100 + _dtcList2Bytes[lastDTCIndex + 1]);

                                    if ((dtcCodeValue & 0xC000) == 0x0000)
                                    {
                                        dCode = "P";
                                    }
                                    else if ((dtcCodeValue & 0xC000) == 0x4000)
                                    {
                                        dCode = "C";
                                    }
                                    else if ((dtcCodeValue & 0xC000) == 0x8000)
                                    {
                                        dCode = "B";
                                    }
                                    else
                                    {
                                        dCode = "U";
                                    }
                                    // The first digit has only two bits, so it ranges from 0 to 3.
                                    dCode += ((dtcCodeValue & 0x3000) >> 12).ToString("X");
                                    dCode += ((dtcCodeValue & 0x0F00) >> 8).ToString("X");
                                    dCode += ((dtcCodeValue & 0x00F0) >> 4).ToString("X");
                                    dCode += ((dtcCodeValue & 0x000F)).ToString("X");

                                    // No status byte is read in this layout, and dtcStatusValue
                                    // still holds its initial 0 because the 2-byte pass runs
                                    // first. None of these tests match, so every 2-byte code keeps
                                    // category Current and bSetsMIL false.
                                    if ((dtcStatusValue & 0x01) == 0x01)
                                    {
                                        category = DiagnosticCategories.Categories.Pending;
                                    }
                                    if ((dtcStatusValue & 0x02) == 0x02)
                                    {
                                        category = DiagnosticCategories.Categories.Current;
                                    }
                                    if ((dtcStatusValue & 0x04) == 0x04)
                                    {
                                        category = DiagnosticCategories.Categories.Current;
                                    }
                                    if ((dtcStatusValue & 0x08) == 0x08)
                                    {
                                        category = DiagnosticCategories.Categories.Current;
                                    }
                                    if ((dtcStatusValue & 0x10) == 0x10)
                                    {
                                        category = DiagnosticCategories.Categories.Permanent;
                                    }
                                    if ((dtcStatusValue & 0x20) == 0x20)
                                    {
                                        category = DiagnosticCategories.Categories.Historical;
                                    }
                                    if ((dtcStatusValue & 0x40) == 0x40)
                                    {
                                        category = DiagnosticCategories.Categories.Pending;
                                    }
                                    if ((dtcStatusValue & 0x80) == 0x80)
                                    {
                                        bSetsMIL = true;
                                    }
                                    else
                                    {
                                        bSetsMIL = false;
                                    }
                                    break;
                                case 3:
                                    // The 3-byte layout is the same 16-bit code followed by its
                                    // status byte.
                                    dtcCodeValue = (uint)(_dtcList3Bytes[lastDTCIndex] * 0x100 + _dtcList3Bytes[lastDTCIndex + 1]);
                                    dtcStatusValue = _dtcList3Bytes[lastDTCIndex + 2];

                                    if ((dtcCodeValue & 0xC000) == 0x0000)
                                    {
                                        dCode = "P";
                                    }
                                    else if ((dtcCodeValue & 0xC000) == 0x4000)
                                    {
                                        dCode = "C";
                                    }
                                    else if ((dtcCodeValue & 0xC000) == 0x8000)
                                    {
                                        dCode = "B";
                                    }
                                    else
                                    {
                                        dCode = "U";
                                    }
                                    dCode += ((dtcCodeValue & 0x3000) >> 12).ToString("X");
                                    dCode += ((dtcCodeValue & 0x0F00) >> 8).ToString("X");
                                    dCode += ((dtcCodeValue & 0x00F0) >> 4).ToString("X");
                                    dCode += ((dtcCodeValue & 0x000F)).ToString("X");

                                    // The tests run from the low bit to the high bit and each
                                    // match overwrites category, so the highest set bit among 0x01
                                    // to 0x40 decides. Example: status 0x24 first gives Current
                                    // (0x04), then Historical (0x20), which stays.
                                    if ((dtcStatusValue & 0x01) == 0x01)
                                    {
                                        category = DiagnosticCategories.Categories.Pending;
                                    }
                                    if ((dtcStatusValue & 0x02) == 0x02)
                                    {
                                         category = DiagnosticCategories.Categories.Current;
                                    }
                                    if ((dtcStatusValue & 0x04) == 0x04)
                                    {
                                        category = DiagnosticCategories.Categories.Current;
                                    }
                                    if ((dtcStatusValue & 0x08) == 0x08)
                                    {
                                        category = DiagnosticCategories.Categories.Current;
                                    }
                                    if ((dtcStatusValue & 0x10) == 0x10)
                                    {
                                        category = DiagnosticCategories.Categories.Permanent;
                                    }
                                    if ((dtcStatusValue & 0x20) == 0x20)
                                    {
                                        category = DiagnosticCategories.Categories.Historical;
                                    }
                                    if ((dtcStatusValue & 0x40) == 0x40)
                                    {
                                        category = DiagnosticCategories.Categories.Pending;
                                    }
                                    // Bit 0x80 alone sets the MIL flag, whatever the category.
                                    if ((dtcStatusValue & 0x80) == 0x80)
                                    {
                                        bSetsMIL = true;
                                    }
                                    else
                                    {
                                        bSetsMIL = false;
                                    }
                                    break;
                                case 4:
                                    // Three bytes form a 24-bit value: the top two bits pick the
                                    // letter, the next 14 bits give four hex digits and the last
                                    // byte gives two digits after a hyphen. Example: 0x96 0xB7
                                    // 0x15 gives B from bits 10, then 1, 6, B, 7, a hyphen, 1 and
                                    // 5, i.e. B16B7-15.
                                    dtcCodeValue = (uint)(_dtcList4Bytes[lastDTCIndex] << 16) + (uint)(_dtcList4Bytes[lastDTCIndex + 1] << 8) + _dtcList4Bytes[lastDTCIndex + 2];
                                    dtcStatusValue = _dtcList4Bytes[lastDTCIndex + 3];

                                    if ((dtcCodeValue & 0xC00000) == 0x000000)
                                    {
                                        dCode = "P";
                                    }
                                    else if ((dtcCodeValue & 0xC00000) == 0x400000)
                                    {
                                        dCode = "C";
                                    }
                                    else if ((dtcCodeValue & 0xC00000) == 0x800000)
                                    {
                                        dCode = "B";
                                    }
                                    else
                                    {
                                        dCode = "U";
                                    }
                                    dCode += ((dtcCodeValue & 0x300000) >> 20).ToString("X");
                                    dCode += ((dtcCodeValue & 0x0F0000) >> 16).ToString("X");
                                    dCode += ((dtcCodeValue & 0x00F000) >> 12).ToString("X");
                                    dCode += ((dtcCodeValue & 0x000F00) >> 8).ToString("X");
                                    dCode += "-";
                                    dCode += ((dtcCodeValue & 0x0000F0) >> 4).ToString("X");
                                    dCode += ((dtcCodeValue & 0x00000F)).ToString("X");

                                    // This layout maps the bits differently from the 3-byte one,
                                    // but again the highest matching bit wins: status 0x0C gives
                                    // Permanent for 0x04, then Current for 0x08.
                                    if ((dtcStatusValue & 0x01) == 0x01)
                                    {
                                        category = DiagnosticCategories.Categories.Current; // Not 100% sure but I'm assuming 'test not completed this drive cycle'
                                    }
                                    if ((dtcStatusValue & 0x02) == 0x02)
                                    {
                                        category = DiagnosticCategories.Categories.Current; // Test not completed - not 100% sure on this one
                                    }
                                    if ((dtcStatusValue & 0x04) == 0x04)
                                    {
                                        category = DiagnosticCategories.Categories.Permanent;  // test failed since clear dtc - again not 100% sure on this one
                                    }
                                    if ((dtcStatusValue & 0x08) == 0x08)
                                    {
                                        category = DiagnosticCategories.Categories.Current; // test failed this operation cycle - better be current I hope
                                    }
                                    if ((dtcStatusValue & 0x10) == 0x10)
                                    {
                                        category = DiagnosticCategories.Categories.Pending; // test failed this drive cycle
                                    }
                                    if ((dtcStatusValue & 0x20) == 0x20)
                                    {
                                        category = DiagnosticCategories.Categories.Historical; // test passed this cycle since not failed this cycle
                                    }
                                    if ((dtcStatusValue & 0x40) == 0x40)
                                    {
                                        category = DiagnosticCategories.Categories.Pending; // test passed since not failed last drive cycle
                                    }
                                    if ((dtcStatusValue & 0x80) == 0x80)
                                    {
                                        bSetsMIL = true;
                                    }
                                    else
                                    {
                                        bSetsMIL = false;
                                    }
                                    break;
                            }
                            // AddDTC drops a record whose Code already exists in its category
                            // list, so a code repeated across ECUs or buffers appears once per
                            // category.
                            AddDTC(new DiagnosticTroubleCode
                            {
                                Code = dCode,
                                Category = new DiagnosticCategories 
                                {
                                    Category = category
                                },
                                SetsMIL = bSetsMIL,
                                InfoCommand = new Command(delegate ()
                                {
                                    InfoCommand(dCode);
                                })
                            });

                            // Advancing by j keeps the index on record boundaries, giving 0, 3, 6
                            // and so on for 3-byte records.
                            lastDTCIndex += j;
                        }
                    }

                    // The list is shown only if at least one code was added across all three
                    // passes.
                    DTCListIsVisible = DTCListList.Count != 0;
                }
                catch (Exception e)
                {
                    // Codes added before the exception stay in the list, and the visibility flag
                    // is not updated.
                    StatusMessage = "DTC parse Exception: " + e.Message;
                }
            });
        }

        /// <summary>
        /// Starts the clear in a continuation after a 50 ms delay, so this method returns at once.
        /// The result callback switches to the main thread to stop the busy indicator and set
        /// StatusMessage and ClearingText for success or failure. ClearingText is emptied first, so
        /// no earlier result stays on screen.
        /// </summary>
        private void ClearDTCs()
        {
            StatusMessage = "Clear DTCs";
            
            ClearingText = string.Empty;
            MainPageViewModel.Instance.AnalyticsTrackEvent("Clear DTCs");

            Task.Delay(50).ContinueWith(delegate (Task task)
            {
                // The clear reports a single success flag; false leads to the text asking for
                // engine off and ignition on.
                DiagnosticTroubleCode.ClearDTCs(delegate (bool success)
                {
                    MainThread.BeginInvokeOnMainThread(delegate ()
                    {
                        MainPageViewModel.Instance.BusyIndicator = false;

                        if (success)
                        {
                            StatusMessage = "Clear DTCs queue is empty";
                            ClearingText = "All DTCs have been cleared";
                        }
                        else
                        {
                            StatusMessage = "Clear DTCs queue empty wait timeout out";
                            ClearingText = "Error while clearing diagnostic trouble codes - please make sure engine is off and ignition is on";
                        }

                        // ClearComplete is set last, after the text, so a view keyed on it already
                        // sees the final message.
                        ClearComplete = true;
                    });
                });
            });
        }

        /// <summary>
        /// In demo mode it fills eight fixed items. Otherwise it reads one integer from the IMReady
        /// feature and decodes each monitor's supported and ready bits with MaskIMData. Outside
        /// demo mode without that feature, nothing is loaded here; the show command checks for the
        /// feature before opening this view.
        /// </summary>
        private async Task EmissionsReadinessStatus()
        {
            if (MainPageViewModel.Instance.IsDemoMode)
            {
                EmissionsReadinessStatusList = new ObservableCollection<EmissionsReadinessStatusItem>();

                // Each demo item sets exactly one of IsReady, IsNotReady and IsNotSupported, as
                // MaskIMData does.
                EmissionsReadinessStatusList.Add(new EmissionsReadinessStatusItem { Name = "Misfire", IsReady = true, IsNotReady = false, IsNotSupported = false });
                EmissionsReadinessStatusList.Add(new EmissionsReadinessStatusItem { Name = "Fuel System", IsReady = false, IsNotReady = true, IsNotSupported = false });
                EmissionsReadinessStatusList.Add(new EmissionsReadinessStatusItem { Name = "Comprehensive Component", IsReady = true, IsNotReady = false, IsNotSupported = false });
                EmissionsReadinessStatusList.Add(new EmissionsReadinessStatusItem { Name = "NMHC Catalyst", IsReady = true, IsNotReady = false, IsNotSupported = false });
                EmissionsReadinessStatusList.Add(new EmissionsReadinessStatusItem { Name = "Boost Pressure", IsReady = false, IsNotReady = false, IsNotSupported = true });
                EmissionsReadinessStatusList.Add(new EmissionsReadinessStatusItem { Name = "Exhaust Gas Sensor", IsReady = true, IsNotReady = false, IsNotSupported = false });
                EmissionsReadinessStatusList.Add(new EmissionsReadinessStatusItem { Name = "PM Filter", IsReady = true, IsNotReady = false, IsNotSupported = false });
                EmissionsReadinessStatusList.Add(new EmissionsReadinessStatusItem { Name = "EGR and/or VVT System", IsReady = false, IsNotReady = false, IsNotSupported = true });

                MainPageViewModel.Instance.BusyIndicator = false;
            }
            else
            {
                if (Feature.FeatureList.ContainsKey("IMReady"))
                {
                    ObservableCollection<EmissionsReadinessStatusItem> emissionsReadinessStatusList = new ObservableCollection<EmissionsReadinessStatusItem>();
                    // The readiness word is read once, and every item below is decoded from this
                    // same value.
                    int status = await Feature.FeatureList["IMReady"].ReadInt(true, 0);

                    // Only the supported test of this call matters. A clear bit 11 (IgnitionType)
                    // reports IsNotSupported and selects the spark list; a set bit selects the
                    // compression list. The ready index and the empty name do not affect the
                    // choice.
                    EmissionsReadinessStatusItem ignition = MaskIMData((int)CompressionMonitors.IgnitionType, (int)CompressionMonitors.reserved2, "", status);
                    if (ignition.IsNotSupported)       // 0  - Spark  1 - Compression
                    {
                        emissionsReadinessStatusList.Add(MaskIMData((int)SparkMonitors.MisfireSupported, (int)SparkMonitors.MisfireReady, "Misfire", status));
                        emissionsReadinessStatusList.Add(MaskIMData((int)SparkMonitors.FuelSupported, (int)SparkMonitors.FuelReady, "Fuel System", status));
                        emissionsReadinessStatusList.Add(MaskIMData((int)SparkMonitors.CCMSupported, (int)SparkMonitors.CCMReady, "Comprehensive Component", status));
                        emissionsReadinessStatusList.Add(MaskIMData((int)SparkMonitors.CatalystSupported, (int)SparkMonitors.CatalystReady, "Catalyst", status));
                        emissionsReadinessStatusList.Add(MaskIMData((int)SparkMonitors.HeatedCatalystSupported, (int)SparkMonitors.HeatedCatalystReady, "Heated Catalyst", status));
                        emissionsReadinessStatusList.Add(MaskIMData((int)SparkMonitors.EvapSupported, (int)SparkMonitors.EvapReady, "Evaporative System", status));
                        emissionsReadinessStatusList.Add(MaskIMData((int)SparkMonitors.SAIRSupported, (int)SparkMonitors.SAIRReady, "Secondary Air System", status));
                        emissionsReadinessStatusList.Add(MaskIMData((int)SparkMonitors.O2SensorSupported, (int)SparkMonitors.O2SensorReady, "Oxygen Sensor", status));
                        emissionsReadinessStatusList.Add(MaskIMData((int)SparkMonitors.O2SensorHeaterSupported, (int)SparkMonitors.O2SensorHeaterReady, "Oxygen Sensor Heater", status));
                        emissionsReadinessStatusList.Add(MaskIMData((int)SparkMonitors.EGRVVTSupported, (int)SparkMonitors.EGRVVTReady, "EGR and/or VVT System", status));
                    }
                    else if (!ignition.IsNotSupported) // This is compression - and spec says that if not Spark then it MUST be Compression
                    {
                        emissionsReadinessStatusList.Add(MaskIMData((int)CompressionMonitors.MisfireSupported, (int)CompressionMonitors.MisfireReady, "Misfire", status));
                        emissionsReadinessStatusList.Add(MaskIMData((int)CompressionMonitors.FuelSupported, (int)CompressionMonitors.FuelReady, "Fuel System", status));
                        emissionsReadinessStatusList.Add(MaskIMData((int)CompressionMonitors.CCMSupported, (int)CompressionMonitors.CCMReady, "Comprehensive Component", status));
                        emissionsReadinessStatusList.Add(MaskIMData((int)CompressionMonitors.NMHCCatalystSupported, (int)CompressionMonitors.NMHCCatalystReady, "NMHC Catalyst", status));
                        emissionsReadinessStatusList.Add(MaskIMData((int)CompressionMonitors.NOXSupported, (int)CompressionMonitors.NOXReady, "NOX Aftertreatment", status));
                        emissionsReadinessStatusList.Add(MaskIMData((int)CompressionMonitors.BoostSupported, (int)CompressionMonitors.BoostReady, "Boost Pressure System", status));
                        emissionsReadinessStatusList.Add(MaskIMData((int)CompressionMonitors.ExhaustGasSensorSupported, (int)CompressionMonitors.ExhaustGasSensorReady, "Exhaust Gas Sensor", status));
                        emissionsReadinessStatusList.Add(MaskIMData((int)CompressionMonitors.PMFilterSupported, (int)CompressionMonitors.PMFilterReady, "PM Filter", status));
                        emissionsReadinessStatusList.Add(MaskIMData((int)CompressionMonitors.EGRVVTSupported, (int)CompressionMonitors.EGRVVTReady, "EGR and/or VVT System", status));
                    }
                    // Assigned only after all items are added, so bound views get one collection
                    // change.
                    EmissionsReadinessStatusList = emissionsReadinessStatusList;
                    MainPageViewModel.Instance.BusyIndicator = false;
                }
            }
        }

        /// <summary>
        /// Tests one supported bit and one ready bit of status and returns an item with exactly one
        /// of the three flags set. When the monitor is supported, a clear ready bit gives IsReady
        /// and a set ready bit gives IsNotReady; when it is not supported, the ready bit is
        /// ignored. Example: indexes 8 and 12 give masks 256 and 4096. Status 0x0100 yields
        /// IsReady, 0x1100 yields IsNotReady, and 0 yields IsNotSupported.
        /// </summary>
        protected EmissionsReadinessStatusItem MaskIMData(int supportedIdx, int readyIdx, string name, int status)
        {
            // For index 31 the shift gives int.MinValue. The mask tests still hold because both
            // sides of each comparison use the same bit pattern.
            int supportedMask = (int)Math.Pow(2, supportedIdx);
            int readyMask = 1 << readyIdx;
            bool isNotReady = (status & readyMask) != readyMask;
            bool isSupported = (status & supportedMask) == supportedMask;

            EmissionsReadinessStatusItem item = new EmissionsReadinessStatusItem();

            item.Name = name;
            if (isSupported)
            {
                item.IsReady = isNotReady;
                item.IsNotReady = isSupported && !isNotReady;
                item.IsNotSupported = false;
            }
            else
            {
                item.IsReady = false;
                item.IsNotReady = false;
                item.IsNotSupported = true;
            }
            return item;
        }

        /// <summary>
        /// Row model for the readiness list. The three flags come from MaskIMData or the demo data,
        /// and TextColor greys out monitors the vehicle does not support.
        /// </summary>
        public class EmissionsReadinessStatusItem
        {
            public string Name { get; set; }
            public bool IsNotSupported { get; set; }
            public bool IsReady { get; set; }
            public bool IsNotReady { get; set; }

            /// <summary>
            /// Computed from IsNotSupported on each read. The class raises no change notifications,
            /// and items are built complete before they are added.
            /// </summary>
            public Color TextColor
            {
                get
                {
                    if (this.IsNotSupported)
                    {
                        return Colors.Gray;
                    }
                    else
                    {
                        return Colors.White;
                    }
                }
            }
        }
    }
}
