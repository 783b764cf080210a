using System.Windows;
using System.Windows.Controls;

namespace KillerPDF.Controls;

/// <summary>
/// WrapPanel guarded against the collection-changed layout race: when a pass
/// throws because the items collection changed underneath it, the last measured
/// size is kept and a relayout is queued (<see cref="LayoutRace"/>).
/// </summary>
public sealed class SafeWrapPanel : WrapPanel
{
    private Size _lastMeasure;

    protected override Size MeasureOverride(Size constraint)
    {
        try
        {
            _lastMeasure = base.MeasureOverride(constraint);
            return _lastMeasure;
        }
        catch (Exception exception) when (LayoutRace.IsWrapPanelCollectionChanged(exception))
        {
            LayoutRace.QueueRelayout(this);
            return _lastMeasure;
        }
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        try
        {
            return base.ArrangeOverride(finalSize);
        }
        catch (Exception exception) when (LayoutRace.IsWrapPanelCollectionChanged(exception))
        {
            LayoutRace.QueueRelayout(this);
            return finalSize;
        }
    }
}
