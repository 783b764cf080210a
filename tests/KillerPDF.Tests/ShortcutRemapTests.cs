namespace KillerPDF.Tests;

public class ShortcutRemapTests
{
    static KsCap Chord(string text) => ShortcutTable.Cap(text, "");

    [Fact]
    public void MovedCommandAnswersOnItsNewChordAndSurvivesTheStore()
    {
        string? saved = null;
        var store = new ShortcutRemapStore(() => saved, text => saved = text);
        var remap = store.Current;
        Assert.Null(remap.Assign(Chord("Ctrl:F"), Chord("CtrlShift:G")));
        store.Save(remap);

        var reloaded = new ShortcutRemapStore(() => saved, _ => { }).Current;
        Assert.Equal((KbLayer.Ctrl, "F"), reloaded.Translate(KbLayer.CtrlShift, "G"));
        // The old chord no longer runs the command; an untouched chord runs its own.
        Assert.Null(reloaded.Translate(KbLayer.Ctrl, "F"));
        Assert.Equal((KbLayer.Alt, "D1"), reloaded.Translate(KbLayer.Alt, "D1"));
        Assert.Equal("%ctrl%+%shift%+G", ShortcutRowText.RowKeys("%ctrl%+F", [Chord("Ctrl:F")], reloaded));

        // Another command takes the freed chord: the store keeps both moves, whichever it lists
        // first, and the moved command cannot be reset onto the chord that is now taken.
        Assert.Null(reloaded.Assign(Chord("Alt:D1"), Chord("Ctrl:F")));
        Assert.Equal((KbLayer.Alt, "D1"), ShortcutRemap.Parse(reloaded.Serialize()).Translate(KbLayer.Ctrl, "F"));
        reloaded.Reset(Chord("Ctrl:F"));
        Assert.Equal((KbLayer.Ctrl, "F"), reloaded.Translate(KbLayer.CtrlShift, "G"));
    }

    [Fact]
    public void TakenUnassignableAndFixedChordsAreRefused()
    {
        var remap = ShortcutRemap.Parse(null);
        // A chord another command holds names that command and changes nothing.
        Assert.Equal("Str_Rail_Pages", remap.Assign(Chord("Ctrl:F"), Chord("Alt:D1")));
        Assert.Equal(0, remap.Count);
        // Keys outside the assignable set, and the fixed page-navigation keys, are not moved.
        remap.Assign(Chord("Ctrl:F"), Chord("Ctrl:PgDn"));
        remap.Assign(Chord("Base:Home"), Chord("Ctrl:H"));
        Assert.Equal(0, remap.Count);
        // Stored text that fails the same gates is dropped, not half applied.
        Assert.Equal(0, ShortcutRemap.Parse("Ctrl:F=Alt:D1;Nope:F=Ctrl:G;Base:Home=Ctrl:H").Count);
    }
}
