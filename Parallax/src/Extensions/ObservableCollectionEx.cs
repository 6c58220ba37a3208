using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace Parallax.Extensions
{
    /// <summary>
    /// An ObservableCollection whose change notifications can be held back while many items are
    /// added or removed; turning SuppressNotification off raises one Reset for all of them.
    /// </summary>
    public class ObservableCollectionEx<T> : ObservableCollection<T>
    {
        private bool _suppressNotification;

        public bool SuppressNotification
        {
            get => _suppressNotification;
            set
            {
                _suppressNotification = value;
                if (!_suppressNotification)
                {
                    OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
                }
            }
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (!_suppressNotification)
            {
                base.OnCollectionChanged(e);
            }
        }
    }
}
