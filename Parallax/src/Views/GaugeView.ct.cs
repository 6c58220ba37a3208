/*
 * Declares a private nested partial class inside GaugeView.
 */
using Parallax.Views;
using System.Timers;
using Microsoft.Maui.Controls;

namespace Parallax.Views;

public partial class GaugeView : ContentView
{
	private sealed partial class ct
	{
		/// <summary>
		/// Parameterless constructor with an empty body.
		/// </summary>
		public ct()
		{
		}
	}
}
