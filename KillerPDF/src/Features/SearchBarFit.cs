/*
 * Sizes the search bar's text boxes to a given width. It measures the bar's content with boxes at
 * their minimum to find the fixed overhead, gives the remainder to the boxes clamped to 60–200,
 * and shrinks the status text toward 48 before the boxes would drop below 60.
 */
using System.Windows;
using System.Windows.Controls;

namespace KillerPDF.Features
{
    internal static class SearchBarFit
    {
        internal const double MinimumBox = 60;
        internal const double MaximumBox = 200;
        internal const double StatusWidth = 96;
        internal const double MinimumStatus = 48;

        internal static double Fit(Border bar, IReadOnlyList<TextBox> boxes, TextBlock status,
            double available)
        {
            // Measured at MinimumBox so that subtracting one MinimumBox below leaves the width of
            // everything except one box.
            Apply(MinimumBox, StatusWidth, boxes, status);
            if (bar.Child is not UIElement content)
                return MinimumBox;

            // Infinite space yields the content's natural width.
            content.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            var border = bar.BorderThickness;
            var padding = bar.Padding;
            var contentless = content.DesiredSize.Width + border.Left + border.Right +
                padding.Left + padding.Right - MinimumBox;
            available -= contentless;
            var statusWidth = StatusWidth;
            // Example: available 250 after overhead 200 leaves 50; status shrinks to max(48,
            // 96-10)=86, returning 10, so available becomes 60.
            if (status != null && available < MinimumBox)
            {
                statusWidth = Math.Max(MinimumStatus, StatusWidth - (MinimumBox - available));
                available += StatusWidth - statusWidth;
            }
            // Example: with overhead 200, an available 400 leaves 200 and a box of 200; 500 would
            // still clamp to 200.
            var box = Math.Clamp(available, MinimumBox, MaximumBox);
            Apply(box, statusWidth, boxes, status);
            return box;
        }

        private static void Apply(double box, double statusWidth,
            IReadOnlyList<TextBox> boxes, TextBlock status)
        {
            foreach (var item in boxes) item.Width = box;
            if (status != null) status.Width = statusWidth;
        }
    }
}
