using System.ComponentModel;

namespace Parallax.ViewModels
{
    /// <summary>
    /// One choice in the option picker dialog: the button text, the value handed to the picker's
    /// command, and whether it is the highlighted choice.
    /// </summary>
    public class OptionItem : INotifyPropertyChanged
    {
        public string Text { get; set; }
        public string Value { get; set; }
        public Color BackgroundColor { get; set; }

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected != value)
                {
                    _isSelected = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsNotSelected)));
                }
            }
        }

        public bool IsNotSelected => !IsSelected;

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
