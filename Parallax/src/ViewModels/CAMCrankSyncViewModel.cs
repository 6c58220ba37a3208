namespace Parallax.ViewModels
{
    /// <summary>
    /// The CAM/crank sync screen: the same confirm, in-progress and done steps as the ABS
    /// initialization screen, shown as "CAMCrankSync" with its own help topic.
    /// </summary>
    public class CAMCrankSyncViewModel : ABSInitializationViewModel
    {
        public CAMCrankSyncViewModel()
        {
            OnShowEvent += new EventHandler<ShowEventArgs>(CAMCrankSyncViewModel_OnShowEvent);
        }

        protected void CAMCrankSyncViewModel_OnShowEvent(object sender, ShowEventArgs showEventArgs)
        {
            if (showEventArgs.ContentViewName.Equals("CAMCrankSync") && showEventArgs.Showing == true)
            {
                InitializingIsVisible = false;
                if (MainPageViewModel.Instance != null)
                {
                    MainPageViewModel.Instance.InfoCommand = new Command(delegate () { MainPageViewModel.Instance.ShowInformation(InfoHelpViewModel.Views.CAMCrankSync); });
                }
            }
        }
    }
}
