using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace C2Xpert
{
    /// <summary>
    /// A plain plot scaled to the control's size: a line through the points, or a dot for each
    /// point when ShowDots is set.
    /// </summary>
    public class PlotControl : FrameworkElement
    {
        private const double DOT_SIZE = 2;

        private Point[] _points = new Point[0];

        public bool ShowDots { get; set; }

        /// <summary>
        /// May be called from any thread. The caller reuses the list, so the points are copied
        /// here and drawn on the window's thread.
        /// </summary>
        public void DataUpdate(List<Point> points)
        {
            Point[] copy = points.ToArray();
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _points = copy;
                InvalidateVisual();
            }));
        }

        protected override void OnRender(DrawingContext dc)
        {
            dc.DrawRectangle(Brushes.Black, null, new Rect(RenderSize));
            if (_points.Length == 0)
            {
                return;
            }

            double minX = double.MaxValue;
            double maxX = double.MinValue;
            double minY = double.MaxValue;
            double maxY = double.MinValue;
            foreach (Point point in _points)
            {
                minX = Math.Min(minX, point.X);
                maxX = Math.Max(maxX, point.X);
                minY = Math.Min(minY, point.Y);
                maxY = Math.Max(maxY, point.Y);
            }
            // A single value on an axis is drawn in the middle of that axis.
            double scaleX = (maxX > minX) ? RenderSize.Width / (maxX - minX) : 0;
            double scaleY = (maxY > minY) ? RenderSize.Height / (maxY - minY) : 0;
            double offsetX = (maxX > minX) ? 0 : RenderSize.Width / 2;
            double offsetY = (maxY > minY) ? 0 : RenderSize.Height / 2;

            Point[] screen = new Point[_points.Length];
            for (int i = 0; i < _points.Length; i++)
            {
                screen[i] = new Point(offsetX + (_points[i].X - minX) * scaleX,
                                      RenderSize.Height - offsetY - (_points[i].Y - minY) * scaleY);
            }

            if (ShowDots)
            {
                foreach (Point point in screen)
                {
                    dc.DrawRectangle(Brushes.Yellow, null,
                        new Rect(point.X - DOT_SIZE / 2, point.Y - DOT_SIZE / 2, DOT_SIZE, DOT_SIZE));
                }
            }
            else
            {
                StreamGeometry line = new StreamGeometry();
                using (StreamGeometryContext context = line.Open())
                {
                    context.BeginFigure(screen[0], false, false);
                    context.PolyLineTo(screen, true, false);
                }
                line.Freeze();
                dc.DrawGeometry(null, new Pen(Brushes.LimeGreen, 1), line);
            }
        }
    }
}
