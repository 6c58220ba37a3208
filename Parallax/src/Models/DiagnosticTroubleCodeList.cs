namespace Parallax.Models
{
    using System.Collections.ObjectModel;

    /// <summary>
    /// A group of diagnostic trouble codes sharing one category
    /// </summary>
    public class DiagnosticTroubleCodeList : ObservableCollection<DiagnosticTroubleCode>
    {
        /// <summary>
        /// The heading of the group
        /// </summary>
        public string Heading { get; set; }

        /// <summary>
        /// The description of the group
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// The trouble codes in the group
        /// </summary>
        public ObservableCollection<DiagnosticTroubleCode> DiagnosticTroubleCodes
        {
            // Exposes the collection itself so bindings can address the group and its items
            // through one property.
            get { return this; }
        }

        /// <summary>
        /// Add a new trouble code to the collection
        /// </summary>
        /// <param name="dtc">The trouble code to Add</param>
        public void AddDTC(DiagnosticTroubleCode dtc)
        {
            // The first code sets the group heading; later codes are added only when their
            // category title matches it, and others are silently dropped.
            if (string.IsNullOrEmpty(this.Heading) || this.Heading.Equals(dtc.Category.Title))
            {
                if (string.IsNullOrEmpty(this.Heading))
                {
                    this.Heading = dtc.Category.Title;
                    this.Description = dtc.Category.Description;

                    // Heading and Description are plain properties, so changes are announced
                    // explicitly and marshalled to the UI thread.
                    Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() =>
                    {
                        this.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("Heading"));
                        this.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("Description"));
                    });
                }

                this.Add(dtc);
            }
        }
    }
}
