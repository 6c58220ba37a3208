/*
 * Builds the lighting options screen in code rather than markup, with every property, colour,
 * visibility and command bound by path to a LightingOptionsViewModel. CreateLightingOptionsContent
 * stacks a dark mode button row, three feature sections and an UPDATE button. Each section comes
 * from CreateFeatureSection, which makes a header with an info button and a name label; the caller
 * then adds a row built by CreateButtonRow from buttons made by CreateOptionButton. The string
 * paths resolve against whatever BindingContext the elements inherit, since none is set here.
 */
using Microsoft.Maui.Controls;

using Parallax.Models;
using Parallax.Helpers;
using Parallax.ViewModels;

namespace Parallax.Views;

public partial class LightingOptionsView : ContentView
{
    /// <summary>
    /// Each button in a row shares one command and differs only by its string parameter, so the
    /// view model gets the chosen value through that parameter.
    /// </summary>
    private View CreateLightingOptionsContent()
    {
        var content = new VerticalStackLayout();

        // The dark mode row goes straight into the stack with no section, so it has no header, no
        // info button and no visibility binding, and it always shows.
        content.Add(CreateButtonRow(
            CreateOptionButton(nameof(LightingOptionsViewModel.DarkModeEnabledTextColor),
                               nameof(LightingOptionsViewModel.DarkModeEnabledColor),
                               nameof(LightingOptionsViewModel.DarkModeEnabledDisabledCommand),
                               "ENABLED"),
            CreateOptionButton(nameof(LightingOptionsViewModel.DarkModeDisabledTextColor),
                               nameof(LightingOptionsViewModel.DarkModeDisabledColor),
                               nameof(LightingOptionsViewModel.DarkModeEnabledDisabledCommand),
                               "DISABLED")));

        // Headlamp is the only section here given a HasInfoMessage path, so its info button is the
        // only one that can be hidden.
        var headlampSection = CreateFeatureSection(nameof(LightingOptionsViewModel.HeadlampSwitchVisible),
                                                   nameof(LightingOptionsViewModel.HeadlampSwitchFeatureName),
                                                   nameof(LightingOptionsViewModel.HeadlampSwitchHasInfoMessage));
        headlampSection.Add(CreateButtonRow(
            CreateOptionButton(nameof(LightingOptionsViewModel.HeadlampSwitchEnabledTextColor),
                               nameof(LightingOptionsViewModel.HeadlampSwitchEnabledColor),
                               nameof(LightingOptionsViewModel.HeadlampSwitchEnabledDisabledCommand),
                               "ENABLED"),
            CreateOptionButton(nameof(LightingOptionsViewModel.HeadlampSwitchDisabledTextColor),
                               nameof(LightingOptionsViewModel.HeadlampSwitchDisabledColor),
                               nameof(LightingOptionsViewModel.HeadlampSwitchEnabledDisabledCommand),
                               "DISABLED")));
        content.Add(headlampSection);

        // Passing null for the info path leaves this section's info button always visible.
        var drlTypeSection = CreateFeatureSection(nameof(LightingOptionsViewModel.DRLTypeVisible),
                                                  nameof(LightingOptionsViewModel.DRLTypeFeatureName),
                                                  null);
        // The buttons pass "2", "1" and "DISABLED" to the same DRLTypeEnabledDisabledCommand, left
        // to right in that order.
        drlTypeSection.Add(CreateButtonRow(
            CreateOptionButton(nameof(LightingOptionsViewModel.DRLType2TextColor),
                               nameof(LightingOptionsViewModel.DRLType2Color),
                               nameof(LightingOptionsViewModel.DRLTypeEnabledDisabledCommand),
                               "2"),
            CreateOptionButton(nameof(LightingOptionsViewModel.DRLType1TextColor),
                               nameof(LightingOptionsViewModel.DRLType1Color),
                               nameof(LightingOptionsViewModel.DRLTypeEnabledDisabledCommand),
                               "1"),
            CreateOptionButton(nameof(LightingOptionsViewModel.DRLTypeDisabledTextColor),
                               nameof(LightingOptionsViewModel.DRLTypeDisabledColor),
                               nameof(LightingOptionsViewModel.DRLTypeEnabledDisabledCommand),
                               "DISABLED")));
        content.Add(drlTypeSection);

        var drlAmberSection = CreateFeatureSection(nameof(LightingOptionsViewModel.DRLAmberVisible),
                                                   nameof(LightingOptionsViewModel.DRLAmberFeatureName),
                                                   null);
        drlAmberSection.Add(CreateButtonRow(
            CreateOptionButton(nameof(LightingOptionsViewModel.DRLAmberEnabledTextColor),
                               nameof(LightingOptionsViewModel.DRLAmberEnabledColor),
                               nameof(LightingOptionsViewModel.DRLAmberEnabledDisabledCommand),
                               "ENABLED"),
            CreateOptionButton(nameof(LightingOptionsViewModel.DRLAmberDisabledTextColor),
                               nameof(LightingOptionsViewModel.DRLAmberDisabledColor),
                               nameof(LightingOptionsViewModel.DRLAmberEnabledDisabledCommand),
                               "DISABLED")));
        content.Add(drlAmberSection);

        // This button has no colour bindings and no parameter, so it shows no selected state and
        // UpdateCommand receives null.
        var updateButton = new Button { Text = "UPDATE" };
        updateButton.SetBinding(Button.CommandProperty, nameof(LightingOptionsViewModel.UpdateCommand));
        content.Add(updateButton);

        return content;
    }

    /// <summary>
    /// Returns the section with only its header in it. Callers add the option row afterwards, and
    /// the row then sits under the header.
    /// </summary>
    private static VerticalStackLayout CreateFeatureSection(string visiblePath, string featureNamePath, string hasInfoMessagePath)
    {
        var section = new VerticalStackLayout();
        // Because the binding is on the whole section, hiding it hides the header and any rows
        // added later together.
        section.SetBinding(VisualElement.IsVisibleProperty, visiblePath);

        var header = new HorizontalStackLayout();

        // Every section's info button binds the same InfoCommand, with the feature name as its
        // parameter to pick the message.
        var infoButton = new Button { Text = "?" };
        infoButton.SetBinding(Button.CommandProperty, nameof(LightingOptionsViewModel.InfoCommand));
        infoButton.SetBinding(Button.CommandParameterProperty, featureNamePath);
        // Without this binding IsVisible keeps its default of true.
        if (hasInfoMessagePath != null)
            infoButton.SetBinding(VisualElement.IsVisibleProperty, hasInfoMessagePath);
        header.Add(infoButton);

        var nameLabel = new Label();
        nameLabel.SetBinding(Label.TextProperty, featureNamePath);
        header.Add(nameLabel);

        section.Add(header);
        return section;
    }

    /// <summary>
    /// Every column gets one star share, so the buttons split the width equally. With three buttons
    /// each takes a third, and with none the grid is empty.
    /// </summary>
    private static Grid CreateButtonRow(params Button[] buttons)
    {
        var grid = new Grid();
        for (int i = 0; i < buttons.Length; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            // Button i goes in column i of the single row, so the order of the arguments is the
            // left-to-right order on screen.
            grid.Add(buttons[i], i, 0);
        }
        return grid;
    }

    /// <summary>
    /// Each option button's colours come from the view model, so the selected state shows only
    /// through these two bindings. The parameter is the value the command stores, and the text.
    /// </summary>
    private static Button CreateOptionButton(string textColorPath, string colorPath, string commandPath, string commandParameter)
    {
        // The same string serves as the label and the value sent to the command, so changing the
        // text also changes what the view model receives.
        var button = new Button { CommandParameter = commandParameter, Text = commandParameter };
        button.SetBinding(Button.TextColorProperty, textColorPath);
        button.SetBinding(VisualElement.BackgroundColorProperty, colorPath);
        button.SetBinding(Button.CommandProperty, commandPath);
        return button;
    }
}
