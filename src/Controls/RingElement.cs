/*
 * Holds the settings for a ring of circles as dependency properties: fill, circle radius, circle
 * count, ring center and ring radius. Changing the count, center or ring radius calls
 * TriggerRingRedraw, which hands the instance to RedrawCallback if one has been set. Changing Fill
 * or CircleRadius does not call that callback.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Ralmelix.Controls
{
    public class RingElement : DependencyObject
    {
        public static readonly DependencyProperty FillProperty = DependencyProperty.Register(
            "Fill",
            typeof(Brush),
            typeof(RingElement),
            new PropertyMetadata(Brushes.Magenta));

        public Brush Fill
        {
            get => (Brush)GetValue(FillProperty);
            set => SetValue(FillProperty, value);
        }

        public static readonly DependencyProperty CircleRadiusProperty = DependencyProperty.Register(
            "CircleRadius",
            typeof(double),
            typeof(RingElement),
            new FrameworkPropertyMetadata(5.0, FrameworkPropertyMetadataOptions.None));

        public double CircleRadius
        {
            get => (double)GetValue(CircleRadiusProperty);
            set => SetValue(CircleRadiusProperty, value);
        }

        /// <summary>
        /// Default is 3 circles; its metadata registers TriggerRingRedraw, so each change of the
        /// value is passed on to RedrawCallback.
        /// </summary>
        public static readonly DependencyProperty NumCirclesProperty = DependencyProperty.Register(
            "NumCircles",
            typeof(int),
            typeof(RingElement),
            new FrameworkPropertyMetadata(3, FrameworkPropertyMetadataOptions.AffectsRender, TriggerRingRedraw));

        public int NumCircles
        {
            get => (int)GetValue(NumCirclesProperty);
            set => SetValue(NumCirclesProperty, value);
        }

        /// <summary>
        /// Defaults to the origin (0, 0); a new point is one of the changes passed on to
        /// RedrawCallback.
        /// </summary>
        public static readonly DependencyProperty RingCenterProperty = DependencyProperty.Register(
            "RingCenter",
            typeof(Point),
            typeof(RingElement),
            new FrameworkPropertyMetadata(new Point(0, 0), FrameworkPropertyMetadataOptions.AffectsRender,
                TriggerRingRedraw));


        public Point RingCenter
        {
            get => (Point)GetValue(RingCenterProperty);
            set => SetValue(RingCenterProperty, value);
        }

        /// <summary>
        /// Defaults to 0.0, so with the other defaults all circle centers coincide at RingCenter
        /// until a radius is set.
        /// </summary>
        public static readonly DependencyProperty RingRadiusProperty = DependencyProperty.Register(
            "RingRadius",
            typeof(double),
            typeof(RingElement),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender,
                TriggerRingRedraw));

        public double RingRadius
        {
            get => (double)GetValue(RingRadiusProperty);
            set => SetValue(RingRadiusProperty, value);
        }

        /// <summary>
        /// Shared by the count, center and ring radius properties; the null-conditional call makes
        /// a change with no RedrawCallback assigned do nothing.
        /// </summary>
        private static void TriggerRingRedraw(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            RingElement ring = (RingElement)d;
            ring.RedrawCallback?.Invoke(ring);
        }

        /// <summary>
        /// Path tied to this ring; nothing in this class reads or writes it.
        /// </summary>
        internal Path Element { get; set; }

        /// <summary>
        /// Receives the changed ring itself, so one delegate can serve several rings.
        /// </summary>
        internal Action<RingElement> RedrawCallback { get; set; }
    }
}
