// Stand-in for the user's finger on the renderer's screen: taps what shows a text and types into
// entries, the way Android's touch handling reaches MAUI (Button clicks, tap gestures, list
// selection, entry text and its Completed).
using System.Reflection;

namespace Host;

public static class Touch
{
    /// <summary>Taps the visible element showing <paramref name="text"/> (the topmost one when
    /// several do). Returns null when done, else what went wrong.</summary>
    public static string? Tap(Element root, string text)
    {
        var shown = Find(ScreenText.Walk(root), text);
        if (shown == null)
            return $"nothing visible shows \"{text}\"";

        if (shown.Element is IButton button)
        {
            if (!button.IsEnabled)
                return $"\"{text}\" is disabled";
            button.Clicked();
            return null;
        }

        switch (shown.Element)
        {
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
    /// or the first one after the text <paramref name="entry"/>, then presses the return key.</summary>
    public static string? Type(Element root, string entry, string text)
    {
        var shown = ScreenText.Walk(root);
        var input = Find(shown.Where(s => s.Element is InputView), entry)?.Element as InputView;
        if (input == null && Find(shown, entry) is { } label)
        {
            // An entry without a placeholder is named by the text shown before it ("Email:").
            input = shown.Skip(shown.IndexOf(label)).FirstOrDefault(s => s.Element is InputView)?.Element as InputView;
        }
        if (input == null)
            return $"no visible entry \"{entry}\"";
        input.Text = text;
        if (input is Entry field)
            ((IEntry)field).Completed();
        return null;
    }

    static Shown? Find(IEnumerable<Shown> shown, string text)
    {
        // Later elements are drawn over earlier ones, so the last match is the one on top.
        var list = shown.ToList();
        return list.LastOrDefault(s => s.Text.Equals(text.Trim(), StringComparison.OrdinalIgnoreCase))
            ?? list.LastOrDefault(s => s.Text.Contains(text.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    // What the platform's gesture handler calls: runs the recognizer's Command and Tapped event.
    static readonly MethodInfo SendTapped = typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!;
}
