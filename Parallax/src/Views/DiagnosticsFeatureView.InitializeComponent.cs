/*
 * Builds the diagnostics screen in code: four panels share one grid cell, each shown by a
 * view-model flag.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

using Parallax;
using Parallax.ViewModels;

namespace Parallax.Views;

public partial class DiagnosticsFeatureView : ContentView
{
	/// <summary>
	/// StaticColor reads colors once, whereas MenuButton's background follows later resource
	/// changes.
	/// </summary>
	private void InitializeComponent()
	{
		const string buttonColorKey = "BrandButtonBackgroundColor";
		const string textColorKey = "BrandTextColor";

		Color StaticColor(string key)
		{
			object value = null;
			Application.Current?.Resources.TryGetValue(key, out value);
			return (Color)value;
		}

		Button MenuButton(Thickness margin, string commandPath, string text)
		{
			var button = new Button
			{
				Margin = margin,
				Text = text,
				HorizontalOptions = LayoutOptions.Fill
			};
			button.SetBinding(Button.CommandProperty, commandPath);
			button.SetDynamicResource(VisualElement.BackgroundColorProperty, buttonColorKey);
			return button;
		}

		BindingContext = new DiagnosticsViewModel();

		var rootGrid = new Grid
		{
			Margin = new Thickness(0),
			Padding = new Thickness(0),
			BackgroundColor = Colors.Transparent
		};

		var pageGrid = new Grid
		{
			Padding = new Thickness(0),
			BackgroundColor = Colors.Transparent
		};
		pageGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
		pageGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });

		var headerImage = new Image
		{
			Aspect = Aspect.AspectFit,
			Margin = new Thickness(0),
			Source = ImageSource.FromFile("brand_header.png")
		};
		Grid.SetRow(headerImage, 0);
		pageGrid.Children.Add(headerImage);

		var contentGrid = new Grid
		{
			Margin = new Thickness(0, 5, 0, 0),
			Padding = new Thickness(0),
			BackgroundColor = Colors.Transparent
		};
		Grid.SetRow(contentGrid, 1);

		// Menu
		var menuStack = new StackLayout
		{
			Orientation = StackOrientation.Vertical,
			BackgroundColor = Colors.Transparent
		};
		Grid.SetRow(menuStack, 0);
		menuStack.SetBinding(VisualElement.IsVisibleProperty, "ShowMenu");

		menuStack.Children.Add(new Label
		{
			Margin = new Thickness(0),
			Padding = new Thickness(0),
			Text = "DIAGNOSTICS",
			FontSize = 26,
			HorizontalTextAlignment = TextAlignment.Center,
			VerticalTextAlignment = TextAlignment.Start
		});
		menuStack.Children.Add(new Label
		{
			Margin = new Thickness(0, 10, 0, 0),
			Padding = new Thickness(0),
			Text = "Diagnostic Trouble Codes (DTCs)",
			FontSize = 20,
			HorizontalTextAlignment = TextAlignment.Center
		});

		var dtcButtonsGrid = new Grid
		{
			VerticalOptions = LayoutOptions.Center,
			Margin = new Thickness(0)
		};
		dtcButtonsGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(50) });
		dtcButtonsGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(50) });

		var readButtonGrid = new Grid();
		Grid.SetRow(readButtonGrid, 0);
		readButtonGrid.Children.Add(MenuButton(new Thickness(35, 5, 35, 5), "ShowReadDTCsView", "READ TROUBLE CODES"));
		dtcButtonsGrid.Children.Add(readButtonGrid);

		var clearButtonGrid = new Grid();
		Grid.SetRow(clearButtonGrid, 1);
		clearButtonGrid.Children.Add(MenuButton(new Thickness(35, 5, 35, 0), "ShowClearDTCsView", "CLEAR TROUBLE CODES"));
		dtcButtonsGrid.Children.Add(clearButtonGrid);

		menuStack.Children.Add(dtcButtonsGrid);

		menuStack.Children.Add(new Label
		{
			Margin = new Thickness(0, 10, 0, 0),
			Padding = new Thickness(0),
			Text = "Emissions Readiness Status",
			FontSize = 20,
			HorizontalTextAlignment = TextAlignment.Center
		});

		var emissionsButtonsGrid = new Grid
		{
			VerticalOptions = LayoutOptions.Center,
			Margin = new Thickness(0)
		};
		emissionsButtonsGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(50) });

		var emissionsButtonGrid = new Grid();
		Grid.SetRow(emissionsButtonGrid, 0);
		emissionsButtonGrid.Children.Add(MenuButton(new Thickness(35, 5, 35, 5), "ShowEmissionsReadinessStatusView", "CHECK EMISSIONS READINESS"));
		emissionsButtonsGrid.Children.Add(emissionsButtonGrid);

		menuStack.Children.Add(emissionsButtonsGrid);
		contentGrid.Children.Add(menuStack);

		// Read trouble codes
		var readGrid = new Grid { BackgroundColor = Colors.Transparent };
		Grid.SetRow(readGrid, 0);
		readGrid.SetBinding(VisualElement.IsVisibleProperty, "ReadDTCsIsVisible");
		readGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
		readGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });

		var readTitle = new Label
		{
			Margin = new Thickness(0),
			Padding = new Thickness(0),
			Text = "READ TROUBLE CODES",
			FontSize = 26,
			HorizontalTextAlignment = TextAlignment.Center
		};
		Grid.SetRow(readTitle, 0);
		readGrid.Children.Add(readTitle);

		var readContentGrid = new Grid
		{
			Margin = new Thickness(0),
			Padding = new Thickness(0),
			BackgroundColor = Colors.Transparent
		};
		Grid.SetRow(readContentGrid, 1);
		readContentGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
		readContentGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(60) });

		var dtcListView = new ListView(ListViewCachingStrategy.RetainElement)
		{
			Margin = new Thickness(10),
			RowHeight = 100,
			BackgroundColor = Colors.Transparent,
			IsGroupingEnabled = true
		};
		dtcListView.SetBinding(VisualElement.IsVisibleProperty, "DTCListIsVisible");
		dtcListView.SetBinding(ItemsView<Cell>.ItemsSourceProperty, "DTCListList");
		dtcListView.GroupHeaderTemplate = new DataTemplate(() =>
		{
			var headerLabel = new Label
			{
				FontSize = 22,
				HorizontalTextAlignment = TextAlignment.Center,
				VerticalTextAlignment = TextAlignment.Center
			};
			headerLabel.SetBinding(Label.TextProperty, "Heading");
			return new ViewCell { View = headerLabel };
		});
		dtcListView.ItemTemplate = new DataTemplate(() =>
		{
			var nameLabel = new Label
			{
				Margin = new Thickness(0),
				Padding = new Thickness(5),
				FontSize = 22,
				HorizontalOptions = LayoutOptions.Start,
				VerticalOptions = LayoutOptions.Center,
				HorizontalTextAlignment = TextAlignment.Start,
				VerticalTextAlignment = TextAlignment.Center
			};
			nameLabel.SetBinding(Label.TextProperty, "CodeDescription");
			var root = new StackLayout();
			root.Children.Add(nameLabel);
			// A tap on a code opens its web help.
			var infoTap = new TapGestureRecognizer();
			infoTap.SetBinding(TapGestureRecognizer.CommandProperty, "InfoCommand");
			root.GestureRecognizers.Add(infoTap);
			return new ViewCell { View = root };
		});
		readContentGrid.Children.Add(dtcListView);

		var noCodesLabel = new Label
		{
			Margin = new Thickness(0, 40, 0, 0),
			Text = "No Trouble Codes Found",
			FontSize = 28,
			HorizontalOptions = LayoutOptions.Center,
			VerticalOptions = LayoutOptions.Center,
			HorizontalTextAlignment = TextAlignment.Center,
			VerticalTextAlignment = TextAlignment.Center
		};
		noCodesLabel.SetBinding(VisualElement.IsVisibleProperty, "DTCListIsNotVisible");
		readContentGrid.Children.Add(noCodesLabel);

		var clearFromListGrid = new Grid();
		Grid.SetRow(clearFromListGrid, 1);
		var clearFromListButton = MenuButton(new Thickness(35, 5, 35, 0), "ClearDTCsFromList", "CLEAR TROUBLE CODES");
		clearFromListButton.Padding = new Thickness(0);
		clearFromListButton.SetBinding(VisualElement.IsVisibleProperty, "DTCListIsVisible");
		clearFromListGrid.Children.Add(clearFromListButton);
		readContentGrid.Children.Add(clearFromListGrid);

		readGrid.Children.Add(readContentGrid);
		contentGrid.Children.Add(readGrid);

		// Clear trouble codes
		var clearGrid = new Grid
		{
			BackgroundColor = Colors.Transparent,
			VerticalOptions = LayoutOptions.FillAndExpand,
			Margin = new Thickness(0),
			Padding = new Thickness(0)
		};
		Grid.SetRow(clearGrid, 0);
		clearGrid.SetBinding(VisualElement.IsVisibleProperty, "ClearDTCsIsVisible");

		var clearContentGrid = new Grid
		{
			Margin = new Thickness(0),
			Padding = new Thickness(0),
			VerticalOptions = LayoutOptions.FillAndExpand
		};
		clearContentGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(60) });
		clearContentGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(100) });
		clearContentGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(60) });

		var clearTitle = new Label
		{
			Margin = new Thickness(0),
			Text = "CLEAR TROUBLE CODES",
			FontSize = 32,
			HorizontalTextAlignment = TextAlignment.Center,
			VerticalTextAlignment = TextAlignment.Center,
			HorizontalOptions = LayoutOptions.CenterAndExpand,
			VerticalOptions = LayoutOptions.CenterAndExpand
		};
		Grid.SetRow(clearTitle, 0);
		clearContentGrid.Children.Add(clearTitle);

		var clearingLabel = new Label
		{
			Margin = new Thickness(0),
			Padding = new Thickness(0),
			FontSize = 22,
			HorizontalTextAlignment = TextAlignment.Center,
			VerticalTextAlignment = TextAlignment.Center
		};
		Grid.SetRow(clearingLabel, 1);
		clearingLabel.SetBinding(Label.TextProperty, "ClearingText");
		clearContentGrid.Children.Add(clearingLabel);

		var okButton = new Button
		{
			Margin = new Thickness(0, 10, 0, 0),
			Text = "OK",
			BackgroundColor = StaticColor(buttonColorKey),
			BorderColor = Colors.Transparent,
			HorizontalOptions = LayoutOptions.Fill,
			VerticalOptions = LayoutOptions.Center
		};
		Grid.SetRow(okButton, 2);
		okButton.SetBinding(VisualElement.IsVisibleProperty, "ClearComplete");
		okButton.SetBinding(Button.CommandProperty, "BackCommand");
		clearContentGrid.Children.Add(okButton);

		clearGrid.Children.Add(clearContentGrid);
		contentGrid.Children.Add(clearGrid);

		// Emissions readiness
		var emissionsGrid = new Grid
		{
			RowSpacing = 0,
			BackgroundColor = Colors.Transparent,
			VerticalOptions = LayoutOptions.FillAndExpand,
			Margin = new Thickness(0),
			Padding = new Thickness(0)
		};
		Grid.SetRow(emissionsGrid, 0);
		emissionsGrid.SetBinding(VisualElement.IsVisibleProperty, "EmissionsReadinessStatusIsVisible");
		emissionsGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(60) });
		emissionsGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(40) });
		emissionsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });

		var emissionsTitle = new Label
		{
			Text = "EMISSIONS READINESS",
			FontSize = 28,
			TextColor = StaticColor(textColorKey),
			BackgroundColor = Colors.Transparent,
			HorizontalTextAlignment = TextAlignment.Center,
			VerticalTextAlignment = TextAlignment.Center
		};
		Grid.SetRow(emissionsTitle, 0);
		emissionsGrid.Children.Add(emissionsTitle);

		var readinessLabel = new Label
		{
			Text = "Current Readiness Status",
			FontSize = 22,
			TextColor = StaticColor(textColorKey),
			BackgroundColor = Colors.Transparent,
			HorizontalTextAlignment = TextAlignment.Center,
			VerticalTextAlignment = TextAlignment.Center
		};
		Grid.SetRow(readinessLabel, 1);
		emissionsGrid.Children.Add(readinessLabel);

		var readinessListView = new ListView(ListViewCachingStrategy.RetainElement)
		{
			Margin = new Thickness(25, 0, 25, 0),
			RowHeight = 100,
			BackgroundColor = Colors.Transparent
		};
		Grid.SetRow(readinessListView, 2);
		readinessListView.SetBinding(ItemsView<Cell>.ItemsSourceProperty, "EmissionsReadinessStatusList");
		readinessListView.ItemTemplate = new DataTemplate(() =>
		{
			var nameLabel = new Label
			{
				Margin = new Thickness(0),
				Padding = new Thickness(5),
				FontSize = 22,
				HorizontalOptions = LayoutOptions.Start,
				VerticalOptions = LayoutOptions.Center,
				HorizontalTextAlignment = TextAlignment.Start,
				VerticalTextAlignment = TextAlignment.Center
			};
			nameLabel.SetBinding(Label.TextProperty, "Name");
			var root = new StackLayout();
			root.Children.Add(nameLabel);
			// The monitor's state: exactly one of the three flags is set.
			foreach (var (stateText, statePath) in new[] { ("Ready", "IsReady"), ("Not Ready", "IsNotReady"), ("Not Supported", "IsNotSupported") })
			{
				var stateLabel = new Label
				{
					Padding = new Thickness(5, 0),
					Text = stateText,
					FontSize = 18,
					HorizontalTextAlignment = TextAlignment.Start
				};
				stateLabel.SetBinding(VisualElement.IsVisibleProperty, statePath);
				root.Children.Add(stateLabel);
			}
			return new ViewCell { View = root };
		});
		emissionsGrid.Children.Add(readinessListView);

		contentGrid.Children.Add(emissionsGrid);
		pageGrid.Children.Add(contentGrid);
		rootGrid.Children.Add(pageGrid);

		Content = rootGrid;
	}
}
