namespace Parallax
{
    /// <summary>
    /// Looks up an application resource (a colour from Resources/Styles/Colors.xaml, for example)
    /// by key in the App's merged resource dictionaries; null when the key or the App is missing.
    /// </summary>
    public static class ResourceHelper
    {
        public static object GetResource(string key)
        {
            if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out var value))
            {
                return value;
            }
            return null;
        }
    }
}
