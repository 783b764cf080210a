namespace KillerPDF.Features.About;

/// <summary>
/// One prepared restart handoff. Started then Commit once the swap has begun; disposing it without
/// Commit withdraws the staged documents.
/// </summary>
internal interface IUpdateRestartHandoff : IDisposable
{
    void Started();

    void Commit();
}
