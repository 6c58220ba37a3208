// Stand-in for the renderer's screen (Android draws the page; here the page is read as text).
// Walks a MAUI page's visual tree, skips invisible elements, and gives the text a user would see:
// labels, buttons (marked "(selected)" when drawn in the brand's selected colour, or white: the
// option chosen on the feature screens), entries,
// switches, radio buttons ("(*)" / "( )" with their content or the label beside them), pictures
// (by file name), web pages (by address), the busy spinner and the rows of CollectionView/ListView,
// which it realises from ItemsSource + ItemTemplate (a grouped list: each group's header from the
// group header template, then its rows) as a platform renderer would. A canvas shows by the PNG
// file its drawing is saved to.
using System.Collections;
using System.Runtime.CompilerServices;
using SkiaSharp;
using SkiaSharp.Views.Maui.Controls;

namespace Host;

/// <summary>One piece of visible text and the element that shows it.</summary>
public record Shown(Element Element, string Text, string Line, Element? List = null, object? Item = null);

public static class ScreenText
{
    // Realised rows per list, reused while the same item stays at the same place with the same template.
    static readonly ConditionalWeakTable<Element, List<(object Item, DataTemplate? Template, View View)>> Rows = new();

    public static List<Shown> Walk(Element root)
    {
        var shown = new List<Shown>();
        Walk(root, shown, null, null);
        return shown;
    }

    public static string Render(Element root) => string.Join(Environment.NewLine, Walk(root).Select(s => s.Line));

    static void Walk(Element element, List<Shown> shown, Element? list, object? item)
    {
        if (element is VisualElement visual && !visual.IsVisible)
            return;

        void Add(string text, string line)
        {
            if (!string.IsNullOrWhiteSpace(text))
                shown.Add(new Shown(element, Clean(text), Clean(line), list, item));
        }

        switch (element)
        {
            case Label label when SameCell(label).Any(v => v is RadioButton { Content: null }):
                // Drawn as the text of the radio button lying over it.
                return;
            case Label label:
                string text = label.FormattedText != null ? string.Concat(label.FormattedText.Spans.Select(s => s.Text)) : label.Text;
                Add(text, text);
                return;
            case Button button:
                Add(button.Text, $"[ {button.Text} ]" + (button.IsEnabled ? "" : " (disabled)") +
                    ((Application.Current!.Resources.TryGetValue("BrandSelectedItemColor", out var selected) && Equals(button.BackgroundColor, selected)) ||
                     Equals(button.BackgroundColor, Colors.White) ? " (selected)" : ""));
                return;
            case RadioButton radio:
                string content = radio.Content as string ?? SameCell(radio).OfType<Label>().FirstOrDefault()?.Text ?? "";
                shown.Add(new Shown(element, content, $"({(radio.IsChecked ? "*" : " ")}) {content}", list, item));
                return;
            case ImageButton image:
                Add(Picture(image.Source), $"[ {Picture(image.Source)} ]" + (image.IsEnabled ? "" : " (disabled)"));
                return;
            case Image image:
                Add(Picture(image.Source), $"({Picture(image.Source)})");
                return;
            case SKCanvasView canvas:
                string drawing = Drawn(canvas);
                Add(drawing, $"(canvas: {drawing})");
                return;
            case InputView input when input is Entry or Editor or SearchBar:
                Add(input.Placeholder ?? "entry", $"<{input.Placeholder}: {input.Text}>");
                return;
            case Switch toggle:
                shown.Add(new Shown(element, "switch", toggle.IsToggled ? "(on)" : "(off)", list, item));
                return;
            case CheckBox check:
                shown.Add(new Shown(element, "checkbox", check.IsChecked ? "[x]" : "[ ]", list, item));
                return;
            case Picker picker:
                Add(picker.Title ?? "picker", $"<{picker.Title}: {picker.SelectedItem}>");
                return;
            case Slider slider:
                shown.Add(new Shown(element, "slider", $"<slider: {slider.Value:0.##}>", list, item));
                return;
            case ActivityIndicator busy when busy.IsRunning:
                Add("busy", "(busy)");
                return;
            case WebView web:
                var (address, lines) = WebEngine.Page(web);
                string page = address ?? (web.Source as UrlWebViewSource)?.Url ?? (web.Source != null ? "html" : "");
                Add(page, $"(web page: {page})");
                foreach (string line in lines)
                    Add(line, line);
                return;
            case ItemsView items:
                WalkRows(items, items.ItemsSource, items.ItemTemplate, items.EmptyView, shown, items is GroupableItemsView { IsGrouped: true }, (items as GroupableItemsView)?.GroupHeaderTemplate);
                return;
            case ListView listView:
                WalkRows(listView, listView.ItemsSource, listView.ItemTemplate, null, shown, listView.IsGroupingEnabled, listView.GroupHeaderTemplate);
                return;
        }

        foreach (var child in ((IVisualTreeElement)element).GetVisualChildren())
        {
            if (child is Element childElement)
                Walk(childElement, shown, list, item);
        }
    }

    static void WalkRows(Element owner, IEnumerable? source, DataTemplate? template, object? emptyView, List<Shown> shown, bool grouped = false, DataTemplate? header = null)
    {
        var items = (source?.Cast<object>() ?? Enumerable.Empty<object>()).Select(item => (Value: item, Template: template)).ToList();
        if (items.Count == 0 && emptyView is string empty)
            shown.Add(new Shown(owner, empty, empty));
        if (grouped)
        {
            // Each group is itself a list of items, shown under its header.
            items = items.SelectMany(group => (header == null ? Enumerable.Empty<(object, DataTemplate?)>() : new[] { (group.Value, (DataTemplate?)header) })
                .Concat(((group.Value as IEnumerable)?.Cast<object>() ?? Enumerable.Empty<object>()).Select(item => (item, template)))).ToList();
        }

        var rows = Rows.GetValue(owner, _ => new List<(object, DataTemplate?, View)>());
        for (int i = 0; i < items.Count; i++)
        {
            var value = items[i].Value;
            var chosen = items[i].Template is DataTemplateSelector selector ? selector.SelectTemplate(value, owner) : items[i].Template;
            View? view = null;
            if (i < rows.Count && Equals(rows[i].Item, value) && rows[i].Template == chosen)
            {
                view = rows[i].View;
            }
            else
            {
                view = Realise(owner, items[i].Template, value);
                if (i < rows.Count) rows[i] = (value, chosen, view);
                else rows.Add((value, chosen, view));
            }
            if (view == null)
                shown.Add(new Shown(owner, value?.ToString() ?? "", value?.ToString() ?? "", owner, value));
            else
                Walk(view, shown, owner, value);
        }
        if (rows.Count > items.Count)
            rows.RemoveRange(items.Count, rows.Count - items.Count);
    }

    static View? Realise(Element owner, DataTemplate? template, object item)
    {
        if (template is DataTemplateSelector selector)
            template = selector.SelectTemplate(item, owner);
        if (template == null)
            return null;
        var content = (Element)template.CreateContent();
        content.Parent = owner;
        content.BindingContext = item;
        // A row's web views get the phone's web engine as they appear.
        WebEngine.Attach(content);
        return content switch
        {
            View view => view,
            ViewCell cell => cell.View,
            TextCell cell => new Label { Text = cell.Text },
            _ => null,
        };
    }

    /// <summary>The other visible views in the same cell of the grid holding <paramref name="view"/>.</summary>
    public static IEnumerable<View> SameCell(View view) => view.Parent is Grid grid
        ? grid.Children.OfType<View>().Where(v => v != view && v.IsVisible && Grid.GetRow(v) == Grid.GetRow(view) && Grid.GetColumn(v) == Grid.GetColumn(view))
        : Enumerable.Empty<View>();

    // A picture shows as its file name.
    static string Picture(ImageSource source) => (source as FileImageSource)?.File ?? "";

    // A canvas shows as the PNG file in the app's data folder that each of its drawings is saved to;
    // one without a size is laid out at the screen's size (DeviceDisplay's, in device-independent
    // units), which draws it.
    static readonly ConditionalWeakTable<SKCanvasView, string> Canvases = new();
    static int canvasCount;

    static string Drawn(SKCanvasView canvas)
    {
        string file = Canvases.GetValue(canvas, _ =>
        {
            string name = $"{canvas.Parent?.GetType().Name}-{++canvasCount}.png";
            canvas.PaintSurface += (_, e) =>
            {
                using var image = e.Surface.Snapshot();
                using var png = image.Encode(SKEncodedImageFormat.Png, 100);
                File.WriteAllBytes(Path.Combine(FileSystem.AppDataDirectory, name), png.ToArray());
            };
            return name;
        });
        var screen = DeviceDisplay.MainDisplayInfo;
        if (canvas.Width <= 0)
            canvas.Arrange(new Rect(0, 0, screen.Width / screen.Density, screen.Height / screen.Density));
        return file;
    }

    static string Clean(string text) => text.Replace("\r\n", "\n").Trim();
}
