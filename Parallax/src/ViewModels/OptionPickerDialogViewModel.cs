/*
 * Backs a reusable option-picker dialog whose description, height, option list, button text and
 * button command are all set by callers through the static Instance. SelectedOptionIndex keeps the
 * IsSelected flag of each OptionItem in step with the chosen index. OnHiding resets the index to
 * -1.
 */
using Microsoft.Maui.ApplicationModel;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;

namespace Parallax.ViewModels
{
    public class OptionPickerDialogViewModel : BaseViewModel
    {
        private static OptionPickerDialogViewModel _instance;
        /// <summary>
        /// Holds the most recently constructed instance.
        /// </summary>
        public static OptionPickerDialogViewModel Instance
        {
            get => _instance;
        }

        private string _description;
        public string Description
        {
            get => _description;
            set
            {

                if (_description != value)
                {
                    _description = value;
                    SafePropertyChanged(nameof(Description));
                }
            }
        }

        private int _contentHeight;
        public int ContentHeight
        {
            get => _contentHeight;
            set
            {
                if (_contentHeight != value)
                {
                    _contentHeight = value;
                    SafePropertyChanged(nameof(ContentHeight));
                }
            }
        }

        private ObservableCollection<OptionItem> _options;
        public ObservableCollection<OptionItem> Options
        {
            get => _options;
            set
            {
                if (_options != value)
                {
                    _options = value;
                    SafePropertyChanged(nameof(Options));
                }
            }
        }

        private string _buttonText;
        public string ButtonText
        {
            get => _buttonText;
            set
            {
                if (_buttonText != value)
                {
                    _buttonText = value;
                    SafePropertyChanged(nameof(ButtonText));
                }
            }
        }

        private int _selectedOptionIndex = -1;
        /// <summary>
        /// Starts at -1, meaning no selection. An index inside the list marks that item selected
        /// and clears every other item. An index of -1, or one past the end, is stored and notified
        /// but leaves the items' flags unchanged. Options must be assigned before an index of 0 or
        /// more is set.
        /// </summary>
        public int SelectedOptionIndex
        {
            get => _selectedOptionIndex;
            set
            {
                if (_selectedOptionIndex != value)
                {
                    _selectedOptionIndex = value;
                    if (_selectedOptionIndex >= 0 && _selectedOptionIndex < Options.Count)
                    {
                        for (int i = 0; i < Options.Count; i++)
                        {
                            Options[i].IsSelected = (i == _selectedOptionIndex);
                        }
                    }
                    SafePropertyChanged(nameof(SelectedOptionIndex));
                }
            }
        }

        public OptionPickerDialogViewModel() : base()
        {
            _instance = this;
        }

        /// <summary>
        /// Writes the backing field directly, so no notification is raised and items keep their
        /// IsSelected flags. The next assignment of any index of 0 or more then differs from -1 and
        /// re-runs the selection loop.
        /// </summary>
        public void OnHiding()
        {
            // Clear selection
            _selectedOptionIndex = -1;
        }

        private ICommand _buttonCommand;
        /// <summary>
        /// Set by callers along with ButtonText; this view model defines no action of its own.
        /// </summary>
        public ICommand ButtonCommand
        {
            get => _buttonCommand;
            set
            {
                if (_buttonCommand != value)
                {
                    _buttonCommand = value;
                    SafePropertyChanged(nameof(ButtonCommand));
                }
            }
        }
    }
}
