/*
 * Holds the highlight options as read-write properties with starting values, and derives
 * IsLineMode from Styles instead of storing it.
 */
using System.Drawing;

namespace HighLightActiveCellsRC
{
    public class HLSettings
    {
        #region Properties

        /// <summary>
        /// Starts as the RGB value 240, 189, 107 until Colors is assigned.
        /// </summary>
        private Color backingHighlightColor = Color.FromArgb(240, 189, 107);

        public Color Colors
        {
            get { return backingHighlightColor; }
            set { backingHighlightColor = value; }
        }

        /// <summary>
        /// Has no initializer, so Styles starts at the enum's zero value.
        /// </summary>
        private HLStyles backingStyles;

        public HLStyles Styles
        {
            get { return backingStyles; }
            set { backingStyles = value; }
        }

        /// <summary>
        /// The setter does no range check, so zero or negative thickness is stored as given.
        /// </summary>
        private int backingThickness = 2;

        public int Thickness
        {
            get { return backingThickness; }
            set { backingThickness = value; }
        }

        /// <summary>
        /// Starts at 40, and the setter stores any integer without clamping.
        /// </summary>
        private int backingTransparency = 40;

        public int Transparency
        {
            get { return backingTransparency; }
            set { backingTransparency = value; }
        }

        private bool backingIsQuick = false;

        public bool IsQuickMode
        {
            get { return backingIsQuick; }
            set { backingIsQuick = value; }
        }

        public bool IsLineMode
        {
            get
            {
                // Fill and any unlisted value, including an undefined enum value, reach a false
                // result; the four border and dash styles return true.
                switch (Styles)
                {
                    case HLStyles.Fill:
                        return false;
                    case HLStyles.Border:
                    case HLStyles.Dash:
                    case HLStyles.DotDash:
                    case HLStyles.DotDotDash:
                        return true;
                }

                return false;
            }
        }

        private bool backingIsAutoStart = false;

        public bool AutoStartNextTime
        {
            get { return backingIsAutoStart; }
            set { backingIsAutoStart = value; }
        }

        /// <summary>
        /// Like AutoStartNextTime, this flag starts false and is only stored here.
        /// </summary>
        private bool backingOpenReportBeforeClose = false;

        public bool OpenedStatusBeforeCloseWbk
        {
            get { return backingOpenReportBeforeClose; }
            set { backingOpenReportBeforeClose = value; }
        }

        #endregion
    }
}
