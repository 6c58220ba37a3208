/*
 * Models one tappable feature tile whose image, caption and colour follow an optional on/off
 * toggle, and raises change notifications for the values views bind to. Derived properties
 * (ImageSource, ToggleText, ToggleColor) are computed on read from the toggle state and the lists
 * assigned to this item, so each setter that changes an input also announces the derived names
 * that depend on it. Changing IsToggleOn either applies at once or first awaits ToggleAction on a
 * background task, depending on Value and on whether an action is set. Every notification is
 * posted to the main thread rather than raised inline.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Xml.Serialization;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls;

using Parallax;
using Parallax.ViewModels;

namespace Parallax.Models
{
    public class FeatureItem : INotifyPropertyChanged
    {
        private string _id;
        private string _name;
        private string _imageSourceString;
        private Color _overlayColor;
        private string _overlayText;
        private bool _hasOverlay = false;

		bool _isToggle = false;
		bool _isToggleOn = false;
		/// <summary>
		/// The text and colour lists are read with entry 0 for the on state and entry 1 for the off
		/// state, so once assigned each needs at least two entries.
		/// </summary>
		List<string> _toggleTextList;
		List<Color> _toggleColorList;
        List<string> _toggleImageSourceList;

        public string ID
        {
            get => _id;
            set
            {
                if (_id != value)
                {
                    _id = value;
                    SafePropertyChanged(nameof(ID));
                }
            }
        }

        public string Name
        {
            get => _name;
            set
            {
                if (_name != value)
                {
                    _name = value;
                    SafePropertyChanged(nameof(Name));
                }
            }
        }

		public string ImageSourceString
		{
			get => _imageSourceString;
			set
			{
				if (_imageSourceString != value)
				{
					_imageSourceString = value;
					// Raises ImageSource rather than this property's own name, because ImageSource
					// is what the getter below computes from this string and the toggle image
					// list.
					SafePropertyChanged(nameof(ImageSource));
				}
			}
		}

        public string? ImageSource
        {
            get
            {
                // An untoggled toggle shows the first alternate image; a toggle that is on, a
                // non-toggle item, or a null or empty list falls back to the plain image string.
                if ((IsToggle && !IsToggleOn) && (ToggleImageSourceList != null) && (ToggleImageSourceList.Count > 0))
                {
                    return ToggleImageSourceList[0];
                }
                return _imageSourceString;
            }
        }


        public Color OverlayColor
        {
            get => _overlayColor;
            set
            {
                if (_overlayColor != value)
                {
                    _overlayColor = value;
                    SafePropertyChanged(nameof(OverlayColor));
                }
            }
        }

        public string OverlayText
        {
            get => _overlayText;
            set
            {
                if (_overlayText != value)
                {
                    _overlayText = value;
                    SafePropertyChanged(nameof(OverlayText));
                }
            }
        }

        public bool HasOverlay
        {
            get => _hasOverlay;
            set
            {
                if (_hasOverlay != value)
                {
                    _hasOverlay = value;
                    SafePropertyChanged(nameof(HasOverlay));
                    SafePropertyChanged(nameof(OverlayColor));
                    SafePropertyChanged(nameof(OverlayText));
                }
            }
        }

		public bool IsToggle
		{
			get => _isToggle;
			set
			{
				if (_isToggle != value)
				{
					_isToggle = value;
					SafePropertyChanged(nameof(IsToggle));
					SafePropertyChanged(nameof(ToggleText));
					SafePropertyChanged(nameof(ToggleColor));
				}
			}
		}
		public bool IsToggleOn
		{
			get => _isToggleOn;
			set
            {
                // With Value left at its default of -1, the new state is stored and announced
                // directly, even when it equals the current one and without consulting
                // ToggleAction.
                if (Value == -1)
                {
                    _isToggleOn = value;
                    SafePropertyChanged(nameof(IsToggleOn));
                    SafePropertyChanged(nameof(ToggleText));
                    SafePropertyChanged(nameof(ToggleColor));
                    SafePropertyChanged(nameof(ImageSource));

                    return;
                }

                if (_isToggleOn != value)
                {
                    // Stores the state and announces every property whose value depends on it, so
                    // text, colour and image refresh together.
                    Action doToggle = () =>
                    {
                        _isToggleOn = value;
                        SafePropertyChanged(nameof(IsToggleOn));
                        SafePropertyChanged(nameof(ToggleText));
                        SafePropertyChanged(nameof(ToggleColor));
                        SafePropertyChanged(nameof(ImageSource));
                    };

                    if (ToggleAction != null)
                    {
                        // The setter returns before the action completes, so until the action
                        // finishes IsToggleOn still reports the old state, and it stays unchanged
                        // if the action returns false.
                        Task.Run(async () =>
                        {
                            // The action receives _isToggleOn as it stands before the change, that
                            // is, the current state and not the requested one.
                            if (await ToggleAction.Invoke(_isToggleOn))
                            {
                                // The global busy flag is saved, forced on while the state is
                                // applied, and then restored to its earlier value rather than
                                // simply cleared.
                                bool busyIndicator = MainPageViewModel.Instance.BusyIndicator;
                                MainPageViewModel.Instance.BusyIndicator = true;
                                doToggle();
                                MainPageViewModel.Instance.BusyIndicator = busyIndicator;
                            };
                        });
                    }
                    else
                    {
                        doToggle();
                    }
                }
            }
		}
		public List<string> ToggleTextList
		{

			get => _toggleTextList;
			set
			{
				if (_toggleTextList != value)
				{
					_toggleTextList = value;
					SafePropertyChanged(nameof(ToggleText));
				}
			}
		}
        public string? ToggleText
        {
            get
            {
                if (ToggleTextList != null)
                {
                    // Off maps to entry 1 and on to entry 0; for example, with the list ["Stop",
                    // "Start"] an item that is off shows "Start".
                    if (IsToggleOn == false)
                    {
                        return ToggleTextList[1];
                    }
                    else
                    {
                        return ToggleTextList[0];
                    }
                }
                else
                {
                    return "";
                }
            }

        }
		public List<Color>? ToggleColorList
		{

			get => _toggleColorList;
			set
			{
				if (_toggleColorList != value)
				{
					_toggleColorList = value;
					SafePropertyChanged(nameof(ToggleColor));
				}
			}
		}

		public Color ToggleColor
		{
			get
			{
                if (ToggleColorList != null)
                {
					if (IsToggleOn == false)
					{
						return ToggleColorList[1];
					}
					else
					{
						return ToggleColorList[0];
					}
				}
                else
                {
                    // Without a colour list the toggle colour is transparent, so nothing is
                    // tinted.
                    return Colors.Transparent;
                }
			}

		}

        public List<string>? ToggleImageSourceList
        {
            get => _toggleImageSourceList;
            set
            {
                if (_toggleImageSourceList != value)
                {
                    _toggleImageSourceList = value;
                    SafePropertyChanged(nameof(ImageSource));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        protected void SafePropertyChanged(string name)
        {
            // Posts the event to the main thread without awaiting it, so handlers may run after
            // the setter has returned, and a notification raised from a background task still
            // reaches UI bindings on the UI thread.
            MainThread.InvokeOnMainThreadAsync(() => { OnPropertyChanged(name); });
        }

        public Func<bool, Task<bool>>? ToggleAction { get; set; }
        
		/// <summary>
		/// -1 selects the direct path in IsToggleOn; any other value routes state changes through
		/// ToggleAction when one is set.
		/// </summary>
		public int Value { get; set; } = -1;

	}
}
