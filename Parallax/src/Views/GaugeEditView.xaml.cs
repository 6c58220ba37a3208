using Parallax.ViewModels;
using Parallax.Models;

namespace Parallax.Views;

public partial class GaugeEditView : ContentView
{
    #region Public -Constructors

    /// <summary>
    /// Initializes a new instance of the <see cref="GaugeEditView"/> class.
    /// </summary>
	public GaugeEditView()
	{
		// Loads the XAML tree; its bindings resolve against the GaugeViewModel and Gauge
		// ancestors.
		InitializeComponent();
    }

    #endregion Public -Constructors
}
