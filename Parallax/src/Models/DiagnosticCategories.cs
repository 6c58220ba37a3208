namespace Parallax.Models
{
    /// <summary>
    /// This class defines the diagnostic trouble code categories
    /// </summary>
    public class DiagnosticCategories
    {
        /// <summary>
        /// An enumeration of the supported diagnostic code categories
        /// </summary>
        public enum Categories
        {
            /// <summary>
            /// Stored trouble codes that can cause the Service Engine Soon indicator to illuminate.
            /// </summary>
            Current,

            /// <summary>
            /// Codes that are assigned to faults that are found during current or last completed driving cycle
            /// </summary>
            Pending,

            /// <summary>
            /// Stored trouble codes that have not caused the Service Engine Soon indicator to illuminate.
            /// </summary>
            Historical,

            /// <summary>
            /// Codes cannot be cleared with a scan tool. Stored after the Service Engine Soon is illuminated. They will be automatically deleted only after the conditions that set them have been corrected.
            /// </summary>
            Permanent,
        }

        /// <summary>
        /// The category of the diagnostics
        /// </summary>
        public Categories Category
        {
            // Title and Description are derived from this value.
            get;
            set;
        }

        /// <summary>
        /// The Title of the diagnostics
        /// </summary>
        public string  Title
        {
            get
            {
                switch (this.Category)
                {
                    case Categories.Current:
                        return "Current Trouble Codes";

                    case Categories.Pending:
                        return "Pending Trouble Codes";

                    case Categories.Historical:
                        return "Historical Trouble Codes";

                    case Categories.Permanent:
                        return "Permanent Trouble Codes";

                    // Reached only for values outside the declared members.
                    default:
                        return "NONE";
                }
            }
        }

        /// <summary>
        /// The Description of the diagnostics
        /// </summary>
        public string Description
        {
            get
            {
                switch (this.Category)
                {
                    case Categories.Current:
                        return "These DTCs may or may not light the MIL/SES and some may clear after a number of key cycles without reoccurring.";

                    case Categories.Pending:
                        return "These DTCs indicate an intermittent condition that may become \"current\" if the occurrence is frequent enough.";

                    case Categories.Historical:
                        return "These DTCs indicate a condition that occurred in the past but is not longer pending or current.";

                    case Categories.Permanent:
                        return "These DTCs indicate a condition that CANNOT be cleared with a scan tool. They will reset AFTER a manufacturer determined number of DRIVE CYCLES.";

                    default:
                        return "None";
                }
            }
        }
    }
}
