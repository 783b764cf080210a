using System.IO.Pipes;

namespace KillerPDF
{
    /// <summary>
    /// A captured-card entry of a keyboard binding: the layer it belongs to,
    /// its identifier and the resource key of its label.
    /// </summary>
    internal readonly record struct KsCap(KbLayer Layer, string Id, string LabelKey);
}
