/*
 * Drives the manual regeneration screen: one command starts regeneration, and a boolean flag
 * switches the button caption between a start prompt and a cancel instruction. Each time the
 * screen named "ManualRegen" is shown, the flag is refreshed from the feature status on a
 * background task. In demo mode no write is sent, and the active state is simulated for two
 * seconds.
 */
using CANDeviceLibrary;
using Microsoft.Maui.ApplicationModel;
using Parallax.Models;
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Parallax.ViewModels
{
    public class ManualRegenViewModel : BaseViewModel
    {
        private bool _regenActive;
        /// <summary>
        /// Changing this also raises RegenButtonText, because the caption is derived from it; equal
        /// assignments raise nothing.
        /// </summary>
        public bool RegenActive
        {
            get => _regenActive;
            set
            {
                if (_regenActive != value)
                {
                    _regenActive = value;
                    SafePropertyChanged(nameof(RegenActive));
                    SafePropertyChanged(nameof(RegenButtonText));
                }
            }
        }

        public string RegenButtonText
        {
            get => RegenActive ? "PRESS BRAKE PEDAL TO CANCEL" : "START MANUAL REGEN";
        }

        public ManualRegenViewModel() : base()
        {
            // Subscribes to a static event shared by all view models, so the handler runs for
            // every view shown and must filter by name.
            BaseViewModel.OnShowEvent += ViewModel_OnShowEvent;
        }

        protected void ViewModel_OnShowEvent(object sender, ShowEventArgs showEventArgs)
        {
            if (showEventArgs.ContentViewName.Equals("ManualRegen") && showEventArgs.Showing)
            {
                if (MainPageViewModel.Instance != null)
                {
                    MainPageViewModel.Instance.InfoCommand = new Microsoft.Maui.Controls.Command(() =>
                    {
                        MainPageViewModel.Instance.ShowInformation(InfoHelpViewModel.Views.ManualRegen);
                    });
                    // The status read runs off the calling thread. RegenActive becomes true only
                    // when the status is VEHICLE_CTRL, and any other status clears it.
                    _ = Task.Run(async () =>
                    {
                        Phaser_Types.interface_status status = await Feature.GetStatus();
                        RegenActive = status == Phaser_Types.interface_status.VEHICLE_CTRL;
                    });
                }
            }
        }

        public ICommand RegenCommand => new Microsoft.Maui.Controls.Command(() =>
        {
            // Pressing while active does nothing here; the caption tells the user to cancel with
            // the brake pedal instead.
            if (!RegenActive)
            {
                if (MainPageViewModel.Instance.IsDemoMode)
                {
                    RegenActive = true;
                    // The continuation clears the flag after 2000 ms without checking any device
                    // state.
                    _ = Task.Delay(2000).ContinueWith(task => RegenActive = false);
                }
                else
                {
                    if (Feature.FeatureList.ContainsKey("ManualRegen"))
                    {
                        Feature regen = Feature.FeatureList["ManualRegen"];
                        _ = Task.Run(async () =>
                        {
                            // RegenActive is set only when the write reports success; a failed
                            // write leaves the button unchanged and shows no message.
                            if (await regen.WriteInt(1, true, 0))
                            {
                                RegenActive = true;
                            }
                        });
                    }
                }
            }
        });
    }
}
