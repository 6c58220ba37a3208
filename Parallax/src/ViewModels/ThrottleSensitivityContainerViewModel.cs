/*
 * Runs the throttle sensitivity screen's choice among five named curve levels and keeps one
 * editable list of chart entries per level in memory. The first showing with a
 * ThrottleSensitivityView attached seeds each level from the view's GetEntries. Selecting a level
 * hands its list to the view, and UpdateCommand stores the view's edited entries back under the
 * current level name. The _isInitialMenu flag is set on showing and cleared by any selection; it
 * decides whether cancelling the selector also navigates back.
 */
using Microcharts;
using Microsoft.Maui.Controls;
using Parallax.Views;
using DrasaRio.Models;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

namespace Parallax.ViewModels
{
    public class ThrottleSensitivityContainerViewModel : BaseViewModel
    {
        private static ThrottleSensitivityContainerViewModel _instance;
        /// <summary>
        /// The constructor sets it to the most recently created instance.
        /// </summary>
        public static ThrottleSensitivityContainerViewModel Instance
        {
            get
            {
                return _instance;
            }
        }

        /// <summary>
        /// Assigned from outside. While it is null, showing seeds nothing and the commands leave
        /// the entries untouched.
        /// </summary>
        public ThrottleSensitivityView ThrottleSensitivityView { get; set; }

        private bool _isLevelSelectorVisible;
        public bool IsLevelSelectorVisible
        {
            get
            {
                return _isLevelSelectorVisible;
            }
            set
            {
                if (_isLevelSelectorVisible != value)
                {
                    _isLevelSelectorVisible = value;
                    SafePropertyChanged("IsLevelSelectorVisible");
                }
            }
        }

        private string _throttleCurveName;
        public string ThrottleCurveName
        {
            get
            {
                return _throttleCurveName;
            }
            set
            {
                if (_throttleCurveName != value)
                {
                    _throttleCurveName = value;
                    SafePropertyChanged("ThrottleCurveName");
                }
            }
        }

        private Dictionary<string, List<ChartEntry>> _levelEntries;
        private bool _isInitialMenu;

        public ThrottleSensitivityContainerViewModel()
        
        {
            _instance = this;
            _levelEntries = new Dictionary<string, List<ChartEntry>>();
            OnShowEvent += VM_OnShowEvent;
        }

        protected void VM_OnShowEvent(object sender, ShowEventArgs showEventArgs)
        {
            if (showEventArgs.Showing && showEventArgs.ContentViewName == "ThrottleSensitivity")
            {
                _isInitialMenu = true;
                IsLevelSelectorVisible = true;
                if (this.ThrottleSensitivityView != null)
                {
                    // Seeding happens only while the dictionary is empty, so later showings keep
                    // edited lists. Each ToList call makes a separate list, so the levels do not
                    // share one list object.
                    if (_levelEntries == null || _levelEntries.Count == 0)
                    {
                        _levelEntries.Add("ECONOMY", this.ThrottleSensitivityView.GetEntries().ToList());
                        _levelEntries.Add("STOCK", this.ThrottleSensitivityView.GetEntries().ToList());
                        _levelEntries.Add("DRIVE", this.ThrottleSensitivityView.GetEntries().ToList());
                        _levelEntries.Add("SPORT", this.ThrottleSensitivityView.GetEntries().ToList());
                        _levelEntries.Add("EXTREME", this.ThrottleSensitivityView.GetEntries().ToList());
                    }
                }
            }

            
        }

        public  ICommand SelectLevelCommand
        {
            get
            {
                // "CHOOSE" reopens the selector. Any other name becomes the current curve name and
                // hides the selector, even when no entries are stored under that name.
                return new Command<string>((levelName) =>
                {
                    _isInitialMenu = false;
                    if (levelName == "CHOOSE")
                    {
                        IsLevelSelectorVisible = true;
                    }
                    else
                    {
                        this.ThrottleCurveName = levelName;
                        IsLevelSelectorVisible = false;
                        if (this.ThrottleSensitivityView != null && 
                            _levelEntries != null && _levelEntries.ContainsKey(levelName))
                        {
                            // The view's Entries and OriginalEntries receive the same stored list
                            // instance.
                            this.ThrottleSensitivityView.Entries = _levelEntries[levelName];
                            this.ThrottleSensitivityView.OriginalEntries = _levelEntries[levelName];
                        }
                    }
                });
            }
        }

        public ICommand CancelCommand
        {
            get
            {
                return new Command(() => {
                    IsLevelSelectorVisible = false;

                    // Only a cancel from the selector opened on showing, before any choice, leaves
                    // the screen; after a selection, cancel just hides the selector.
                    if (_isInitialMenu)
                    {
                        MainPageViewModel.Instance.ExecuteBackCommand(null);
                    }
                    _isInitialMenu = false;

                });
            }
        }

        public ICommand UpdateCommand
        {
            get
            {
                return new Command(() => {
                    // Needs a view, a current curve name and a known level; otherwise the command
                    // does nothing and shows no message.
                    if (this.ThrottleSensitivityView != null && _levelEntries != null 
                        && this.ThrottleCurveName != null && _levelEntries.ContainsKey(this.ThrottleCurveName))
                    {
                        // Replaces the stored list with the view's current Entries, so reselecting
                        // this level later hands that list back. Nothing here sends it to the
                        // vehicle.
                        _levelEntries[this.ThrottleCurveName] = ThrottleSensitivityView.Entries;
                        MainPageViewModel.Instance.MessageBox("INFORMATION", $"{this.ThrottleCurveName} throttle curve has been updated.");
                    }
                    
                });
            }
        }
    }
}
