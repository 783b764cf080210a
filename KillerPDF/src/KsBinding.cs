using System.IO.Pipes;

namespace KillerPDF
{
    /// <summary>
    /// A keyboard binding: Keys is the chord text, LabelKey names the
    /// localized label resource, Cat is the category used for grouping, and
    /// Caps holds the captured-card entries (see <see cref="KsCap"/>).
    /// </summary>
    internal readonly record struct KsBinding(
        string Keys, string LabelKey, string Cat, KsCap[] Caps
    );
}
