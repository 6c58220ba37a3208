// Stands in for CommunityToolkit.Maui's Expander (CommunityToolkit.Maui package, not served here),
// with the members GaugeView.xaml sets: the Header is always shown and a tap on it shows or hides
// the Content below it; IsExpanded binds both ways.
namespace CommunityToolkit.Maui.Views
{
    public class Expander : ContentView
    {
        public static readonly BindableProperty HeaderProperty =
            BindableProperty.Create(nameof(Header), typeof(View), typeof(Expander), null, propertyChanged: (b, o, n) => ((Expander)b).Arrange());

        public static readonly BindableProperty IsExpandedProperty =
            BindableProperty.Create(nameof(IsExpanded), typeof(bool), typeof(Expander), false, BindingMode.TwoWay, propertyChanged: (b, o, n) => ((Expander)b).Arrange());

        // What the view shows: the header over the content.
        readonly VerticalStackLayout _layout = new();
        View _content;

        public View Header
        {
            get => (View)GetValue(HeaderProperty);
            set => SetValue(HeaderProperty, value);
        }

        public bool IsExpanded
        {
            get => (bool)GetValue(IsExpandedProperty);
            set => SetValue(IsExpandedProperty, value);
        }

        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            if (propertyName == ContentProperty.PropertyName && Content != _layout)
            {
                _content = Content;
                Arrange();
            }
        }

        void Arrange()
        {
            if (Header != null && !_layout.Contains(Header))
            {
                Header.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => IsExpanded = !IsExpanded) });
                _layout.Insert(0, Header);
            }
            if (_content != null && !_layout.Contains(_content))
                _layout.Add(_content);
            if (_content != null)
                _content.IsVisible = IsExpanded;
            Content = _layout;
        }
    }
}
