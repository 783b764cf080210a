/*
 * Keeps an undo stack within an entry-count and byte budget. An entry is popped only after it has
 * been applied successfully. PushBounded pushes the new entry, then rebuilds the stack from the
 * newest entries that fit.
 */
using System;
using System.Collections.Generic;

namespace KillerPDF.Services;

internal static class UndoHistoryBudget
{
    // A rejected entry is not popped from the undo history, so the user's
    // checkpoint stays available.
    internal static bool TryApply<T>(
        Stack<T> history,
        Func<T, bool> apply)
    {
        if (history.Count == 0) return false;
        if (!apply(history.Peek())) return false;
        history.Pop();
        return true;
    }

    internal static void PushBounded<T>(
        Stack<T> history,
        T entry,
        Func<T, long> sizeOf,
        int maximumEntries,
        long maximumBytes)
    {
        ArgumentNullException.ThrowIfNull(history);
        ArgumentNullException.ThrowIfNull(sizeOf);
        ArgumentOutOfRangeException.ThrowIfLessThan(maximumEntries, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(maximumBytes, 1L);

        history.Push(entry);
        // Enumerating a Stack yields the top first, so index 0 is the newest entry.
        T[] newestFirst = [.. history];
        List<T> retained = new(Math.Min(newestFirst.Length, maximumEntries));
        long retainedBytes = 0;
        foreach (T snapshot in newestFirst)
        {
            long size = Math.Max(0, sizeOf(snapshot));
            // The newest entry is always kept, even when it is oversized. The loop stops at the
            // first entry that does not fit, so older, smaller entries are dropped too. For
            // example, with a 100-byte budget and sizes 40, 50, 30, it keeps 40 and 50. The
            // subtraction avoids overflowing the sum.
            if (retained.Count > 0 && (retained.Count >= maximumEntries ||
                size > maximumBytes - retainedBytes))
            {
                break;
            }
            retained.Add(snapshot);
            // Clamping keeps the remaining budget non-negative after an oversized first entry.
            retainedBytes = Math.Min(maximumBytes, retainedBytes + size);
        }

        history.Clear();
        // Pushing in reverse puts the newest entry back on top.
        for (int i = retained.Count - 1; i >= 0; i--)
        {
            history.Push(retained[i]);
        }
    }
}
