/*
 * Draws a one-line header for the hex editor in a fixed-width font: an offset caption, the
 * two-digit hex index of each byte column, and optionally a data caption. OnRender builds the text
 * with the same spacing rules that GetCharElementsCount counts. It then sizes the control to that
 * many character cells of HexEditorContainer.CharSize, so the header lines up with the rows below
 * it. Both properties use AffectsRender, so changing either one runs OnRender again and resizes
 * the control.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GUILib;

namespace GUILib.Controls.HexEditor
{
    public class HexEditorOffsetCaptionLine : Control
    {
        #region Dependency properties
        public static readonly DependencyProperty DrawDataRepresentationProperty;
        public static readonly DependencyProperty BytesPerLineProperty;
        #endregion

        #region Dependency properties initialization
        static HexEditorOffsetCaptionLine()
        {
			// DrawDataRepresentation defaults to true and BytesPerLine to 16.
			FrameworkPropertyMetadata metadataDrawDataRepresentation = new FrameworkPropertyMetadata(true);
			metadataDrawDataRepresentation.AffectsRender = true;
			DrawDataRepresentationProperty = DependencyProperty.Register("DrawDataRepresentation",
				typeof(bool), typeof(HexEditorOffsetCaptionLine), metadataDrawDataRepresentation);

			FrameworkPropertyMetadata metadataBytesPerLineProperty = new FrameworkPropertyMetadata((byte)16);
			metadataBytesPerLineProperty.AffectsRender = true;
			BytesPerLineProperty = DependencyProperty.Register("BytesPerLine",
				typeof(byte), typeof(HexEditorOffsetCaptionLine), metadataBytesPerLineProperty);
        }
		
		#endregion
		
		
        public HexEditorOffsetCaptionLine()
            : base()
        {
            // The control is one character cell tall; its width is set in OnRender once the
            // caption layout is known.
            this.Height = HexEditorContainer.CharSize.Height;
        }


        public bool DrawDataRepresentation
        {
            get
            {
                return (bool)GetValue(DrawDataRepresentationProperty);
            }
            set
            {
                SetValue(DrawDataRepresentationProperty, value);
            }
        }

        public byte BytesPerLine
        {
            get
            {
                return (byte)GetValue(BytesPerLineProperty);
            }
            set
            {
                SetValue(BytesPerLineProperty, value);
            }
        }




        #region Control methods override
        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
   
			String offset_caption = MiscUtils.StringResource("HexEditor_Caption_Offset");
            String ascii_caption = MiscUtils.StringResource("HexEditor_Caption_Data");
			
            String caption = "";
			caption += offset_caption;
			
			int i;
            // Pads the offset caption with spaces up to OffsetSectionSize + SectionOffset
            // characters; a caption already that long gets no padding and is not cut.
            for (i = offset_caption.Length; i < HexEditorContainer.OffsetSectionSize + HexEditorContainer.SectionOffset; i++)
			{
                caption += " ";
            }

            // Column indices are two uppercase hex digits with one space between them and two
            // spaces where a new subsection starts; with 4 bytes per line and a subsection size of
            // 2 this gives "00 01  02 03".
            for (i = 0; i < BytesPerLine; i++)
			{
                if (i > 0 && i % HexEditorContainer.BytesPerSubsection == 0) {
                    caption += "  ";
                }
                else if (i > 0)
				{
                    caption += " ";
                }
                caption += String.Format("{0:X2}", i);
            }

            if (DrawDataRepresentation) {
                for (i = 0; i < HexEditorContainer.SectionOffset; i++)
				{
                    caption += " ";
                }
				
                caption += ascii_caption;

                // Pads the data caption to BytesPerLine characters, since the data column has one
                // character per byte.
                for (i = ascii_caption.Length; i < BytesPerLine; i++)
				{
                    caption += " ";
                }
            }
						
			
            FormattedText text = new FormattedText(caption, System.Globalization.CultureInfo.CurrentCulture, this.FlowDirection,
				new Typeface("Courier New"), 14, this.Foreground);
				
            // the control MUST be reevaluated before render in case of FontSize\BytesPerLine\DrawDataRepresentation properties changed
            drawingContext.DrawRectangle(Background, null, new Rect(RenderSize)); 
            drawingContext.DrawText(text, new Point(0, 0)); 

            // Width is counted in character cells rather than measured from the FormattedText, and
            // is recomputed on every render so it follows BytesPerLine and DrawDataRepresentation.
            this.Width = GetCharElementsCount() * HexEditorContainer.CharSize.Width;
            
        }

        /// <summary>
        /// Counts the header's character cells using OnRender's layout: offset section plus gap,
        /// then two cells per byte, with one separator cell between bytes or SubsectionOffset cells
        /// at a subsection start, then a gap and one cell per byte when the data column is shown.
        /// With 4 bytes per line and subsection size 2, the byte part is
        /// 2+1+2+SubsectionOffset+2+1+2 cells.
        /// </summary>
        private int GetCharElementsCount()
        {
            int result = 0;

            result += HexEditorContainer.OffsetSectionSize;
            result += HexEditorContainer.SectionOffset;
            for (int i = 0; i < BytesPerLine; ++i)
            {
                if (i > 0 && i % HexEditorContainer.BytesPerSubsection == 0)
                {
                    result += HexEditorContainer.SubsectionOffset;
                }
                else if (i > 0)
                {
                    result += 1;
                }
                result += 2;
            }
            if (DrawDataRepresentation)
            {
                result += HexEditorContainer.SectionOffset;
                result += BytesPerLine;
            }

            return result;
        }
        #endregion
    }
}
