using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace GUILib.Controls.HexEditor
{
    /// <summary>
    /// The layout of the hex editor's lines: an 8-digit offset, a gap, the bytes in groups of 8 with a gap between
    /// groups, a gap, then the characters; all in 14-point Courier New, whose character cell is CharSize.
    /// </summary>
    public static class HexEditorContainer
    {
        public const double FontSize = 14;
        public static int OffsetSectionSize = 8;
        public static int SectionOffset = 3;
        public static int SubsectionOffset = 2;
        public static int BytesPerSubsection = 8;

        static Size __CharSize = Size.Empty;

        public static Size CharSize
        {
            get
            {
                if (__CharSize.IsEmpty)
                {
                    var text = new FormattedText("0", CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                        new Typeface("Courier New"), FontSize, Brushes.Black, 1.0);
                    __CharSize = new Size(text.WidthIncludingTrailingWhitespace, text.Height);
                }
                return __CharSize;
            }
        }
    }

    /// <summary>
    /// One byte of a hex editor line: its index in the line's data and where its two hex digits and its character stand
    /// (the ends are inclusive).
    /// </summary>
    public class HexEditorElementDescriptor
    {
        public HexEditorElementDescriptor(int byteNumber, int hexSelectionStart, int dataSelectionStart)
        {
            ByteNumber = byteNumber;
            HexSelectionStart = hexSelectionStart;
            HexSelectionEnd = hexSelectionStart + 1;
            DataSelectionStart = dataSelectionStart;
            DataSelectionEnd = dataSelectionStart;
        }

        public int ByteNumber { get; private set; }
        public int HexSelectionStart { get; private set; }
        public int HexSelectionEnd { get; private set; }
        public int DataSelectionStart { get; private set; }
        public int DataSelectionEnd { get; private set; }
    }
}
