/*
 * Backs a two-state enable/disable screen: when the view named after this class is shown, a
 * background task fetches the feature state through ReadFeatureEnabledDisabledStatus (or forces
 * "ENABLED" in demo mode) and snapshots it as _originalValue. EnabledDisabledCommand flips the
 * state locally, and UpdateButtonText reads "Update" only while the state differs from that
 * snapshot. UpdateCommand writes the new state through WriteFeatureEnabledDisabledStatus when
 * there is a change, then hides the view via MainViewViewModel. MainPageViewModel's busy indicator
 * wraps both the read and the write.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls;

namespace Parallax.ViewModels
{
	public class EnableDisableViewModel : BaseViewModel
	{
		private string _message;
		private string _enabledDisabled = string.Empty;
		/// <summary>
		/// Snapshot taken after each show-time read; comparing it with EnabledDisabled decides
		/// whether Update has anything to write.
		/// </summary>
		private string _originalValue;

		/// <summary>
		/// Set by the constructor, so it refers to the most recently constructed instance.
		/// </summary>
		public static EnableDisableViewModel Instance { get; private set; }

		public string Message
		{
			get
			{
				return _message;
			}

			set
			{
				if (_message != value)
				{
					_message = value;
					SafePropertyChanged();
				}
			}
		}

		public string UpdateButtonText
		{
			get
			{
				// Example: the read yields "DISABLED" and the user toggles to "ENABLED", so this
				// returns "Update"; toggling again restores "Back".
				if (_originalValue == EnabledDisabled)
					return "Back";
				else
					return "Update";
			}
		}

		public string EnabledDisabled
		{
			get
			{
				return _enabledDisabled;
			}

			set
			{
				if (_enabledDisabled != value)
				{
					_enabledDisabled = value;
					SafePropertyChanged();
					// The colors and button text are computed from EnabledDisabled, so each of
					// them must be re-raised here or the bound controls keep stale values.
					SafePropertyChanged("EnabledColor");
					SafePropertyChanged("DisabledColor");
					SafePropertyChanged("EnabledTextColor");
					SafePropertyChanged("DisabledTextColor");
					SafePropertyChanged("UpdateButtonText");
				}
			}
		}

		public Color EnabledColor
		{
			// The selected segment gets a white background with brand-colored text and the other
			// gets the reverse; an empty state selects neither segment.
			get => EnabledDisabled.Equals("ENABLED") ? Colors.White : (Color)ResourceHelper.GetResource("BrandButtonBackgroundSolidColor");
		}
		public Color DisabledColor
		{
			get => EnabledDisabled.Equals("DISABLED") ? Colors.White : (Color)ResourceHelper.GetResource("BrandButtonBackgroundSolidColor");
		}
		public Color EnabledTextColor
		{
			get => EnabledDisabled.Equals("ENABLED") ? (Color)ResourceHelper.GetResource("BrandButtonBackgroundSolidColor") : Colors.White;
		}
		public Color DisabledTextColor
		{
			get => EnabledDisabled.Equals("DISABLED") ? (Color)ResourceHelper.GetResource("BrandButtonBackgroundSolidColor") : Colors.White;
		}

		/// <summary>
		/// Supplied by the owner of this view model; when either is null, the corresponding read or
		/// write is skipped.
		/// </summary>
		public Func<Task<bool>> ReadFeatureEnabledDisabledStatus { get; set; }
		public Func<bool, Task> WriteFeatureEnabledDisabledStatus { get; set; }

		public EnableDisableViewModel()
		{
			Instance = this;
			BaseViewModel.OnShowEvent += InternalOnShowEvent;
		}

		protected void InternalOnShowEvent(object sender, ShowEventArgs showEventArgs)
		{
			if (showEventArgs.ContentViewName.Equals(nameof(EnableDisableViewModel)))
			{
				if (showEventArgs.Showing)
				{
					// Runs off the calling thread, so the show handler returns before the read
					// finishes.
					_ = Task.Run(async () =>
					{
						if (MainPageViewModel.Instance.IsDemoMode)
						{
							EnabledDisabled = "ENABLED";
						}
						else
						{
							if ((ReadFeatureEnabledDisabledStatus != null) && (MainPageViewModel.Instance != null))
							{
								await MainPageViewModel.Instance.SetBusyWithWait(true);

								try
								{
									bool enabledDisableStatus = await ReadFeatureEnabledDisabledStatus();

									EnabledDisabled = enabledDisableStatus ? "ENABLED" : "DISABLED";
								}
								catch (Exception)
								{
								}
							}
						}

						// Taken after the read so the button shows "Back" until the user toggles.
						_originalValue = EnabledDisabled;

						SafePropertyChanged("UpdateButtonText");

						// Clears busy on every path, including demo mode and skipped reads, where
						// it was never set.
						await MainPageViewModel.Instance.SetBusyWithWait(false);
					});
				}
			}
		}

		public ICommand EnabledDisabledCommand
		{
			get
			{
				// A new Command is built on every property access.
				return new Command(() =>
				{
					if (EnabledDisabled == "ENABLED")
					{
						EnabledDisabled = "DISABLED";
					}
					else
					{
						EnabledDisabled = "ENABLED";
					}
				});
			}
		}

		public ICommand UpdateCommand
		{
			get
			{
				return new Command(async () =>
				{
					if (UpdateButtonText == "Update")
					{
						await MainPageViewModel.Instance.SetBusyWithWait(true);

						if (MainPageViewModel.Instance.IsDemoMode)
						{
							// Demo mode stands in for the write with a one-second pause.
							await Task.Delay(1000);
						}
						else
						{
							if ((WriteFeatureEnabledDisabledStatus != null) && (MainPageViewModel.Instance != null))
							{
								try
								{
									await WriteFeatureEnabledDisabledStatus(EnabledDisabled.Equals("ENABLED"));
								}
								catch (Exception)
								{
								}
							}
						}

						await MainPageViewModel.Instance.SetBusyWithWait(false);
					}

					// Hides the view on both "Back" and "Update", whether or not the write threw.
					MainViewViewModel.Instance.EnableDisableIsVisible = false;
				});
			}
		}
	}
}
