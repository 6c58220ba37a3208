/*
 * Drives a two-step initialization screen. Cancel goes back through the main page's back command.
 * OK shows the shared busy indicator for about two seconds and then switches the view to its
 * initializing state. Done clears that state and goes back. Visibility lives in one flag with a
 * read-only inverse, and both are announced together. Showing the "ABSInit" content view resets
 * the flag and points the main page's info command at this screen's help.
 */
using System.Windows.Input;

namespace Parallax.ViewModels
{
    public class ABSInitializationViewModel : BaseViewModel
    {
        bool _initializingIsVisible = false;
        public bool InitializingIsVisible
        {
            get
            {
                return _initializingIsVisible;
            }
            set
            {
                if (_initializingIsVisible != value)
                {
                    _initializingIsVisible = value;
                    // NotInitializingIsVisible has no setter or field of its own, so its bindings
                    // only refresh through this second notification.
                    SafePropertyChanged("InitializingIsVisible");
                    SafePropertyChanged("NotInitializingIsVisible");
                }
            }
        }

        public bool NotInitializingIsVisible
        {
            get
            {
                return !InitializingIsVisible;
            }
        }


        /// <summary>
        /// Commands
        /// </summary>

        public ICommand InitCancel
        {
            get
            {
                return new Command(delegate ()
                {
                    MainPageViewModel.Instance.ExecuteBackCommand(null);
                });
            }
        }

        public ICommand InitOK
        {
            get
            {
                return new Command(delegate ()
                {
                    MainPageViewModel.Instance.BusyIndicator = true;
                    // Nothing awaits this task, so the command returns at once and the flag flips
                    // about 2000 ms later, after the indicator is cleared.
                    Task.Delay(2000).ContinueWith(t =>
                    {
                        MainPageViewModel.Instance.BusyIndicator = false;
                        InitializingIsVisible = true;
                    });
                });
            }
        }

        public ICommand InitDoneOK
        {
            get
            {
                return new Command(delegate ()
                {
                    // Cleared before navigating so the screen starts in the non-initializing state
                    // if it is shown again.
                    InitializingIsVisible = false;
                    MainPageViewModel.Instance.ExecuteBackCommand(null);
                });
            }
        }

        public ABSInitializationViewModel()
        {
            OnShowEvent += new EventHandler<ShowEventArgs>(ABSInitializationViewModel_OnShowEvent);
        }

        protected void ABSInitializationViewModel_OnShowEvent(object sender, ShowEventArgs showEventArgs)
        {
            // The show event fires for other content views and for hiding too, so only a show of
            // "ABSInit" is handled.
            if (showEventArgs.ContentViewName.Equals("ABSInit") && showEventArgs.Showing == true)
            {
                InitializingIsVisible = false;
                if (MainPageViewModel.Instance != null)
                {
                    MainPageViewModel.Instance.InfoCommand = new Command(delegate () { MainPageViewModel.Instance.ShowInformation(InfoHelpViewModel.Views.ABSInitialization); });
                }
            }
        }
    }
}
