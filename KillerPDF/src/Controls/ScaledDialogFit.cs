namespace KillerPDF.Controls;

/// <summary>Dialog scaling rules, kept platform-free so the same
/// algorithms run in tests and inside the dialogs.</summary>
internal static class ScaledDialogFit
{
    /// <summary>The minimum grows with the UI scale, never drops below the layout's
    /// floor, and is capped by the work area.</summary>
    internal static double Minimum(double minimum, double contentAtFullSize, double scale, double workArea) =>
        Math.Min(Math.Max(minimum, contentAtFullSize * scale), workArea);

    /// <summary>Clamps the field to the scroll area's height between the lowest and
    /// the wanted height; without a measured scroll area the wanted height stands.</summary>
    internal static double FieldHeight(double wanted, double lowest, double scrollAreaHeight) =>
        scrollAreaHeight > 0 ? Math.Clamp(scrollAreaHeight, lowest, wanted) : wanted;

    /// <summary>Shrinks the rail to fit the available space; it is contained,
    /// never enlarged.</summary>
    internal static double RailScale(double available, double natural)
    {
        if (natural <= 0 || available >= natural)
        {
            return 1;
        }

        return Math.Max(available, 1) / natural;
    }

    /// <summary>Walks up the owner chain and returns the first finite, positive
    /// scale, or 1 when none is found.</summary>
    internal static double OwnerScale<T>(
        T start,
        Func<T, double?> scaleOf,
        Func<T, T?> ownerOf) where T : class
    {
        ArgumentNullException.ThrowIfNull(scaleOf);
        ArgumentNullException.ThrowIfNull(ownerOf);

        for (var current = start; current is not null; current = ownerOf(current))
        {
            if (scaleOf(current) is { } scale && double.IsFinite(scale) && scale > 0)
            {
                return scale;
            }
        }

        return 1;
    }
}
