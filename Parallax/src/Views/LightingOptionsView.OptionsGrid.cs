/*
 * Builds the lighting options grid in code: a DRL location caption and picker, enable/disable
 * button pairs for turn signal, license plate and fog/high-beam dropout, and a dark mode caption.
 * Each row height, row visibility, button color and command is bound by property-name path, so the
 * view model decides what shows, how tall each row is and what a tap does. The two static helpers
 * build the info button and the enable/disable buttons that the rows repeat.
 */
namespace Parallax.Views
{
    using CANDeviceLibrary;
    using Microsoft.Maui.Handlers;
    using Parallax.ViewModels;

    public partial class LightingOptionsView : ContentView
    {
        private Grid BuildOptionsGrid()
        {
            // No source or BindingContext is set on the grid or its children, so every path below
            // resolves against the BindingContext they inherit once the grid sits under this view.
            // A path that context lacks leaves its property at the default.
            var grid = new Grid();

            // The order of these paths is the row order: entry n sets the height of grid row n, so
            // each Grid.SetRow index below must match it. For example, the turn signal row uses
            // index 2, the third entry, TurnSignalDropoutHeight. nameof keeps each path in step
            // when a property is renamed.
            string[] rowHeights =
            {
                nameof(LightingOptionsViewModel.DRLLocationLabelHeight),
                nameof(LightingOptionsViewModel.DRLLocationHeight),
                nameof(LightingOptionsViewModel.TurnSignalDropoutHeight),
                nameof(LightingOptionsViewModel.LicensePlateDropoutHeight),
                nameof(LightingOptionsViewModel.FogAndHighBeamsDropoutHeight),
                nameof(LightingOptionsViewModel.DarkModeHeight),
                nameof(LightingOptionsViewModel.HeadlampSwitchHeight),
                nameof(LightingOptionsViewModel.DRLTypeHeight),
                nameof(LightingOptionsViewModel.DRLAmberHeight),
            };
            foreach (var heightPath in rowHeights)
            {
                var row = new RowDefinition();
                // RowDefinition.Height takes a GridLength, so each height property should yield
                // one. A zero height collapses the row, apart from the IsVisible binding on the
                // row's content.
                row.SetBinding(RowDefinition.HeightProperty, heightPath);
                grid.RowDefinitions.Add(row);
            }

            // DRL location caption
            var locationLabelRow = new HorizontalStackLayout();
            locationLabelRow.SetBinding(IsVisibleProperty, nameof(LightingOptionsViewModel.DRLLocationLabelVisible));
            locationLabelRow.Children.Add(CreateInfoButton(
                nameof(LightingOptionsViewModel.DRLLocationFeatureName),
                nameof(LightingOptionsViewModel.DRLLocationHasInfoMessage)));
            Grid.SetRow(locationLabelRow, 0);
            grid.Children.Add(locationLabelRow);

            // DRL location selection
            var locationPicker = new Picker();
            locationPicker.SetBinding(IsVisibleProperty, nameof(LightingOptionsViewModel.DRLLocationVisible));
            // Two-way, so a pick writes DRLSelection back to the view model. The choices are the
            // location texts of DRL, kept in the XAML resources.
            locationPicker.ItemsSource = (System.Collections.IList)Resources["DRLLocations"];
            // Resources["DRLLocations"] throws if the key is absent, and the cast throws if the
            // value is not an IList, so this method must run after the view's resources exist.
            // ItemsSource is assigned before SelectedItem is bound so that the DRLSelection value
            // pushed by the binding can be found in the list. A value missing from the list leaves
            // no item selected.
            locationPicker.SetBinding(Picker.SelectedItemProperty, nameof(LightingOptionsViewModel.DRLSelection), BindingMode.TwoWay);
            Grid.SetRow(locationPicker, 1);
            grid.Children.Add(locationPicker);

            // Turn signal dropout
            var turnSignalRow = new HorizontalStackLayout();
            turnSignalRow.SetBinding(IsVisibleProperty, nameof(LightingOptionsViewModel.TurnSignalDropoutVisible));
            turnSignalRow.Children.Add(CreateInfoButton(
                nameof(LightingOptionsViewModel.DRLDropoutFeatureName),
                nameof(LightingOptionsViewModel.DRLDropoutHasInfoMessage)));
            // Both buttons of a pair share one command and differ only in the "ENABLED" or
            // "DISABLED" parameter. The command decides the new state from that string, so the
            // literals must match what it checks.
            turnSignalRow.Children.Add(CreateToggleButton(
                nameof(LightingOptionsViewModel.TurnSignalEnabledTextColor),
                nameof(LightingOptionsViewModel.TurnSignalEnabledColor),
                nameof(LightingOptionsViewModel.TurnSignalEnabledDisabledCommand),
                "ENABLED"));
            // Each button of the pair binds its own text and background colors, so the view model,
            // not the button, shows which state is current.
            turnSignalRow.Children.Add(CreateToggleButton(
                nameof(LightingOptionsViewModel.TurnSignalDisabledTextColor),
                nameof(LightingOptionsViewModel.TurnSignalDisabledColor),
                nameof(LightingOptionsViewModel.TurnSignalEnabledDisabledCommand),
                "DISABLED"));
            Grid.SetRow(turnSignalRow, 2);
            grid.Children.Add(turnSignalRow);

            // License plate dropout
            var licensePlateRow = new HorizontalStackLayout();
            licensePlateRow.SetBinding(IsVisibleProperty, nameof(LightingOptionsViewModel.LicensePlateDropoutVisible));
            licensePlateRow.Children.Add(CreateInfoButton(
                nameof(LightingOptionsViewModel.LicenseDropoutFeatureName),
                nameof(LightingOptionsViewModel.LicenseDropoutHasInfoMessage)));
            licensePlateRow.Children.Add(CreateToggleButton(
                nameof(LightingOptionsViewModel.LicensePlateEnabledTextColor),
                nameof(LightingOptionsViewModel.LicensePlateEnabledColor),
                nameof(LightingOptionsViewModel.LicensePlateEnabledDisabledCommand),
                "ENABLED"));
            licensePlateRow.Children.Add(CreateToggleButton(
                nameof(LightingOptionsViewModel.LicensePlateDisabledTextColor),
                nameof(LightingOptionsViewModel.LicensePlateDisabledColor),
                nameof(LightingOptionsViewModel.LicensePlateEnabledDisabledCommand),
                "DISABLED"));
            Grid.SetRow(licensePlateRow, 3);
            grid.Children.Add(licensePlateRow);

            // Fog and high beams dropout
            var fogRow = new HorizontalStackLayout();
            fogRow.SetBinding(IsVisibleProperty, nameof(LightingOptionsViewModel.FogAndHighBeamsDropoutVisible));
            fogRow.Children.Add(CreateInfoButton(
                nameof(LightingOptionsViewModel.FogsAndBeamsFeatureName),
                nameof(LightingOptionsViewModel.FogsAndBeamsHasInfoMessage)));
            fogRow.Children.Add(CreateToggleButton(
                nameof(LightingOptionsViewModel.FogAndHighBeamsEnabledTextColor),
                nameof(LightingOptionsViewModel.FogAndHighBeamsEnabledColor),
                nameof(LightingOptionsViewModel.FogAndHighBeamsEnabledDisabledCommand),
                "ENABLED"));
            fogRow.Children.Add(CreateToggleButton(
                nameof(LightingOptionsViewModel.FogAndHighBeamsDisabledTextColor),
                nameof(LightingOptionsViewModel.FogAndHighBeamsDisabledColor),
                nameof(LightingOptionsViewModel.FogAndHighBeamsEnabledDisabledCommand),
                "DISABLED"));
            Grid.SetRow(fogRow, 4);
            grid.Children.Add(fogRow);

            // Dark mode
            var darkModeRow = new HorizontalStackLayout();
            darkModeRow.SetBinding(IsVisibleProperty, nameof(LightingOptionsViewModel.DarkModeVisible));
            darkModeRow.Children.Add(CreateInfoButton(
                nameof(LightingOptionsViewModel.DarkModeFeatureName),
                nameof(LightingOptionsViewModel.DarkModeHasInfoMessage)));
            // This row holds only its info button. When DarkModeHasInfoMessage is false the button
            // hides and the visible row is empty.
            Grid.SetRow(darkModeRow, 5);
            grid.Children.Add(darkModeRow);

            return grid;
        }

        /// <summary>
        /// Every info button shares InfoCommand. The bound feature name passed as CommandParameter
        /// tells that one command which feature was tapped. The button hides itself whenever the
        /// hasInfoMessagePath value is false.
        /// </summary>
        private static ImageButton CreateInfoButton(string featureNamePath, string hasInfoMessagePath)
        {
            var button = new ImageButton();
            button.SetBinding(ImageButton.CommandProperty, nameof(LightingOptionsViewModel.InfoCommand));
            button.SetBinding(ImageButton.CommandParameterProperty, featureNamePath);
            button.SetBinding(IsVisibleProperty, hasInfoMessagePath);
            return button;
        }

        /// <summary>
        /// CommandParameter is a fixed value rather than a binding, and its ToString is also the
        /// caption, so "DISABLED" both labels the button and is what the command receives. The
        /// parameter must not be null, since ToString is called on it.
        /// </summary>
        private static Button CreateToggleButton(string textColorPath, string colorPath, string commandPath, object commandParameter)
        {
            // The button shows the value it selects.
            var button = new Button { CommandParameter = commandParameter, Text = commandParameter.ToString() };
            button.SetBinding(Button.TextColorProperty, textColorPath);
            button.SetBinding(BackgroundColorProperty, colorPath);
            button.SetBinding(Button.CommandProperty, commandPath);
            return button;
        }
    }
}
