/*
 * Lays out children in a grid where each child's cell is chosen from the register number in its
 * data context, not from its order among the children. Measuring lets every child size itself
 * without limit and reports the offered space, or a wrapping row layout's extent where the space
 * is unbounded. Arranging then gives every child the first child's desired size as its cell.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Spyder.Client.Common;

namespace SpyderPresetRecall
{
    public class RegisterListPanel : Panel
    {
        /// <summary>
        /// Size used by our internal algorithm for layout -- we are supposed to set our own
        /// size, but we will set it to something reasonable based on our layout and
        /// what has already been allotted to us.
        /// </summary>
        protected Size measuredSize = new Size();

        protected override Size ArrangeOverride(Size finalSize)
        {
            if (Children == null || Children.Count == 0) return finalSize;

            int itemsPerRow;
            int countRows;
            double itemWidth;
            double itemHeight;

            // See if the panel has been given infinite size.
            if (double.IsPositiveInfinity(finalSize.Width))
            {
                itemsPerRow = Children.Count;
                countRows = 1;
                itemWidth = Children[0].DesiredSize.Width;
                itemHeight = Children[0].DesiredSize.Height;
            }
            else
            {
                // Columns are fitted to the first child's width, with at least one; for example, a
                // width of 350 with 100-wide children gives 3 per row.
                itemsPerRow = (int)(finalSize.Width / Children[0].DesiredSize.Width);
                if (itemsPerRow < 1) itemsPerRow = 1;
                countRows = (int)(Math.Ceiling((double)Children.Count / itemsPerRow));
                itemWidth = Children[0].DesiredSize.Width;
                itemHeight = Children[0].DesiredSize.Height;
            }

            foreach (UIElement v in Children)
            {
                int index = 0;
                if (v is FrameworkElement &&
                    ((FrameworkElement)v).DataContext is Register)
                {
                    // Only the last three digits of the register ID pick the slot, so IDs 5 and
                    // 1005 land in the same cell; children without a Register data context go to
                    // slot 0.
                    index = ((Register)((FrameworkElement)v).DataContext).RegisterID % 1000;
                }
                if (index < 0) index = 0;

                // With 3 per row, slot 7 becomes column 1, row 2.
                int column = index == 0 ? 0 : index % itemsPerRow;
                int row = index == 0 ? 0 : index / itemsPerRow;

                // Offsets use each child's own desired size, while the cell size comes from the
                // first child.
                double itemX = v.DesiredSize.Width * column;
                double itemY = v.DesiredSize.Height * row;

                v.Arrange(new Rect(
                    itemX,
                    itemY,
                    itemWidth,
                    itemHeight));
            }

            return finalSize;
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            Size maxSize = new Size(
                double.PositiveInfinity,
                double.PositiveInfinity);

            double xPosition = 0.0;
            double yPosition = 0.0;
            double maxHeightInRow = 0.0;

            // Confirm that we measured our children.
            foreach (UIElement v in Children)
            {
                v.Measure(maxSize);

                // Start a new row when this child would overflow the offered width; with infinite
                // width this never happens, so all widths add up in one row.
                if (xPosition + v.DesiredSize.Width > availableSize.Width)
                {
                    yPosition += maxHeightInRow;
                    xPosition = 0.0;
                    maxHeightInRow = 0.0;
                }

                xPosition += v.DesiredSize.Width;

                if (v.DesiredSize.Height > maxHeightInRow) maxHeightInRow = v.DesiredSize.Height;
            }
            yPosition += maxHeightInRow;

            // A bounded dimension is reported as offered; only an unbounded one takes the measured
            // extent.
            measuredSize = new Size
            {
                Width = double.IsPositiveInfinity(availableSize.Width) ? xPosition : availableSize.Width,
                Height = double.IsPositiveInfinity(availableSize.Height) ? yPosition : availableSize.Height
            };

            return measuredSize;
        }



    }

}
