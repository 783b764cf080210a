using System.Globalization;
using System.Text;

namespace KillerPDF;

/// <summary>
/// Ranked matching for the command palette: diacritics and case are folded,
/// words split, and each query token must hit somewhere in the command.
/// Pure function, no UI.
/// </summary>
internal static class CommandSearch
{
  /// <summary>
  /// Returned by <see cref="ScoreText"/> when a query token is absent.
  /// </summary>
  internal const int NoMatch = -1;

  /// <summary>
  /// Decomposes to FormD and drops the combining marks, so accented letters fold to their base
  /// letter. Each run of non-alphanumerics becomes one space, with none at either end: "
  /// Gray-Scale!" gives "gray scale".
  /// </summary>
  internal static string Normalize(string text)
  {
    var sb = new StringBuilder(text.Length);
    var pendingSpace = false;
    var decomposed = text.Normalize(NormalizationForm.FormD);
    for (int i = 0; i < decomposed.Length; i++)
    {
      char c = decomposed[i];
      if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark)
        continue;
      if (char.IsLetterOrDigit(c))
      {
        // The sb.Length check drops leading separators. Trailing ones never emit a space, because
        // a space is only written before the next letter.
        if (pendingSpace && sb.Length > 0) sb.Append(' ');
        sb.Append(char.ToLowerInvariant(c));
        pendingSpace = false;
      }
      else
      {
        pendingSpace = true;
      }
    }
    return sb.ToString();
  }

  /// <summary>
  /// Returns the best weighted field score, NoMatch when no field hits, and 0 for a query that
  /// normalizes to nothing.
  /// </summary>
  internal static int Score(string query, params (string? Text, int Weight)[] fields)
  {
    var q = Normalize(query);
    if (q.Length == 0) return 0;
    int best = NoMatch;
    foreach (var (rawText, weight) in fields)
    {
      if (string.IsNullOrWhiteSpace(rawText)) continue;
      int s = ScoreText(q, Normalize(rawText));
      // Weight is a percentage: 800 at weight 50 gives 400. The floor of 1 keeps a real hit from
      // rounding down to a miss.
      if (s > 0) best = Math.Max(best, Math.Max(1, s * weight / 100));
    }
    return best;
  }

  /// <summary>
  /// Both arguments must already be normalized, which is what keeps the word split free of empty
  /// entries. One missed token rejects the whole text, and a whole-query prefix earns 200 extra.
  /// </summary>
  internal static int ScoreText(string query, string text)
  {
    if (query.Length == 0 || text.Length == 0) return NoMatch;
    var words = text.Split(' ');
    int total = 0;
    foreach (var token in query.Split(' ', StringSplitOptions.RemoveEmptyEntries))
    {
      int s = ScoreToken(token, text, words);
      if (s < 0) return NoMatch;
      total += s;
    }
    if (text.StartsWith(query, StringComparison.Ordinal)) total += 200;
    return total;
  }

  /// <summary>
  /// Tiers, highest first: whole-text prefix 700-900, where a shorter remainder scores higher
  /// ("gre" in "greyscale" scores 894). Then word prefix 700-800, losing 10 per later word;
  /// substring 450-600; initials 550; letters in order 120-440; one typo 250.
  /// </summary>
  private static int ScoreToken(string token, string text, string[] words)
  {
    if (text.StartsWith(token, StringComparison.Ordinal))
      return 900 - Math.Min(200, text.Length - token.Length);
    for (int i = 0; i < words.Length; i++)
      if (words[i].StartsWith(token, StringComparison.Ordinal))
        return 800 - Math.Min(100, i * 10);
    int mid = text.IndexOf(token, StringComparison.Ordinal);
    if (mid >= 0)
      return 600 - Math.Min(150, mid);
    if (token.Length >= 2)
    {
      string initials = Initials(words);
      // A single-word title's initial is just its first letter -- already
      // an exact prefix hit of the word -- so initials only count when
      // the command has more than one word to initial.
      if (words.Length >= 2 && initials.StartsWith(token, StringComparison.Ordinal))
        return 550;
    }
    int spread = LettersInOrder(token, text);
    if (spread >= 0) return spread;
    // Typo tolerance applies only to tokens of four or more letters.
    if (token.Length >= 4)
    {
      foreach (var word in words)
        if (WithinOneSlip(token, word)) return 250;
    }
    return NoMatch;
  }

  private static string Initials(string[] words)
  {
    var sb = new StringBuilder(words.Length);
    foreach (var word in words)
      if (word.Length > 0) sb.Append(word[0]);
    return sb.ToString();
  }

  /// <summary>
  /// Letters in order but spread apart -- "typing the outline of the
  /// word", which is how people actually abbreviate "grsc" to
  /// "greyscale". Gaps and skipped words cost, contiguity pays, so the
  /// tight run still beats the loose one.
  /// </summary>
  private static int LettersInOrder(string token, string text)
  {
    // Scoring: 325 base, minus 6 per skipped character, plus 12 times the current contiguous run,
    // plus 25 when a letter opens a word. "grsc" in "greyscale" gives 325+12-12+12 = 337.
    if (token.Length < 2) return NoMatch; // a single letter is a prefix test
    int best = NoMatch;
    for (int start = 0; start < text.Length; start++)
    {
      if (text[start] != token[0]) continue;
      // Matches may only start at the beginning of a word.
      if (start > 0 && text[start - 1] != ' ') continue;
      int q = 1, pos = start, run = 0, gaps = 0;
      int score = 325;
      for (int i = start + 1; i < text.Length && q < token.Length; i++)
      {
        if (text[i] != token[q]) continue;
        int g = i - pos - 1;
        gaps += g;
        score -= g * 6;
        run = g == 0 ? run + 1 : 0;
        score += run * 12;
        if (text[i - 1] == ' ') score += 25;
        pos = i;
        q++;
      }
      if (q < token.Length) continue;
      // More skipped characters than twice the token length is too loose to count.
      if (gaps > token.Length * 2) continue;
      best = Math.Max(best, Math.Min(score, 440));
    }
    return best >= 120 ? best : NoMatch;
  }

  /// <summary>
  /// The first letter must agree. The token is compared with the word's prefixes of its own length
  /// plus or minus one, so a misspelt start of a longer word still counts: "prnit" reaches
  /// "printing".
  /// </summary>
  private static bool WithinOneSlip(string token, string word)
  {
    if (word.Length == 0 || word[0] != token[0]) return false;
    for (int len = token.Length - 1; len <= token.Length + 1; len++)
    {
      if (len < 1 || len > word.Length) continue;
      if (EditDistance(token, word[..len]) <= 1) return true;
    }
    return false;
  }

  /// <summary>
  /// Levenshtein with adjacent swaps costing one edit, so "prnit" to "print" is 1.
  /// </summary>
  private static int EditDistance(string a, string b)
  {
    var d = new int[a.Length + 1, b.Length + 1];
    for (int i = 0; i <= a.Length; i++) d[i, 0] = i;
    for (int j = 0; j <= b.Length; j++) d[0, j] = j;
    for (int i = 1; i <= a.Length; i++)
    {
      for (int j = 1; j <= b.Length; j++)
      {
        int cost = a[i - 1] == b[j - 1] ? 0 : 1;
        d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1), d[i - 1, j - 1] + cost);
        if (i > 1 && j > 1 && a[i - 1] == b[j - 2] && a[i - 2] == b[j - 1])
          d[i, j] = Math.Min(d[i, j], d[i - 2, j - 2] + 1);
      }
    }
    return d[a.Length, b.Length];
  }
}
