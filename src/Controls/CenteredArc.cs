/*
 * Draws an open circular arc as a WPF shape. The center, radius and two angles in degrees are
 * dependency properties registered with AffectsRender, so any change makes WPF read
 * DefiningGeometry again. That getter builds a fresh one-segment PathGeometry from the current
 * values. With the defaults the shape is a quarter arc of radius 10, going from the point right of
 * (0,0) to the point above it.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Ralmelix.Controls
{
    /// <summary>
    /// Arc of a circle given by its center, radius and start/end angles in degrees.
    /// </summary>
    public class CenteredArc : Shape
    {
        public double Radius
        {
            get => (double)GetValue(RadiusProperty);
            set => SetValue(RadiusProperty, value);
        }

        public double AngleStart
        {
            get => (double)GetValue(AngleStartProperty);
            set => SetValue(AngleStartProperty, value);
        }

        public double AngleEnd
        {
            get => (double)GetValue(AngleEndProperty);
            set => SetValue(AngleEndProperty, value);
        }

        public Point Center
        {
            get => (Point)GetValue(CenterProperty);
            set => SetValue(CenterProperty, value);
        }

        public static readonly DependencyProperty RadiusProperty =
            DependencyProperty.Register(nameof(Radius), typeof(double), typeof(CenteredArc),
                new FrameworkPropertyMetadata(10.0, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty AngleStartProperty =
            DependencyProperty.Register(nameof(AngleStart), typeof(double), typeof(CenteredArc),
                new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty AngleEndProperty =
            DependencyProperty.Register(nameof(AngleEnd), typeof(double), typeof(CenteredArc),
                new FrameworkPropertyMetadata(90.0, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty CenterProperty =
            DependencyProperty.Register(nameof(Center), typeof(Point), typeof(CenteredArc),
                new FrameworkPropertyMetadata(new Point(0, 0), FrameworkPropertyMetadataOptions.AffectsRender));

        protected override Geometry DefiningGeometry
        {
            get
            {
                // The smaller angle always becomes the start, so AngleStart 270 with AngleEnd 0
                // draws the same 270 degree sweep as 0 with 270.
                double startRad = Math.Min(AngleStart, AngleEnd) * Math.PI / 180.0;
                double endRad = Math.Max(AngleStart, AngleEnd) * Math.PI / 180.0;
                // Two arcs join any pair of endpoints, and the ArcSegment needs to know which one
                // to take. A sweep above pi picks the long one: 0 to 270 degrees is 4.71 rad, so
                // it is a large arc.
                bool isLargeArc = (endRad - startRad) > Math.PI;

                // Sine is negated because WPF's y axis points down, which makes growing angles
                // turn counterclockwise on screen. For example, center (0,0), radius 10 and 90
                // degrees gives (0, -10). Equal angles give coinciding endpoints.
                Point startPoint = Center + new Vector(Math.Cos(startRad), -Math.Sin(startRad)) * Radius;
                Point endPoint = Center + new Vector(Math.Cos(endRad), -Math.Sin(endRad)) * Radius;

                var arcSegment = new ArcSegment
                {
                    Point = endPoint,
                    Size = new Size(Radius, Radius),
                    IsLargeArc = isLargeArc,
                    SweepDirection = SweepDirection.Counterclockwise,
                    IsStroked = true
                };

                // With IsClosed false, no line is added between the two endpoints.
                var figure = new PathFigure { StartPoint = startPoint, IsClosed = false };
                figure.Segments.Add(arcSegment);

                var geometry = new PathGeometry();
                geometry.Figures.Add(figure);
                return geometry;
            }
        }
    }
}
