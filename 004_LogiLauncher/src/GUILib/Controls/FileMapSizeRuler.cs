/*
 * Draws a horizontal ruler that labels positions across its width with sector numbers from 0 up to
 * the maximum given to SetMaximumSector. OnRender marks both ends, then DrawCenterLine recursively
 * bisects the width, adding a tick and caption at each midpoint while each half is at least 96
 * units wide and the part count does not exceed the maximum sector. DrawSectorCaption turns a
 * tick's part number into a sector value by integer division of the maximum.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Common;

namespace GUILib.Controls
{
	public class FileMapSizeRuler : Control
	{
		/// <summary>
		/// Upper value of the scale; while it is 0, every midpoint tick is suppressed because
		/// partCount 2 already exceeds it.
		/// </summary>
		long __MaxSector;
		Pen __DrawPen;
		Typeface __TextTypeface;

		static FileMapSizeRuler()
		{
			DefaultStyleKeyProperty.OverrideMetadata(typeof(FileMapSizeRuler), new FrameworkPropertyMetadata(typeof(FileMapSizeRuler)));
		}

		public FileMapSizeRuler()
			: base()
		{
			__DrawPen = new Pen(Brushes.Black, 1);
			__TextTypeface = new Typeface("Verdana");
			VerticalAlignment = System.Windows.VerticalAlignment.Bottom;
			VerticalContentAlignment = System.Windows.VerticalAlignment.Bottom;
			MaxWidth = 2048;
			// Aliased edges keep the one-unit tick lines crisp instead of blending them across
			// pixels.
			SetValue(RenderOptions.EdgeModeProperty, EdgeMode.Aliased);
		}

		public void SetMaximumSector(long maxSector)
		{
			__MaxSector = maxSector;
			// Redraws with the new range; nothing else triggers a repaint when the maximum
			// changes.
			this.InvalidateVisual();
		}

		protected override void OnRender(DrawingContext drawingContext)
		{
			double height = this.ActualHeight;
			double captionStart = height - 5;
			double start = 1;
			double end = this.ActualWidth;

			drawingContext.DrawLine(__DrawPen, new Point(start, height), new Point(start, captionStart));
			// The left caption is part 0 of 1, which maps to sector 0; the right end is part 1 of
			// 1, which maps to the full maximum.
			DrawSectorCaption(drawingContext, 0, 0, 1);
			drawingContext.DrawLine(__DrawPen, new Point(end, height), new Point(end, captionStart));
			DrawSectorCaption(drawingContext, end, 1, 1);
			DrawCenterLine(drawingContext, start, end);

			base.OnRender(drawingContext);
		}

		private void DrawCenterLine(DrawingContext drawingContext, double start, double end, uint partCount = 2)
		{
			if ((end - start) / 2 < 96)
				return;
			if (partCount > this.__MaxSector)
				return;

			double height = this.ActualHeight;
			double captionStart = height - 5;

			double line = start + (end - start) / 2;
			// Example with width 800 and maximum 1000: start 1 and end 800 give a midpoint of
			// 400.5, and round(400.5/800*2) = 1 gives caption 500. The next level puts a tick at
			// 200.75 with 4 parts, part 1, caption 250. At 8 parts the tick sits at 100.875,
			// caption 125. The recursion then stops because the half-width is 49.9.
			uint partNumber = (uint)Math.Round(line / this.ActualWidth * partCount);
			drawingContext.DrawLine(__DrawPen, new Point(line, height), new Point(line, captionStart));
			DrawSectorCaption(drawingContext, line, partNumber, partCount);

			DrawCenterLine(drawingContext, start, line, partCount * 2);
			DrawCenterLine(drawingContext, line, end, partCount * 2);
		}

		private void DrawSectorCaption(DrawingContext drawingContext, double centeredAtX, uint partNumber, uint partCount)
		{
			long sectorNumber = 0;
			if (partNumber > 0)
			{
				// Integer division truncates: maximum 1000 over 16 parts gives 62, so part 1 is
				// labelled 62 and not 62.5.
				long packSize = __MaxSector / partCount;
				sectorNumber = packSize * partNumber;
			}

			FormattedText text = new FormattedText(sectorNumber.ToString("N0"), System.Globalization.CultureInfo.CurrentCulture,
				this.FlowDirection, __TextTypeface, 10, Brushes.Black);
			double x = centeredAtX - (text.Width / 2);
			// Captions are centered on their tick. One that would start left of zero is moved to
			// zero, except the caption centered exactly at zero.
			if (x < 0 && centeredAtX != 0)
				x = 0;
			// A negative y draws the text slightly above the control's top edge.
			double y = -4;
			drawingContext.DrawText(text, new Point(x, y));
		}
	}
}
