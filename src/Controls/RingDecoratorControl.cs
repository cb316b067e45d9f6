/*
 * A Canvas that draws each RingElement in its Rings collection as one Path of circles spaced
 * evenly around the ring's center. Adding to Rings builds and adds a Path. Removing one drops the
 * ring's Path and clears its redraw hook. MakeRing binds circle radius and fill to the ring so
 * those update in place. It also registers RedrawRing so the ring can ask for a full rebuild,
 * which replaces its Path.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Ralmelix.Controls
{

    public class RingDecoratorControl : Canvas
    {

        public ObservableCollection<RingElement> Rings { get; } = new ObservableCollection<RingElement>();

        public RingDecoratorControl()
        {
            this.Rings.CollectionChanged += Rings_CollectionChanged;
        }

        /// <summary>
        /// Only Add and Remove are handled; Replace, Move and Reset leave Children as they are.
        /// </summary>
        private void Rings_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    foreach (RingElement ring in e.NewItems)
                    {
                        this.Children.Add(MakeRing(ring));
                    }
                    break;
                case NotifyCollectionChangedAction.Remove:
                    foreach (RingElement ring in e.OldItems)
                    {
                        // A removed ring is no longer redrawn, so a later change can't add it back.
                        ring.RedrawCallback = null;
                        this.Children.Remove(ring.Element);
                    }
                    break;
            }
            this.InvalidateVisual();
        }

        protected override Size MeasureOverride(Size constraint)
        {
            return base.MeasureOverride(constraint);
        }

        private Path MakeRing(RingElement ring)
        {

            var group = new GeometryGroup();
            // Angles step by a full turn divided by NumCircles; with 6 circles the step is about
            // 1.047 rad, placing circles at 0°, 60° and so on to 300°.
            double slice = (2.0 * System.Math.PI) / ring.NumCircles;
            double angle = 0;
            for (int i = 0; i < ring.NumCircles; i++)
            {
                // Each center sits RingRadius from RingCenter; with radius 10 at 90° the offset is
                // about (0, 10).
                var dX = System.Math.Cos(angle) * ring.RingRadius;
                var dY = System.Math.Sin(angle) * ring.RingRadius;
                
                var c = new EllipseGeometry(new Point(ring.RingCenter.X + dX, ring.RingCenter.Y + dY), ring.CircleRadius, ring.CircleRadius);
                // Radii are bound, so CircleRadius changes resize circles without a rebuild;
                // centers are fixed values and change only when RedrawRing builds a new Path.
                BindingOperations.SetBinding(c, EllipseGeometry.RadiusXProperty, new Binding
                {
                    Source = ring,
                    Path = new PropertyPath("CircleRadius"),
                    Mode = BindingMode.OneWay
                });
                BindingOperations.SetBinding(c, EllipseGeometry.RadiusYProperty, new Binding
                {
                    Source = ring,
                    Path = new PropertyPath("CircleRadius"),
                    Mode = BindingMode.OneWay
                });

                group.Children.Add(c);

                angle += slice;
            }

            var path = new Path()
            {
                Fill = ring.Fill,
                Data = group,
                Stroke = null
            };
            BindingOperations.SetBinding(path, Path.FillProperty, new Binding
            {
                Source = ring,
                Path = new PropertyPath("Fill"),
                Mode = BindingMode.OneWay
            });
            // Keeping the Path on the ring lets Remove and RedrawRing find it in Children.
            ring.Element = path;
            ring.RedrawCallback = RedrawRing;
            return path;
        }

        /// <summary>
        /// Removes the current Path and adds a new one; the new Path is appended last, so it draws
        /// above the other rings.
        /// </summary>
        private void RedrawRing(RingElement ring)
        {
            var path = ring.Element;
            this.Children.Remove(path);
            // Only the old path's own bindings go; the ones set on the ring element stay.
            BindingOperations.ClearAllBindings(path);
            this.Children.Add(MakeRing(ring));
        }
    }
}
