/*
 * Defines integer keys for layout measurements: values 0 to 9 name element sizes such as
 * scrollbar, footer, padding, button, tab and table row heights, and values from 1000 name window
 * and data frame sizes.
 */
namespace Pelvitix.Webframework {
    public class MeasureKey {
        public const int Scrollbar = 0;
        public const int FooterHeight = 1;
        public const int PaddingVertical = 2;
        public const int PaddingHorizontal = 3;
        public const int ButtonHeight = 4;
        public const int TabHeight = 5;
        public const int DataOffsetWidth = 6;
        public const int DataOffsetHeight = 7;
        public const int TableRowHeight = 8;
        public const int TableCaptionHeight = 9;

        /// <summary>
        /// The window and data frame keys start at 1000, apart from the element keys 0 to 9.
        /// </summary>
        public const int WidthWin = 1000;
        public const int HeightWin = 1001;
        public const int WidthDataFrame = 1002;
        public const int HeightDataFrame = 1003;
    } // class



}
