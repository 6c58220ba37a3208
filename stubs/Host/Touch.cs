// Stand-in for the user's finger on the renderer's screen: taps what shows a text and types into
// entries, the way Android's touch handling reaches MAUI (Button clicks, radio buttons, tap
// gestures, list selection, entry text and its Completed, picker items, slider values). A label
// that does not react passes the tap to the text-less button or radio button lying over it.
using System.Reflection;

namespace Host;

public static class Touch
{
    /// <summary>Taps the visible element showing <paramref name="text"/> (the topmost one when
    /// several do; "text#n" the n-th of them in screen order). Returns null when done, else what went wrong.</summary>
    public static string? Tap(Element root, string text)
    {
        var shown = Find(ScreenText.Walk(root), text);
        if (shown == null)
            return $"nothing visible shows \"{text}\"";

        var target = shown.Element;
        if (target is Label { GestureRecognizers.Count: 0 } label && ScreenText.SameCell(label).LastOrDefault(v => v is Button { Text: null or "" } or RadioButton) is { } over)
            target = over;
        if (target is IButton button)
        {
            if (!button.IsEnabled)
                return $"\"{text}\" is disabled";
            button.Clicked();
            return null;
        }

        switch (target)
        {
            case RadioButton radio:
                radio.IsChecked = true;
                return null;
            case Switch toggle:
                toggle.IsToggled = !toggle.IsToggled;
                return null;
            case CheckBox check:
                check.IsChecked = !check.IsChecked;
                return null;
        }

        // A tap reaches the nearest element (the one shown, or one holding it) that listens for taps.
        for (Element? element = shown.Element; element != null && element != shown.List; element = element.Parent)
        {
            if (element is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault() is { } gesture)
            {
                SendTapped.Invoke(gesture, new object?[] { view, null });
                return null;
            }
        }

        switch (shown.List)
        {
            case SelectableItemsView list when list.SelectionMode != SelectionMode.None:
                list.SelectedItem = shown.Item;
                return null;
            case ListView list:
                list.SelectedItem = shown.Item;
                return null;
        }
        return $"\"{text}\" does not react to taps";
    }

    /// <summary>Types into the visible entry whose placeholder (or text) is <paramref name="entry"/>,
    /// or the first one after the text <paramref name="entry"/>, then presses the return key; picks the
    /// item <paramref name="text"/> of a picker named so (by its title), or sets a slider's value.</summary>
    public static string? Type(Element root, string entry, string text)
    {
        var shown = ScreenText.Walk(root);
        var input = Find(shown.Where(s => s.Element is InputView or Picker), entry)?.Element;
        if (input == null && Find(shown, entry) is { } label)
        {
            // An entry without a placeholder is named by the text shown before it ("Email:").
            input = shown.Skip(shown.IndexOf(label)).FirstOrDefault(s => s.Element is InputView or Picker or Slider)?.Element;
        }
        switch (input)
        {
            case InputView field:
                field.Text = text;
                if (field is Entry)
                    ((IEntry)field).Completed();
                return null;
            case Picker picker:
                int index = picker.Items.ToList().FindIndex(i => i.Equals(text.Trim(), StringComparison.OrdinalIgnoreCase));
                if (index < 0)
                    return $"the picker has no item \"{text}\" (items: {string.Join(", ", picker.Items)})";
                picker.SelectedIndex = index;
                return null;
            case Slider slider:
                slider.Value = double.Parse(text, System.Globalization.CultureInfo.InvariantCulture);
                return null;
        }
        return $"no visible entry, picker or slider \"{entry}\"";
    }

    static Shown? Find(IEnumerable<Shown> shown, string text)
    {
        // Later elements are drawn over earlier ones, so the last match is the one on top; "text#n"
        // names the n-th in screen order.
        var list = shown.ToList();
        int n = 0;
        var numbered = System.Text.RegularExpressions.Regex.Match(text, @"^(.*)#(\d+)$");
        if (numbered.Success)
        {
            text = numbered.Groups[1].Value;
            n = int.Parse(numbered.Groups[2].Value);
        }
        var exact = list.Where(s => s.Text.Equals(text.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
        var matches = exact.Count > 0 ? exact : list.Where(s => s.Text.Contains(text.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
        return n == 0 ? matches.LastOrDefault() : matches.ElementAtOrDefault(n - 1);
    }

    // What the platform's gesture handler calls: runs the recognizer's Command and Tapped event.
    static readonly MethodInfo SendTapped = typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!;
}
