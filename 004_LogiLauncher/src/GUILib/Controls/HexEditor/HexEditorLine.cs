/*
 * Renders one row of a hex editor: either a caption row showing a sector number, or a data row
 * built from a Segment of unmanaged memory. A data row is laid out as an eight-digit hex offset, a
 * gap, and the bytes as two-digit hex with wider gaps between subsections. When
 * DrawDataRepresentation is set, it adds another gap and one character per byte. Each layout keeps
 * two strings of equal length: the original text, and an overlay that is blank except where
 * SetModified has moved a byte's digits into it. Drawing one over the other shows changed bytes in
 * ModifiedBrush. Selection descriptors hold character indexes into these strings, and all
 * positions rely on HexEditorContainer's monospace CharSize and layout constants.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media;
using Common;
using System.Runtime.InteropServices;
using System.Globalization;
using System.Windows.Media.Effects;
using System.Text.RegularExpressions;

namespace GUILib.Controls.HexEditor
{
	public class HexEditorLine : Control
	{
		public static readonly DependencyProperty ModifiedBrushProperty;
		public static readonly DependencyProperty HexSelectionBrushProperty;
		public static readonly DependencyProperty DataSelectionBrushProperty;
		public static readonly DependencyProperty DrawDataRepresentationProperty;
		long __LineOffset;
		/// <summary>
		/// Records the DrawDataRepresentation value that the cached text and Width were last built
		/// for; OnRender compares it with the live property to decide whether to rebuild.
		/// </summary>
		bool __InternalDrawDataRepresentation;
		HexEditorElementDescriptor __SelectionStart;
		HexEditorElementDescriptor __SelectionEnd;
		Segment __Data;
		/// <summary>
		/// Text in Foreground; __FormattedTextModified below is drawn over it in ModifiedBrush, and
		/// its spaces leave this text visible.
		/// </summary>
		FormattedText __FormattedText;
		FormattedText __FormattedTextModified;
		FormattedText __CaptionText;
		/// <summary>
		/// Each original string and its Modified counterpart always have the same length, so one
		/// index addresses the same cell in both.
		/// </summary>
		string __OriginalText;
		string __OriginalTextWithData;
		string __ModifiedText;
		string __ModifiedTextWithData;
		Typeface __Typeface;
		bool __IsCaptionLine = false;
		int __BytesPerLine;
		/// <summary>
		/// Hex digits with all whitespace removed, stored by the first GetHexString call that finds
		/// it empty.
		/// </summary>
		string __HexString;

		/// <summary>
		/// Set on construction and after every text change, cleared after each render; the setter
		/// lets callers mark the line for repaint.
		/// </summary>
		bool __IsDirty;

		/// <summary>
		/// ModifiedBrush and DrawDataRepresentation have AffectsRender, so changing them repaints
		/// the line; the two selection brushes lack it, so changing only those does not repaint.
		/// </summary>
		static HexEditorLine()
		{
			// модификация схемы цветов
			FrameworkPropertyMetadata modifiedBrushPropertyMetadata = new FrameworkPropertyMetadata(Brushes.Red);
			modifiedBrushPropertyMetadata.AffectsRender = true;
			ModifiedBrushProperty = DependencyProperty.Register("ModifiedBrush", typeof(Brush), typeof(HexEditorLine), modifiedBrushPropertyMetadata);
			FrameworkPropertyMetadata hexSelectionBrushPropertyMetadata = new FrameworkPropertyMetadata(Brushes.LightSkyBlue);
			HexSelectionBrushProperty = DependencyProperty.Register("HexSelectionBrush", typeof(Brush), typeof(HexEditorLine), hexSelectionBrushPropertyMetadata);
			FrameworkPropertyMetadata dataSelectionBrushPropertyMetadata = new FrameworkPropertyMetadata(Brushes.LightBlue);
			DataSelectionBrushProperty = DependencyProperty.Register("DataSelectionBrush", typeof(Brush), typeof(HexEditorLine), dataSelectionBrushPropertyMetadata);
			//модификация поведения
			FrameworkPropertyMetadata drawDataRepresentationMetadata = new FrameworkPropertyMetadata(false);
			drawDataRepresentationMetadata.AffectsRender = true;
			DrawDataRepresentationProperty = DependencyProperty.Register("DrawDataRepresentation", typeof(bool), typeof(HexEditorLine), drawDataRepresentationMetadata);
		}

		/// <summary>
		/// Caption row: no Segment is stored, so the data-text paths must never run on this
		/// instance; bytesPerLine only sizes the row to match data rows.
		/// </summary>
		public HexEditorLine(long lineOffset, int bytesPerLine)
		{
			__IsCaptionLine = true;
			__LineOffset = lineOffset;
			__Typeface = new Typeface("Courier New");
			__BytesPerLine = bytesPerLine;
			__InternalDrawDataRepresentation = DrawDataRepresentation;
			__IsDirty = true;
			// The width is the character count times the shared monospace cell width, so rows line
			// up in columns.
			this.Height = HexEditorContainer.CharSize.Height;
			this.Width = GetCharElementsCount() * HexEditorContainer.CharSize.Width;
			this.Focusable = false;
			this.HorizontalAlignment = HorizontalAlignment.Left;
		}

		public HexEditorLine(long lineOffset, Segment data)
		{
			__IsCaptionLine = false;
			__LineOffset = lineOffset;
			__Data = data;
			__Typeface = new Typeface("Courier New");
			// The byte count comes from the segment, so a shorter segment produces a narrower row.
			__BytesPerLine = (int)data.Size;
			__InternalDrawDataRepresentation = DrawDataRepresentation;
			__IsDirty = true;
			__SelectionStart = null;
			__SelectionEnd = null;
			this.Height = HexEditorContainer.CharSize.Height;
			this.Width = GetCharElementsCount() * HexEditorContainer.CharSize.Width;
			this.Focusable = false;
			this.HorizontalAlignment = HorizontalAlignment.Left;
		}

		#region Public Properties
		public bool IsDirty
		{
			get { return __IsDirty; }
			set { __IsDirty = value; }
		}
		public bool IsCaptionLine { get { return __IsCaptionLine; } }

		public Brush ModifiedBrush
		{
			get { return (Brush)GetValue(ModifiedBrushProperty); }
			set { SetValue(ModifiedBrushProperty, value); }
		}

		public Brush HexSelectionBrush
		{
			get { return (Brush)GetValue(HexSelectionBrushProperty); }
			set { SetValue(HexSelectionBrushProperty, value); }
		}

		public Brush DataSelectionBrush
		{
			get { return (Brush)GetValue(DataSelectionBrushProperty); }
			set { SetValue(DataSelectionBrushProperty, value); }
		}

		public bool DrawDataRepresentation
		{
			get { return (bool)GetValue(DrawDataRepresentationProperty); }
			set { SetValue(DrawDataRepresentationProperty, value); }
		}

		public string HexString
		{
			get
			{
				// Filled lazily by GetHexString, which also builds the spaced string but keeps
				// only the stripped copy; an empty segment leaves it empty, so it is rebuilt on
				// every access.
				if (string.IsNullOrEmpty(__HexString))
				{
					GetHexString();
				}
				return __HexString;
			}
		}

		/// <summary>
		/// True once any overlay cell is non-blank; before the text is built the overlay is null,
		/// which also reads as false, and reverting every byte makes it false again.
		/// </summary>
		public bool IsModified { get { return !string.IsNullOrWhiteSpace(__ModifiedText); } }
		#endregion

		protected override void OnRender(DrawingContext drawingContext)
		{
			Point p = new Point(0.0, 0.0);
			if (__IsCaptionLine)
			{
				// The caption is rebuilt when it is missing or the flag has changed, because its
				// padding depends on the row's character count.
				if (__CaptionText == null || __InternalDrawDataRepresentation != DrawDataRepresentation)
					CreateCaptionText();
				drawingContext.DrawRoundedRectangle(Background, null, new Rect(p, new Size(GetCharElementsCount() * HexEditorContainer.CharSize.Width, HexEditorContainer.CharSize.Height)), 3.5, 3.5);
				drawingContext.DrawText(__CaptionText, p);

				__IsDirty = false;
				return;
			}
			drawingContext.DrawRectangle(Background, null, new Rect(RenderSize));
			// The strings are built on the first render or the first SetModified, whichever comes
			// first.
			if(__FormattedText == null || __FormattedTextModified == null)
				CreateTextObjects();
			// Switching the character column selects the other string pair and recomputes Width.
			if (__InternalDrawDataRepresentation != DrawDataRepresentation)
				CreateAllFormattedText();
			if (__SelectionStart != null && __SelectionEnd != null)
			{
				// подсвечивание Hex-области
				int hexSelectionStartIndex = __SelectionStart.HexSelectionStart;
				// The selection is inclusive at both ends, hence the +1; for example, start 10 and
				// end 11 highlight the two digits of one byte.
				int selectionLength = (__SelectionEnd.HexSelectionEnd - hexSelectionStartIndex) + 1;
				Geometry hexHighlightGeometry = __FormattedText.BuildHighlightGeometry(p, hexSelectionStartIndex, selectionLength);
				drawingContext.DrawGeometry(HexSelectionBrush, null, hexHighlightGeometry);

				// подсвечивание DATA-области
				if (DrawDataRepresentation)
				{
					int dataSelectionStartIndex = __SelectionStart.DataSelectionStart;
					selectionLength = (__SelectionEnd.DataSelectionEnd - dataSelectionStartIndex) + 1;
					// The overlay has the same length and layout as the original, so the same
					// indexes highlight the character column.
					Geometry dataHighlightGeometry = __FormattedTextModified.BuildHighlightGeometry(p, dataSelectionStartIndex, selectionLength);
					drawingContext.DrawGeometry(DataSelectionBrush, null, dataHighlightGeometry);
				}
			}

			// The original is drawn first and the overlay second, so overlay digits land exactly
			// where the original holds spaces.
			drawingContext.DrawText(__FormattedText, p);
			drawingContext.DrawText(__FormattedTextModified, p);

			__IsDirty = false;
		}

		private void CreateTextObjects()
		{
			// Rebuilding from memory discards every earlier SetModified mark, because the overlays
			// are refilled with spaces.
			__OriginalText = "";
			// добавляем смещение в байтах
			__OriginalText += GetLineOffsetString();
			// добавляем разделитель
			__OriginalText += GetSectionOffsetString();
			// добавляем HEX-данные в строку
			__OriginalText += GetHexString();
			__OriginalTextWithData = __OriginalText;
			// добавляем разделитель #2
			__OriginalTextWithData += GetSectionOffsetString();
			__OriginalTextWithData += GetDataString();
			// текст для модифицированных значений
			__ModifiedText = "";
			// The overlay must match the original character for character so that the overdraw and
			// highlight positions coincide.
			for (int i = 0; i < __OriginalText.Length; i++)
			{
				__ModifiedText += " ";
			}
			// текст для модицицированных значений #2
			__ModifiedTextWithData = "";
			for (int i = 0; i < __OriginalTextWithData.Length; i++)
			{
				__ModifiedTextWithData += " ";
			}

			CreateAllFormattedText();
		}

		private void CreateAllFormattedText()
		{
			if (DrawDataRepresentation)
			{
				__FormattedText = new FormattedText(__OriginalTextWithData, CultureInfo.CurrentCulture, this.FlowDirection, __Typeface, 14, Foreground);
				__FormattedTextModified = new FormattedText(__ModifiedTextWithData, CultureInfo.CurrentCulture, this.FlowDirection, __Typeface, 14, ModifiedBrush);
			}
			else
			{
				__FormattedText = new FormattedText(__OriginalText, CultureInfo.CurrentCulture, this.FlowDirection, __Typeface, 14, Foreground);
				__FormattedTextModified = new FormattedText(__ModifiedText, CultureInfo.CurrentCulture, this.FlowDirection, __Typeface, 14, ModifiedBrush);
			}
			// Width follows the chosen string pair, so toggling the character column resizes the
			// row.
			this.Width = GetCharElementsCount() * HexEditorContainer.CharSize.Width;
		}

		private void CreateCaptionText()
		{
			__CaptionText = new FormattedText(GetSectorCaptionString(), CultureInfo.CurrentCulture, this.FlowDirection, __Typeface, 14, Foreground);
		}

		private string GetLineOffsetString()
		{
			// The offset is printed as at least eight uppercase hex digits; for example, 512 gives
			// 00000200.
			string lineOffset = string.Format("{0:X8}", this.__LineOffset);
			return lineOffset;
		}

		private string GetSectionOffsetString()
		{
			string retVal = "";
			for (int i = 0; i < HexEditorContainer.SectionOffset; i++)
			{
				retVal += " ";
			}
			return retVal;
		}

		private string GetSubsectionOffsetString()
		{
			string retVal = "";
			for (int i = 0; i < HexEditorContainer.SubsectionOffset; i++)
			{
				retVal += " ";
			}
			return retVal;
		}

		private string GetHexString()
		{
			string retVal = "";
			for (int i = 0; i < (int)__Data.Size; i++)
			{
				// Byte 0 has no separator, every BytesPerSubsection-th byte is preceded by the
				// wider subsection gap, and the other bytes by one space; with a 4-byte
				// subsection, bytes 0 to 3 read "AA BB CC DD" and byte 4 follows after
				// SubsectionOffset spaces.
				if (i > 0 && i % HexEditorContainer.BytesPerSubsection == 0)
				{
					retVal += GetSubsectionOffsetString();
				}
				else if (i > 0)
				{
					retVal += " ";
				}
				// Reads byte i directly through the segment's unmanaged pointer, so that memory
				// must stay valid for as long as the line can render.
				retVal += string.Format("{0:X2}", Marshal.ReadByte(__Data.Data, i));
			}
			// Only the first call stores the stripped copy; later calls leave __HexString
			// unchanged.
			if (string.IsNullOrEmpty(__HexString))
			{
				__HexString = Regex.Replace(retVal, @"\s", "");
			}
			return retVal;
		}

		private string GetDataString()
		{
			string retVal = "";
			for (int i = 0; i < (int)__Data.Size; i++)
			{
				retVal += ByteToChar(Marshal.ReadByte(__Data.Data, i));
			}
			return retVal;
		}

		private string GetSectorCaptionString()
		{
			string retVal = "    ";
			// Assumes 512-byte sectors, so offset 1024 gives "Sector #2"; the text is then padded
			// with spaces to the row's character count.
			retVal += string.Format("Sector #{0}", this.__LineOffset / 512);
			for (int totalCharCount = GetCharElementsCount(), i = retVal.Length; i < totalCharCount; i++)
			{
				retVal += " ";
			}
			return retVal;
		}

		#region Helper Methods
		/// <summary>
		/// Counts monospace cells and must agree with the strings the builders produce. For
		/// example, three bytes within one subsection take 2+1+2+1+2 = 8 hex cells, and the
		/// character column adds SectionOffset plus one cell per byte.
		/// </summary>
		private int GetCharElementsCount()
		{
			int retVal = 0;
			// "Seek" + смещение
			retVal += HexEditorContainer.OffsetSectionSize;
			retVal += HexEditorContainer.SectionOffset;
			// "HEX" секция
			for (int i = 0; i < __BytesPerLine; i++)
			{
				if (i > 0 && i % HexEditorContainer.BytesPerSubsection == 0)
				{
					// добавляем смещение
					retVal += HexEditorContainer.SubsectionOffset;
				}
				else if (i > 0)
				{
					// межбайтовый пробел
					retVal += 1;
				}
				// byte
				retVal += 2;
			}
			if (DrawDataRepresentation)
			{
				// "DATA" секция
				// смещение перед "DATA" секцией
				retVal += HexEditorContainer.SectionOffset;
				// сами данные
				retVal += __BytesPerLine;
			}
			// Every text rebuild ends here through the Width update, which marks the cached text
			// as matching the current flag.
			__InternalDrawDataRepresentation = DrawDataRepresentation;
			return retVal;
		}

		private char ByteToChar(byte b)
		{
			// The soft hyphen 0xAD, the control bytes 0x00 to 0x1F and the bytes 0x7F to 0x9F show
			// as '.'; every other byte maps to the character with the same code, which is Latin-1.
			if (b == 0xAD)
			{
				return (char)((byte)'.');
			}
			if (b <= 0x1F || (b > 0x7E && b < 0xA0))
			{
				return (char)((byte)'.');
			}
			else
				return (char)b;
		}
		#endregion

		/// <summary>
		/// Descriptors are not ordered or checked here; the start must come at or before the end
		/// for the inclusive length in OnRender to be positive.
		/// </summary>
		public void SelectRange(HexEditorElementDescriptor selectionStart, HexEditorElementDescriptor selectionEnd)
		{
			__SelectionStart = selectionStart;
			__SelectionEnd = selectionEnd;
			InvalidateVisual();
		}

		public void SelectElement(HexEditorElementDescriptor elementDescriptor)
		{
			__SelectionStart = elementDescriptor;
			__SelectionEnd = elementDescriptor;
			InvalidateVisual();
		}

		public void ClearSelection()
		{
			__SelectionStart = null;
			__SelectionEnd = null;
			InvalidateVisual();
		}

		/// <summary>
		/// Moves one byte's hex digits, and its character in the with-data strings, between the
		/// original and the overlay. When modified is true they go to the overlay and draw in
		/// ModifiedBrush; otherwise they return to the original. The digits are re-read from
		/// memory, so they show whatever the byte holds now. Every string keeps its length, so
		/// other indexes stay valid.
		/// </summary>
		public void SetModified(HexEditorElementDescriptor descriptor, bool modified)
		{
			if(__FormattedText == null || __FormattedTextModified == null)
				CreateTextObjects();
			string hexString = string.Format("{0:X2}", Marshal.ReadByte(__Data.Data, descriptor.ByteNumber));
			string dataString = "";
			dataString += ByteToChar(Marshal.ReadByte(__Data.Data, descriptor.ByteNumber));
			if (modified)
			{
				// оригинальный текст с изм-ми (без данных)
				__OriginalText = __OriginalText.Remove(descriptor.HexSelectionStart, 2);
				__OriginalText = __OriginalText.Insert(descriptor.HexSelectionStart, "  ");
				// модифицированный текст (без данных)
				__ModifiedText = __ModifiedText.Remove(descriptor.HexSelectionStart, 2);
				__ModifiedText = __ModifiedText.Insert(descriptor.HexSelectionStart, hexString);
				// оригинальный текст с изм-ми (с данными)
				__OriginalTextWithData = __OriginalTextWithData.Remove(descriptor.HexSelectionStart, 2);
				__OriginalTextWithData = __OriginalTextWithData.Insert(descriptor.HexSelectionStart, "  ");
				// DataSelectionStart applies only to the with-data strings, because the pair
				// without data has no character column.
				__OriginalTextWithData = __OriginalTextWithData.Remove(descriptor.DataSelectionStart, 1);
				__OriginalTextWithData = __OriginalTextWithData.Insert(descriptor.DataSelectionStart, " ");

				// модифицированный текст (с данными)
				__ModifiedTextWithData = __ModifiedTextWithData.Remove(descriptor.HexSelectionStart, 2);
				__ModifiedTextWithData = __ModifiedTextWithData.Insert(descriptor.HexSelectionStart, hexString);
				__ModifiedTextWithData = __ModifiedTextWithData.Remove(descriptor.DataSelectionStart, 1);
				__ModifiedTextWithData = __ModifiedTextWithData.Insert(descriptor.DataSelectionStart, dataString);
			}
			else
			{
				// оригинальный текст с изм-ми (без данных)
				__OriginalText = __OriginalText.Remove(descriptor.HexSelectionStart, 2);
				__OriginalText = __OriginalText.Insert(descriptor.HexSelectionStart, hexString);
				// модифицированный текст (без данных)
				__ModifiedText = __ModifiedText.Remove(descriptor.HexSelectionStart, 2);
				__ModifiedText = __ModifiedText.Insert(descriptor.HexSelectionStart, "  ");

				// оригинальный текст с изм-ми (с данными)
				__OriginalTextWithData = __OriginalTextWithData.Remove(descriptor.HexSelectionStart, 2);
				__OriginalTextWithData = __OriginalTextWithData.Insert(descriptor.HexSelectionStart, hexString);
				__OriginalTextWithData = __OriginalTextWithData.Remove(descriptor.DataSelectionStart, 1);
				__OriginalTextWithData = __OriginalTextWithData.Insert(descriptor.DataSelectionStart, dataString);
				// модифицированный текст (с данными)
				__ModifiedTextWithData = __ModifiedTextWithData.Remove(descriptor.HexSelectionStart, 2);
				__ModifiedTextWithData = __ModifiedTextWithData.Insert(descriptor.HexSelectionStart, "  ");
				__ModifiedTextWithData = __ModifiedTextWithData.Remove(descriptor.DataSelectionStart, 1);
				__ModifiedTextWithData = __ModifiedTextWithData.Insert(descriptor.DataSelectionStart, " ");
			}
			// The recreated text shows the change the next time the line renders.
			CreateAllFormattedText();
		}
	}
}
