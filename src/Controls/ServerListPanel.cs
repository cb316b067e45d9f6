/*
 * A panel that lays its children out as a vertical list centered on the child at
 * CenteredItemIndex, with neighbours shrinking and shifting right to form an arc. Measure clamps
 * the index and collapses children more than MaxSiblingsVisible away. It scales every other child
 * by 0.7 per step from the center and measures them all. Arrange puts the center child at
 * mid-height and stacks the others above and below it. Scrolling through IScrollInfo uses no
 * offsets: line, page, wheel and MakeVisible calls change CenteredItemIndex, and its
 * AffectsMeasure flag triggers a new layout.
 */
using System;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows;
using System.Windows.Media;


namespace Ralmelix.Controls
{
    public class ServerListPanel : Panel, IScrollInfo
    {
        /// <summary>
        /// Kept only for the IScrollInfo.ScrollOwner property; nothing else here reads it.
        /// </summary>
        private ScrollViewer _ScrollOwner;

        /// <summary>
        /// Changing the index re-runs measure, which recomputes visibility and scaling. -1 is
        /// treated as 0, and an index past the last child, as after children are removed, as the
        /// last child.
        /// </summary>
        public static readonly DependencyProperty CenteredItemIndexProperty =
            DependencyProperty.Register("CenteredItemIndex",
            typeof(Int32),
            typeof(ServerListPanel),
            new FrameworkPropertyMetadata(0,
            FrameworkPropertyMetadataOptions.AffectsMeasure, OnCenteredItemIndexChanged));

        public int CenteredItemIndex
        {
            get
            {
                return (int)GetValue(CenteredItemIndexProperty);
            }
            set
            {
                SetValue(CenteredItemIndexProperty, value);
            }
        }

        /// <summary>
        /// Empty; the new layout comes from the AffectsMeasure flag, not from this callback.
        /// </summary>
        private static void OnCenteredItemIndexChanged(
                DependencyObject d,
                DependencyPropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// Children further than this from the centered index are collapsed; the default 3 shows up
        /// to 7 children. Paging moves by twice this value.
        /// </summary>
        public static readonly DependencyProperty MaxSiblingsVisibleProperty =
            DependencyProperty.Register("MaxSiblingsVisible",
            typeof(int),
            typeof(ServerListPanel),
            new FrameworkPropertyMetadata(3,
            FrameworkPropertyMetadataOptions.AffectsMeasure));

        public int MaxSiblingsVisible
        {
            get
            {
                return (int)GetValue(MaxSiblingsVisibleProperty);
            }
            set
            {
                SetValue(MaxSiblingsVisibleProperty, value);
            }
        }

        public ServerListPanel()
        {
            InvalidateVisual();
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            if (InternalChildren.Count == 0)
                return base.MeasureOverride(availableSize);

            var index = CenteredItemIndex;
            if (index == -1)
                index = 0;
            else if (index >= InternalChildren.Count)
                index = InternalChildren.Count - 1;

            // Apply scaling
            Action<UIElement, int> ScaleElement = (el, power) =>
            {
                // Each step away multiplies by 0.7: one step gives 0.7, two 0.49, three 0.343. It
                // is a LayoutTransform, so the Measure below sees the reduced size.
                double scale = Math.Pow(0.7, power);
                el.SetValue(FrameworkElement.LayoutTransformProperty, new ScaleTransform(scale, scale));
            };
            for (var i = 0; i < InternalChildren.Count; i++)
            {
                // With index 5 and MaxSiblingsVisible 3, children 2 through 8 stay visible and the
                // rest collapse.
                if (Math.Abs(i - index) > MaxSiblingsVisible)
                {
                    InternalChildren[i].Visibility = Visibility.Collapsed;
                }
                else
                {
                    InternalChildren[i].Visibility = Visibility.Visible;
                }
            }
            var centerElement = InternalChildren[index];
            // Clears both transforms, so a child that was a scaled sibling shows at full size once
            // centered.
            centerElement.SetValue(UIElement.RenderTransformProperty, null);
            centerElement.SetValue(FrameworkElement.LayoutTransformProperty, null);
            // Collapsed children are scaled too, so their transform is already set when they
            // become visible.
            for (var i = index - 1; i >= 0; i--)
            {
                ScaleElement(InternalChildren[i], index - i);
            }
            for (var i = index + 1; i < InternalChildren.Count; i++)
            {
                ScaleElement(InternalChildren[i], i - index);
            }

            // Calculate overall scroll area; the panel is as wide as its widest child.
            double totalHeight = 0.0;
            double width = 0.0;
            foreach (UIElement child in InternalChildren)
            {
                // Collapsed children measure to zero size, so they add nothing to the height or
                // the width.
                child.Measure(availableSize);
                // Height sums every child as if stacked, e.g. 60, 42 and 29.4 give 131.4.
                totalHeight += child.DesiredSize.Height;
                width = Math.Max(width, child.DesiredSize.Width);
            }

            return new Size(width, totalHeight);
        }
    

        protected override System.Windows.Size ArrangeOverride(System.Windows.Size finalSize)
        {
            if (InternalChildren.Count == 0)
                return finalSize;

            var index = CenteredItemIndex;
            if (index == -1)
                index = 0;
            else if (index >= InternalChildren.Count)
                index = InternalChildren.Count - 1;

            // first find the relative middle of the activity
            double yCenter = finalSize.Height / 2.0;

            // next, move up the stack and place them one by one (for every child before the center child)
            double yTopPos = yCenter;
            double yBottomPos = yCenter;

            double centerHeight = 0.0;
            // Arranged first, centered on half the final height: a 60-high child in a 400-high
            // panel spans 170 to 230.
            var centerChild = InternalChildren[index];
            {
                yTopPos = yCenter - (centerChild.DesiredSize.Height / 2.0);
                yBottomPos = yCenter + (centerChild.DesiredSize.Height / 2.0);
                var centerChildDomain = new Rect(new Point(0.0, yTopPos), centerChild.DesiredSize);
                centerChild.Arrange(centerChildDomain);
                // Half the center child's height is the starting x indent on both sides, e.g. 30
                // for a 60-high center.
                centerHeight = centerChild.DesiredSize.Height * 0.5;
            }

            // Caculate offsets of the servers around the center to create a arch of the list
            double xPos = centerHeight;
            // Going up, each top moves up by the child's own height before arranging, and the
            // indent grows by half that height. With heights 42 and 29.4 the indents are 30 and
            // 51; collapsed children add nothing.
            for (var i = index-1; i >= 0; i--)
            {
                var currentChild = InternalChildren[i];
                yTopPos -= currentChild.DesiredSize.Height;
                var childDomain = new Rect(new Point(xPos, yTopPos), currentChild.DesiredSize);
                currentChild.Arrange(childDomain);
                xPos += currentChild.DesiredSize.Height * 0.5;
            }

            xPos = centerHeight;
            // Going down, children start at the center's bottom edge and use the same indent
            // growth.
            for (var i = index + 1; i < InternalChildren.Count; i++)
            {
                var currentChild = InternalChildren[i];
                var childDomain = new Rect(new Point(xPos, yBottomPos), currentChild.DesiredSize);
                currentChild.Arrange(childDomain);
                yBottomPos += currentChild.DesiredSize.Height;
                xPos += currentChild.DesiredSize.Height * 0.5;
            }

            return finalSize;
        }

        #region IScrollInfo implementation
        /// <summary>
        /// Extent and viewport both equal the actual size and offsets stay 0, so a ScrollViewer
        /// finds nothing to scroll; moving happens only by changing CenteredItemIndex.
        /// </summary>
        bool IScrollInfo.CanVerticallyScroll { get => true; set { } }
        bool IScrollInfo.CanHorizontallyScroll { get => false; set { } }
        double IScrollInfo.ExtentWidth => ActualWidth;
        double IScrollInfo.ExtentHeight => ActualHeight;
        double IScrollInfo.ViewportWidth => ActualWidth;
        double IScrollInfo.ViewportHeight => ActualHeight;
        double IScrollInfo.HorizontalOffset => 0.0;
        double IScrollInfo.VerticalOffset => 0.0;
        ScrollViewer IScrollInfo.ScrollOwner { get => _ScrollOwner; set => _ScrollOwner = value; }

        /// <summary>
        /// Moves one step and stops at 0; LineDown likewise stops at the last child.
        /// </summary>
        void IScrollInfo.LineUp()
        {
            if (CenteredItemIndex > 0)
                CenteredItemIndex -= 1;
        }

        void IScrollInfo.LineDown()
        {
            if (CenteredItemIndex < InternalChildren.Count - 1)
                CenteredItemIndex += 1;
        }

        void IScrollInfo.LineLeft()
        {
        }

        void IScrollInfo.LineRight()
        {
        }

        void IScrollInfo.PageUp()
        {
            // Pages move by twice MaxSiblingsVisible and are clamped: with the default 3, PageUp
            // from 2 goes to 0, and PageDown from 5 with 10 children goes to 9.
            var index = CenteredItemIndex - (MaxSiblingsVisible*2);
            CenteredItemIndex = index < 0 ? 0 : index;
        }

        void IScrollInfo.PageDown()
        {
            var index = CenteredItemIndex + (MaxSiblingsVisible * 2);
            CenteredItemIndex = index >= InternalChildren.Count ? InternalChildren.Count-1 : index;
        }

        void IScrollInfo.PageLeft()
        {
        }

        void IScrollInfo.PageRight()
        {
        }

        /// <summary>
        /// Wheel steps reuse LineUp and LineDown, one item per notch.
        /// </summary>
        void IScrollInfo.MouseWheelUp()
        {
            ((IScrollInfo)this).LineUp();
        }

        void IScrollInfo.MouseWheelDown()
        {
            ((IScrollInfo)this).LineDown();
        }

        void IScrollInfo.MouseWheelLeft()
        {
        }

        void IScrollInfo.MouseWheelRight()
        {
        }

        /// <summary>
        /// Offset setters do nothing, since the panel reports no offset.
        /// </summary>
        void IScrollInfo.SetHorizontalOffset(double offset)
        {
        }

        void IScrollInfo.SetVerticalOffset(double offset)
        {
        }

        /// <summary>
        /// Centers the matching direct child, compared by reference; a visual nested inside a child
        /// matches nothing. Rect.Empty is returned either way.
        /// </summary>
        Rect IScrollInfo.MakeVisible(Visual visual, Rect rectangle)
        {
            // focus the targeted UI element
            for (var i = 0; i < InternalChildren.Count; i++)
            {
                if (visual == InternalChildren[i])
                {
                    CenteredItemIndex = i;
                    break;
                }
            }
            return Rect.Empty;
        }
        #endregion
    }
}
