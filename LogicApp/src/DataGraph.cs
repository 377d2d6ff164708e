using System.Windows;
using System.Windows.Media;

namespace Logic
{
    /// <summary>
    /// One channel's row of the graph. The renderer and the analyzers draw into it between
    /// RenderOpen and RenderClose; ClearGeometry drops the previous drawing first.
    /// </summary>
    public class DataGraph : FrameworkElement
    {
        // as tall as a SignalUserControl row (a 22 px combo box and 2 px margins), so the rows line up
        public const double RowHeightPx = 26;

        DrawingGroup drawing = new DrawingGroup();
        DrawingContext openContext;

        public DataGraph()
        {
            Height = RowHeightPx;
            ClipToBounds = true;
        }

        /// <summary>
        /// The drawing group shows its new children without another OnRender. The transparent
        /// fill makes the whole row hit-testable, so IsMouseOver holds between the lines.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
            dc.DrawDrawing(drawing);
        }

        public void ClearGeometry()
        {
            drawing.Children.Clear();
        }

        public DrawingContext RenderOpen()
        {
            openContext = drawing.Append();
            return openContext;
        }

        public void RenderClose()
        {
            openContext.Close();
            openContext = null;
        }
    }
}
