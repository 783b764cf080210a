using System.Globalization;
using System.Text;

namespace KillerPDF.Services;

/// <summary>
/// A maximal run of one text direction within a presented line.
/// </summary>
internal readonly record struct BidiRun(string Text, bool RightToLeft);

/// <summary>
/// Bidirectional text for presentation: the runs a line of text is shown as,
/// left to right on the page.
///
/// <para>
/// The algorithm is a reduced form of Unicode Standard Annex #9: the weak
/// type rules W1 and W4-W7, the neutral rules N1-N2, the level reset of L1
/// and the run reversal of L2. Characters are classified by a compact table
/// of ranges rather than the full Unicode character data.
/// </para>
/// </summary>
internal static class BidiLine
{
    /// <summary>
    /// The mirror pairs applied when a run is shown reversed: brackets,
    /// angle and guillemet quotations and the paired mathematical signs.
    /// </summary>
    private static readonly Dictionary<char, char> MirrorPairs = BuildMirrorPairs(
        "()", "<>", "[]", "{}", "«»", "‹›", "⁅⁆", "⁽⁾", "₍₎", "∈∋", "∉∌", "∊∍", "∼∽", "≃⋍",
        "≒≓", "≔≕", "≤≥", "≦≧", "≨≩", "≪≫", "≮≯", "≰≱", "≲≳", "≴≵", "≶≷", "≸≹", "≺≻", "≼≽",
        "≾≿", "⊀⊁", "⊂⊃", "⊄⊅", "⊆⊇", "⊈⊉", "⊊⊋", "⊏⊐", "⊑⊒", "⊢⊣", "⊰⊱", "⊲⊳", "⊴⊵", "⊶⊷",
        "⋉⋊", "⋋⋌", "⋐⋑", "⋖⋗", "⋘⋙", "⋚⋛", "⋜⋝", "⋞⋟", "⋠⋡", "⋢⋣", "⋤⋥", "⋦⋧", "⋨⋩", "⋪⋫",
        "⋬⋭", "⋰⋱", "⌈⌉", "⌊⌋", "〈〉", "❨❩", "❪❫", "❬❭", "❮❯", "❰❱", "❲❳", "❴❵", "⟃⟄", "⟅⟆",
        "⟦⟧", "⟨⟩", "⟪⟫", "⟬⟭", "⟮⟯", "⦃⦄", "⦅⦆", "⦇⦈", "⦉⦊", "⦋⦌", "⦍⦐", "⦏⦎", "⦑⦒", "⦓⦔",
        "⦕⦖", "⦗⦘", "⧼⧽", "⸂⸃", "⸄⸅", "⸉⸊", "⸌⸍", "⸜⸝", "⸠⸡", "⸢⸣", "⸤⸥", "⸦⸧", "⸨⸩", "〈〉",
        "《》", "「」", "『』", "【】", "〔〕", "〖〗", "〘〙", "〚〛", "﹙﹚", "﹛﹜", "﹝﹞", "﹤﹥", "（）",
        "＜＞", "［］", "｛｝", "｟｠", "｢｣");

    /// <summary>
    /// The presentation direction of each maximal run of one presented line.
    /// </summary>
    internal static IReadOnlyList<BidiRun> VisualRuns(string line) =>
        VisualRuns(line, 0, line.Length);

    /// <summary>
    /// The maximal runs of one direction within a slice of a paragraph, in
    /// the order they are shown - left to right. The levels are resolved
    /// over the whole paragraph, so a slice reorders as it would within it.
    /// </summary>
    internal static IReadOnlyList<BidiRun> VisualRuns(string paragraph, int start, int length)
    {
        string text = paragraph.Substring(start, length);

        // One element per grapheme cluster: a cluster classifies as its
        // first character does.
        List<(int Start, string Element)> elements = Elements(text);
        if (elements.Count == 0)
        {
            // An empty slice yields no runs. Substring above throws when start and length fall
            // outside the paragraph.
            return Array.Empty<BidiRun>();
        }

        // A slice without right-to-left text is a single run in its own order.
        if (!elements.Any(element => Classify(element.Element) == Kind.R))
        {
            // The levels are never computed in this case. Text with no R-class element stays in
            // typing order, even with numbers, tabs or marks in it.
            return [new BidiRun(text, false)];
        }

        // Levels are resolved over the whole paragraph, so neutrals at the slice edges take their
        // direction from text outside the slice. The arrays are indexed by paragraph position,
        // which is why start is added below.
        int[] levels = ResolveLevels(paragraph, out Kind[] originalByChar);

        // L1: segment separators, and the whitespace before one or at the
        // end of the line, go back to the paragraph level; then L2 over
        // those levels.
        int count = elements.Count;
        var elementLevel = new int[count];
        var original = new Kind[count];
        for (int index = 0; index < count; index++)
        {
            // Element starts are relative to the slice text, so start is added to reach the
            // paragraph position. The first character of each element stands for the whole
            // element.
            elementLevel[index] = levels[start + elements[index].Start];
            original[index] = originalByChar[start + elements[index].Start];
        }

        // This starts as true because whitespace at the very end of the slice counts as the end of
        // the line and goes back to level 0.
        var whitespaceRunEnd = true;
        for (int index = count - 1; index >= 0; index--)
        {
            if (original[index] == Kind.S)
            {
                // Level 0 is the paragraph level, since the paragraph here is always left to
                // right: the neutral rules and W7 both default to L.
                elementLevel[index] = 0;
                whitespaceRunEnd = true;
            }
            else if (whitespaceRunEnd && original[index] == Kind.WS)
            {
                elementLevel[index] = 0;
            }
            else
            {
                // Any other element ends the trailing whitespace. Whitespace before it keeps its
                // resolved level unless a segment separator follows.
                whitespaceRunEnd = false;
            }
        }

        // L2: from the highest level down to 1, reverse every maximal run
        // of elements at that level or above.
        var order = Enumerable.Range(0, count).ToArray();
        // The highest level is at most 2, because only levels 0, 1 and 2 are ever assigned.
        var highest = elementLevel.Max();
        for (int level = highest; level >= 1; level--)
        {
            for (int index = 0; index < count; index++)
            {
                if (elementLevel[order[index]] < level)
                {
                    continue;
                }

                int end = index;
                while (end < count && elementLevel[order[end]] >= level)
                {
                    end++;
                }

                // Worked example: levels 0,1,1,2,2,0. Level 2 reverses positions 3..4, giving
                // order 0,1,2,4,3,5. Level 1 then reverses positions 1..4, giving 0,3,4,2,1,5. The
                // number 3,4 ends up forward inside the reversed Hebrew.
                Array.Reverse(order, index, end - index);
                // The loop's increment then resumes at end, the first element below this level, so
                // no element is reversed twice at one level.
                index = end - 1;
            }
        }

        // The reordered elements merged into maximal runs of equal level
        // that are contiguous in typing order; an odd level is a
        // right-to-left run. The runs come out leftmost first.
        var runs = new List<BidiRun>();
        var groupStart = 0;
        while (groupStart < count)
        {
            int groupLevel = elementLevel[order[groupStart]];
            // An even level is shown left to right, so its order values rise by one; an odd
            // level's fall by one.
            var forward = groupLevel % 2 == 0;
            int step = forward ? 1 : -1;
            var groupEnd = groupStart + 1;
            // A group ends where the level changes or the typing order stops stepping by one in
            // the group's direction. This keeps two same-level runs that L2 placed side by side,
            // such as two Hebrew words split by a number, as separate runs.
            while (groupEnd < count
                && elementLevel[order[groupEnd]] == groupLevel
                && order[groupEnd] == order[groupEnd - 1] + step)
            {
                groupEnd++;
            }

            // A run's text is kept in typing order; a backward group starts
            // at its last visual element.
            int first = forward ? order[groupStart] : order[groupEnd - 1];
            var run = new StringBuilder();
            // A backward group's order values fall by one at each step, so its lowest typing
            // position is at groupEnd - 1. For example, order 7,6,5 gives first = 5, and the text
            // is taken from 5, 6, 7 in typing order.
            for (int position = first; position < first + groupEnd - groupStart; position++)
            {
                run.Append(elements[position].Element);
            }

            runs.Add(new BidiRun(run.ToString(), !forward));

            groupStart = groupEnd;
        }

        return runs;
    }

    /// <summary>
    /// The line as it is shown, left to right, for drawing glyph by glyph:
    /// each right-to-left run reversed by grapheme cluster, its paired
    /// signs mirrored.
    /// </summary>
    internal static string Visual(string line) =>
        string.Concat(VisualRuns(line).Select(run => run.RightToLeft
            ? string.Concat(Elements(run.Text).Select(element => Mirrored(element.Element)).Reverse())
            : run.Text));

    /// <summary>
    /// The mirror image of a single-character element, or the element
    /// itself where it has none.
    /// </summary>
    internal static string Mirrored(string element) =>
        element.Length == 1 && MirrorPairs.TryGetValue(element[0], out char mirror)
            ? mirror.ToString()
            : element;

    /// <summary>
    /// The per-character embedding levels of <paramref name="paragraph"/>,
    /// computed once for the paragraph and indexed by position, together
    /// with each character's original class.
    /// </summary>
    private static int[] ResolveLevels(string paragraph, out Kind[] originalByChar)
    {
        List<(int Start, string Element)> elements = Elements(paragraph);
        int count = elements.Count;
        Kind[] original = elements
            .Select(element => Classify(element.Element))
            .ToArray();
        Kind[] types = (Kind[])original.Clone();

        // W1: a non-spacing mark takes the class of the element before it;
        // at the start of the text it is left to right.
        for (int index = 0; index < count; index++)
        {
            if (types[index] == Kind.NSM)
            {
                // Types are updated in place, so a chain of marks all inherit the class of the
                // first non-mark before them.
                types[index] = index == 0 ? Kind.L : types[index - 1];
            }
        }

        // W4: a single separator between two numbers of one kind joins them.
        for (int index = 1; index + 1 < count; index++)
        {
            bool betweenNumbers = types[index - 1] == Kind.EN
                && types[index + 1] == Kind.EN;

            if (betweenNumbers
                && (types[index] == Kind.ES || types[index] == Kind.CS))
            {
                types[index] = Kind.EN;
            }
            else if (types[index - 1] == Kind.AN
                && types[index + 1] == Kind.AN
                && types[index] == Kind.CS)
            {
                types[index] = Kind.AN;
            }
        }

        for (int index = 0; index < count; index++)
        {
            if (types[index] != Kind.ET)
            {
                continue;
            }

            // W5: a run of number terminators next to a European number
            // becomes part of that number.
            int runEnd = index;
            while (runEnd < count && types[runEnd] == Kind.ET)
            {
                runEnd++;
            }

            // The element before may already be EN through W4, as in "1+2%", where the % joins the
            // number.
            bool number = (index > 0 && types[index - 1] == Kind.EN)
                || (runEnd < count && types[runEnd] == Kind.EN);
            if (number)
            {
                for (int position = index; position < runEnd; position++)
                {
                    types[position] = Kind.EN;
                }
            }

            index = runEnd - 1;
        }

        // W6: the remaining separators and terminators are neutral.
        for (int index = 0; index < count; index++)
        {
            if (types[index] is Kind.ET or Kind.ES or Kind.CS)
            {
                types[index] = Kind.ON;
            }
        }

        // W7: a European number after left-to-right text is left to right.
        var strong = Kind.L;
        for (int index = 0; index < count; index++)
        {
            if (types[index] is Kind.L or Kind.R)
            {
                strong = types[index];
            }
            else if (types[index] == Kind.EN && strong == Kind.L)
            {
                types[index] = Kind.L;
            }
        }

        // N1 and N2: a run of neutrals between text of one direction takes
        // that direction, and otherwise the paragraph direction.
        for (int index = 0; index < count; index++)
        {
            if (!IsNeutral(types[index]))
            {
                continue;
            }

            int runEnd = index + 1;
            while (runEnd < count && IsNeutral(types[runEnd]))
            {
                runEnd++;
            }

            // The paragraph edges count as L. Numbers count as R, so neutrals between a number and
            // Hebrew become right to left.
            Kind before = index == 0 ? Kind.L : Direction(types[index - 1]);
            Kind after = runEnd == count ? Kind.L : Direction(types[runEnd]);
            // If the two sides disagree, the neutrals take the paragraph direction, which is
            // always L here.
            Kind resolved = before == after ? before : Kind.L;

            for (int position = index; position < runEnd; position++)
            {
                types[position] = resolved;
            }

            index = runEnd - 1;
        }

        // The levels: right-to-left text at 1, numbers at 2, the rest at 0,
        // recorded for every character of each element beside its original
        // class.
        var levels = new int[paragraph.Length];
        originalByChar = new Kind[paragraph.Length];
        for (int index = 0; index < count; index++)
        {
            // A European number that W7 turned into L lands at level 0. Only numbers in
            // right-to-left context reach level 2.
            int level = types[index] switch
            {
                Kind.R => 1,
                Kind.EN or Kind.AN => 2,
                _ => 0,
            };

            (int elementStart, string element) = elements[index];
            // Every character of a multi-character element gets the same level and class, so any
            // position inside it can be used to look them up.
            for (int position = elementStart; position < elementStart + element.Length; position++)
            {
                levels[position] = level;
                originalByChar[position] = original[index];
            }
        }

        return levels;
    }

    /// <summary>
    /// Each grapheme cluster of <paramref name="text"/> with its starting
    /// position.
    /// </summary>
    private static List<(int Start, string Element)> Elements(string text)
    {
        var elements = new List<(int Start, string Element)>();
        var enumerator = StringInfo.GetTextElementEnumerator(text);
        while (enumerator.MoveNext())
        {
            elements.Add((enumerator.ElementIndex, enumerator.GetTextElement()));
        }

        return elements;
    }

    /// <summary>The direction a class presents as: numbers as right to left.</summary>
    private static Kind Direction(Kind kind) =>
        kind is Kind.EN or Kind.AN ? Kind.R : kind;

    /// <summary>Whether a class is resolved by the neutral rules.</summary>
    private static bool IsNeutral(Kind kind) =>
        kind is Kind.WS or Kind.S or Kind.ON;

    /// <summary>The class of an element: that of its first character.</summary>
    private static Kind Classify(string element)
    {
        // Only the first scalar of the element is decoded; the rest of the element is ignored. An
        // unpaired surrogate decodes to the replacement character.
        Rune.DecodeFromUtf16(element.AsSpan(), out Rune rune, out _);
        return Classify(rune);
    }

    /// <summary>The bidirectional class of one character.</summary>
    private static Kind Classify(Rune rune)
    {
        int value = rune.Value;

        // The Hebrew alternative plus sign separates, although it lies among
        // the Hebrew presentation forms.
        if (value == 0xFB29)
        {
            return Kind.ES;
        }

        // Hebrew, the right-to-left mark and the Hebrew presentation forms.
        if (value is (>= 0x0590 and <= 0x05FF) or 0x200F or (>= 0xFB1D and <= 0xFB4F))
        {
            return Kind.R;
        }

        if (value is (>= 0x0030 and <= 0x0039) or 0x00B2 or 0x00B3 or 0x00B9
            or (>= 0x06F0 and <= 0x06F9) or 0x2070 or (>= 0x2074 and <= 0x2079)
            or (>= 0x2080 and <= 0x2089) or (>= 0x2488 and <= 0x249B)
            or (>= 0xFF10 and <= 0xFF19) or (>= 0x1F100 and <= 0x1F10A))
        {
            return Kind.EN;
        }

        if (value is (>= 0x0660 and <= 0x0669) or 0x066B or 0x066C)
        {
            return Kind.AN;
        }

        // Arabic, Syriac, Thaana and the Arabic presentation forms, apart from their marks.
        if (value is (>= 0x0600 and <= 0x07BF) or (>= 0xFB50 and <= 0xFDFF) or (>= 0xFE70 and <= 0xFEFC)
            && Rune.GetUnicodeCategory(rune) is not (UnicodeCategory.NonSpacingMark or UnicodeCategory.Format))
        {
            return Kind.R;
        }

        if (value is 0x002B or 0x002D or 0x207A or 0x207B or 0x208A or 0x208B
            or 0x2212 or 0xFE62 or 0xFE63 or 0xFF0B or 0xFF0D)
        {
            return Kind.ES;
        }

        if (value is (>= 0x0023 and <= 0x0025) or (>= 0x00A2 and <= 0x00A5)
            or 0x00B0 or 0x00B1 or 0x058F or 0x0E3F or 0x17DB
            or (>= 0x2030 and <= 0x2034) or (>= 0x20A0 and <= 0x20CF)
            or 0x212E or 0x2213 or 0xFE5F or 0xFE69 or 0xFE6A
            or (>= 0xFF03 and <= 0xFF05) or 0xFFE0 or 0xFFE1 or 0xFFE5 or 0xFFE6)
        {
            return Kind.ET;
        }

        if (value is 0x002C or 0x002E or 0x002F or 0x003A or 0x00A0 or 0x202F
            or 0x2044 or 0xFE50 or 0xFE52 or 0xFE55 or 0xFF0C or 0xFF0E or 0xFF0F
            or 0xFF1A)
        {
            return Kind.CS;
        }

        if (value == 0x0009)
        {
            return Kind.S;
        }

        if (value is 0x0020 or 0x1680 or (>= 0x2000 and <= 0x200A) or 0x2028
            or 0x205F or 0x3000)
        {
            return Kind.WS;
        }

        if (value == 0x200E)
        {
            return Kind.L;
        }

        // Spacing modifier letters: some are letters, the rest neutral.
        if (value is >= 0x02B9 and <= 0x02FF)
        {
            // The listed sub-ranges are neutral, and everything else from 0x02BB to 0x02EE is a
            // letter.
            return value is <= 0x02BA or (>= 0x02C2 and <= 0x02CF)
                or (>= 0x02D2 and <= 0x02DF) or (>= 0x02E5 and <= 0x02ED)
                or >= 0x02EF
                ? Kind.ON
                : Kind.L;
        }

        // Format characters are treated as marks here, so W1 gives them the class of the element
        // before them.
        return Rune.GetUnicodeCategory(rune) switch
        {
            UnicodeCategory.NonSpacingMark
                or UnicodeCategory.EnclosingMark
                or UnicodeCategory.Format => Kind.NSM,
            UnicodeCategory.UppercaseLetter
                or UnicodeCategory.LowercaseLetter
                or UnicodeCategory.TitlecaseLetter
                or UnicodeCategory.ModifierLetter
                or UnicodeCategory.OtherLetter
                or UnicodeCategory.SpacingCombiningMark
                or UnicodeCategory.DecimalDigitNumber
                or UnicodeCategory.LetterNumber
                or UnicodeCategory.PrivateUse => Kind.L,
            // Regional indicator symbols read left to right.
            _ => value is >= 0x1F1E6 and <= 0x1F1FF ? Kind.L : Kind.ON,
        };
    }

    /// <summary>
    /// The mirror table in both directions from its two-character pairs.
    /// </summary>
    private static Dictionary<char, char> BuildMirrorPairs(params string[] pairs)
    {
        var mirrors = new Dictionary<char, char>();
        foreach (string pair in pairs)
        {
            // Each pair is entered both ways. If a character appears in more than one pair, the
            // later pair's mapping overwrites the earlier one.
            mirrors[pair[0]] = pair[1];
            mirrors[pair[1]] = pair[0];
        }

        return mirrors;
    }

    private enum Kind
    {
        L,
        R,
        EN,
        AN,
        ES,
        ET,
        CS,
        NSM,
        WS,
        S,
        ON,
    }
}
