/*
 * Windows Forms control that shows a graph rendered by a native object from LLHelpers.dll.
 * InitGraph creates that object once at the control's size and wraps its pixel buffer in a Bitmap.
 * A resize resizes the native graph and wraps the buffer again, and every paint calls DoAllJobs
 * before copying the bitmap to the screen. When ShowMousePointer is on, mouse moves draw a small
 * triangle marker above the hovered column. A click on a column with data raises MouseDataClick
 * with the block address and timeout the native graph reports for that x position. The finalizer
 * frees the native handle.
 */
namespace GUILib
{
    using System;
    using System.Runtime.InteropServices;
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;
    using System.Drawing.Imaging;
    using System.Threading;
    using System.Runtime.InteropServices.ComTypes;



    public class ScanGraph : Control
    {
        /// <summary>
        /// Native entry points; each call that takes a graph argument needs the handle returned by
        /// CreateQuickGraph.
        /// </summary>
        [DllImport("LLHelpers.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr CreateQuickGraph(int width, int height, int blocks_int_bar);
        [DllImport("LLHelpers.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void DeleteQuickGraph(IntPtr graph);
        [DllImport("LLHelpers.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void SetNumberGroupSeparator(IntPtr graph, string separator);
        [DllImport("LLHelpers.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr GetBitmapPointer(IntPtr graph, out int width, out int height);
        [DllImport("LLHelpers.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void ResizeQuickGraph(IntPtr graph, int newWidth, int newHeight, out int finalWidth, out int finalHeight);
        [DllImport("LLHelpers.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern void GetDataFromX(IntPtr graph, int x, out Int64 lba, out int timeout_ms);
        [DllImport("LLHelpers.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern void GetGraphDrawingRect(IntPtr graph, out int x, out int y, out int width, out int height);
        [DllImport("LLHelpers.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void DoAllJobs();

        private System.ComponentModel.IContainer components;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }

        #region Public Events
        public event EventHandler<ResizeEventArgs> ResizeEvent;

        public event EventHandler<GraphRecordArgs> MouseDataClick;
        #endregion
        #region Fields
        /// <summary>
        /// Grey with alpha 192, so the pointer marker is partly transparent over the graph.
        /// </summary>
        Brush PointerBrush = new SolidBrush(Color.FromArgb(192, 170, 170, 170));
        /// <summary>
        /// Stays zero until InitGraph runs; OnSizeChanged, UpdateDrawingRegion and the mouse code
        /// check it before calling into the native graph.
        /// </summary>
        IntPtr __QuickGraphHandle = IntPtr.Zero;
        private Bitmap __GraphBitmap;
        /// <summary>
        /// The area in client pixels where the native graph plots data; mouse positions outside it
        /// get no marker and no click event.
        /// </summary>
        private Rectangle __DrawingRegion = new Rectangle();
        private bool __MousePointerVisible = false;
        private int __MousePointerX;
        private bool __Initialized = false;

        #endregion

        public ScanGraph()
        {
            InitializeComponent();
            // Paints go to an off-screen buffer first, and together with the empty
            // OnPaintBackground each frame is drawn in one pass.
            DoubleBuffered = true;
        }

        /// <summary>
        /// The body runs only once, so later calls do nothing, even with a different blocksAtOnce.
        /// The handle must exist before the separator, drawing region and bitmap are set up from
        /// it.
        /// </summary>
        public void InitGraph(int blocksAtOnce)
        {
            if (!__Initialized) {
                this.__QuickGraphHandle = CreateQuickGraph(this.Width, this.Height, blocksAtOnce);
                SetNumberGroupSeparator(this.__QuickGraphHandle, System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.NumberGroupSeparator);
                this.UpdateDrawingRegion();
                this.ReinitBitmap();
                __Initialized = true;
            }
        }

        /// <summary>
        /// Frees the native graph when the control is finalized and clears the handle so it is
        /// freed only once.
        /// </summary>
        ~ScanGraph()
        {
            if (this.__QuickGraphHandle != IntPtr.Zero) {
                DeleteQuickGraph(this.__QuickGraphHandle);
                this.__QuickGraphHandle = IntPtr.Zero;
            }
        }

        /// <summary>
        /// The Bitmap uses the native buffer directly, 4 bytes per pixel in premultiplied ARGB,
        /// without copying pixels. It must be rebuilt whenever the native graph may have replaced
        /// that buffer, and the old one is disposed first. A null pointer or a zero size leaves no
        /// bitmap, and OnPaint then fills black.
        /// </summary>
        public void ReinitBitmap()
        {
            if (__GraphBitmap != null) {
                __GraphBitmap.Dispose();
                __GraphBitmap = null;
            }
            Int32 bitmapWidth, bitmapHeight;
            IntPtr bitmapPointer = GetBitmapPointer(this.__QuickGraphHandle, out bitmapWidth, out bitmapHeight);
            if ((bitmapPointer != IntPtr.Zero) && (this.__GraphBitmap == null) && (bitmapWidth > 0) && (bitmapHeight > 0)) {
                this.__GraphBitmap = new Bitmap(bitmapWidth, bitmapHeight, bitmapWidth * 4, PixelFormat.Format32bppPArgb, bitmapPointer);
                this.Invalidate();
            }
        }

        private void UpdateDrawingRegion()
        {
            if (this.__QuickGraphHandle == IntPtr.Zero) {
                return;
            }
            Int32 x, y, w, h;
            GetGraphDrawingRect(this.__QuickGraphHandle, out x, out y, out w, out h);
            this.__DrawingRegion.X = x;
            this.__DrawingRegion.Y = y;
            this.__DrawingRegion.Width = w;
            this.__DrawingRegion.Height = h;
        }

        #region Events

        /// <summary>
        /// Zero width or height, and a graph not yet created, are skipped. The bitmap is rebuilt
        /// after the native resize because the buffer may have moved, and the region is read again
        /// because the plot area depends on the size.
        /// </summary>
        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            if (this.Width == 0 || this.Height == 0) {
                return;
            }
            if (this.__QuickGraphHandle == IntPtr.Zero) {
                return;
            }
            Int32 new_w, new_h;
            ResizeQuickGraph(this.__QuickGraphHandle, this.Width, this.Height, out new_w, out new_h);
            this.ReinitBitmap();
            this.UpdateDrawingRegion();
            this.Invalidate();
        }

        /// <summary>
        /// Left empty so the background is not erased before OnPaint, which always covers the
        /// client area with the bitmap or a black fill.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs pevent)
        {
        }
		protected override void OnPaint(PaintEventArgs pe)
		{
            // Called before DrawImage, so the copied bitmap shows the native state as it is after
            // this call.
            DoAllJobs();
            if (this.__GraphBitmap != null) {
                pe.Graphics.DrawImage(this.__GraphBitmap, 0, 0);
            }
            else {
                pe.Graphics.FillRectangle(Brushes.Black, 0, 0, this.Width, this.Height);
            }
            if (!ShowMousePointer) {
                return;
            }
			if (__MousePointerVisible && this.__QuickGraphHandle != IntPtr.Zero && (__MousePointerX > this.__DrawingRegion.X) && (__MousePointerX < (this.__DrawingRegion.Width + this.__DrawingRegion.X))) {
                Int64 x;
                Int32 timeout;
                GetDataFromX(this.__QuickGraphHandle, this.__MousePointerX, out x, out timeout);
                // When GetDataFromX returns -1 or -90, no marker is drawn for this x.
                if (x == -1 || timeout == -90) {
                    return;
                }
				// A downward triangle 7 pixels wide, whose tip sits 1 pixel above the top of the
				// drawing region at the mouse x.
				Point[] points = new Point[] {
					new Point(__MousePointerX - 3, this.__DrawingRegion.Y - 5),
					new Point(__MousePointerX + 4, this.__DrawingRegion.Y - 5),
					new Point(__MousePointerX, this.__DrawingRegion.Y - 1),
					new Point(__MousePointerX - 3, this.__DrawingRegion.Y - 5)
				};
				byte[] types = new byte[] { (byte)System.Drawing.Drawing2D.PathPointType.Start, (byte)System.Drawing.Drawing2D.PathPointType.Line, (byte)System.Drawing.Drawing2D.PathPointType.Line, (byte)(System.Drawing.Drawing2D.PathPointType.Line | System.Drawing.Drawing2D.PathPointType.CloseSubpath) };
				pe.Graphics.FillPath(this.PointerBrush, new System.Drawing.Drawing2D.GraphicsPath(points, types)); //Draw_Fill_Triangle
			}
		}

        protected override void OnMouseClick(MouseEventArgs e)
        {
            if (!ShowMousePointer) {
                return;
            }
            // Same bounds test as OnPaint, so a click is reported only where a marker can be
            // shown; the x used is the last one stored by OnMouseMove, not e.X.
            if (__MousePointerVisible && this.__QuickGraphHandle != IntPtr.Zero && (__MousePointerX > this.__DrawingRegion.X) && (__MousePointerX < (this.__DrawingRegion.Width + this.__DrawingRegion.X))) {
                Int64 lba;
                Int32 timeout;
                GetDataFromX(this.__QuickGraphHandle, __MousePointerX, out lba, out timeout);
                if (lba == -1 || timeout == -90) {
                    return;
                }
                GraphRecordArgs args = new GraphRecordArgs(e.Button, lba, timeout);
                // copy to a temporary variable to be thread-safe
                EventHandler<GraphRecordArgs> tempEvent = MouseDataClick;
                if (tempEvent != null) {
                    tempEvent(this, args);
                }
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (!ShowMousePointer) {
                return;
            }
            if (!this.__MousePointerVisible) {
                __MousePointerVisible = true;
            }
			__MousePointerX = e.X;
			Invalidate(new Rectangle(new Point(0,0),new Size(Width,5)));
		}

		protected override void OnMouseLeave(EventArgs e)
		{
            // Hides the marker from the next paint onward.
            __MousePointerVisible = false;
		}

        #endregion

        public void AddData(int data, int headColor)
        {
        }

        #region Propertues

        internal IntPtr QuickGraphHandle
        {
            get 
            {
                return this.__QuickGraphHandle;
            }
        }

        public ScanGraphInterface CreateInterface()
        {
            return new ScanGraphInterface(this);
        }

        /// <summary>
        /// While false, the mouse handlers return at once and OnPaint draws no marker.
        /// </summary>
        [DefaultValue(false)]
        public bool ShowMousePointer { get; set; }

        #endregion
    }
}
