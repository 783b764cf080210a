using System.Globalization;
using System.Text;

namespace KillerPDF.Services;

/// <summary>
/// A spreadsheet number as its cell shows it, from the cell's number format: a built-in format id
/// or a custom format code. A code holds up to four sections (positive; negative; zero; text) of
/// digit placeholders (<c>0 # ?</c>), grouping and scaling commas, percent, scientific notation,
/// fractions, dates and times, and literals. Colours and conditions in brackets are read past: a
/// cell draws in its font's colour, and the section is picked by the sign alone.
/// </summary>
internal static class OfficeNumberFormat
{
    private enum Part { Literal, Digit, Point, Comma, Percent, Exponent, Slash, General, Date, Elapsed, AmPm, Fraction }

    private readonly record struct Token(Part Part, string Text);

    internal static string Format(double value, int numberFormatId, string? formatCode, bool date1904, CultureInfo culture)
    {
        List<string> sections = Sections(formatCode ?? BuiltIn(numberFormatId, culture));
        // The fourth section is for text; a number picks among the first three by its sign. With
        // one section a negative number keeps its minus sign; the others write their own.
        int numeric = Math.Min(sections.Count, 3);
        string section = numeric == 1 || value > 0 ? sections[0]
            : value < 0 ? sections[1]
            : numeric == 3 ? sections[2] : sections[0];
        bool minus = value < 0 && numeric == 1;
        List<Token> tokens = Tokens(section);
        if (tokens.Any(token => token.Part is Part.Date or Part.Elapsed or Part.AmPm))
            return value >= 0 && value < 2958466 ? DateText(value, tokens, date1904, culture) : General(value, culture);
        return NumberText(Math.Abs(value), minus, tokens, culture);
    }

    /// <summary>The code each built-in id stands for; the currency and date ids follow the culture.</summary>
    private static string BuiltIn(int id, CultureInfo culture)
    {
        string money = "\"" + culture.NumberFormat.CurrencySymbol + "\"";
        string date = culture.DateTimeFormat.ShortDatePattern.Replace('M', 'm').Replace('\'', '"');
        return id switch
        {
            1 => "0",
            2 => "0.00",
            3 => "#,##0",
            4 => "#,##0.00",
            5 => $"{money}#,##0_);({money}#,##0)",
            6 => $"{money}#,##0_);[Red]({money}#,##0)",
            7 => $"{money}#,##0.00_);({money}#,##0.00)",
            8 => $"{money}#,##0.00_);[Red]({money}#,##0.00)",
            9 => "0%",
            10 => "0.00%",
            11 => "0.00E+00",
            12 => "# ?/?",
            13 => "# ??/??",
            14 => date,
            15 => "d-mmm-yy",
            16 => "d-mmm",
            17 => "mmm-yy",
            18 => "h:mm AM/PM",
            19 => "h:mm:ss AM/PM",
            20 => "h:mm",
            21 => "h:mm:ss",
            22 => date + " h:mm",
            37 => "#,##0 ;(#,##0)",
            38 => "#,##0 ;[Red](#,##0)",
            39 => "#,##0.00;(#,##0.00)",
            40 => "#,##0.00;[Red](#,##0.00)",
            41 => "_(* #,##0_);_(* (#,##0);_(* \"-\"_);_(@_)",
            42 => $"_({money}* #,##0_);_({money}* (#,##0);_({money}* \"-\"_);_(@_)",
            43 => "_(* #,##0.00_);_(* (#,##0.00);_(* \"-\"??_);_(@_)",
            44 => $"_({money}* #,##0.00_);_({money}* (#,##0.00);_({money}* \"-\"??_);_(@_)",
            45 => "mm:ss",
            46 => "[h]:mm:ss",
            47 => "mmss.0",
            48 => "##0.0E+0",
            49 => "@",
            _ => "General",
        };
    }

    /// <summary>Splits at the semicolons that are not quoted, escaped or bracketed.</summary>
    private static List<string> Sections(string code)
    {
        List<string> sections = [];
        int start = 0;
        for (int i = 0; i < code.Length; i++)
        {
            char c = code[i];
            if (c == '"') { int end = code.IndexOf('"', i + 1); i = end < 0 ? code.Length : end; }
            else if (c == '[') { int end = code.IndexOf(']', i + 1); i = end < 0 ? code.Length : end; }
            else if (c is '\\' or '_' or '*') i++;
            else if (c == ';') { sections.Add(code[start..i]); start = i + 1; }
        }
        sections.Add(code[Math.Min(start, code.Length)..]);
        return sections;
    }

    private static List<Token> Tokens(string section)
    {
        List<Token> tokens = [];
        void Literal(string text) => tokens.Add(new Token(Part.Literal, text));
        for (int i = 0; i < section.Length; i++)
        {
            char c = section[i], lower = char.ToLowerInvariant(c);
            ReadOnlySpan<char> rest = section.AsSpan(i);
            if (c == '"')
            {
                int end = section.IndexOf('"', i + 1);
                if (end < 0) end = section.Length;
                Literal(section[(i + 1)..end]);
                i = end;
            }
            else if (c == '\\' && i + 1 < section.Length) Literal(section[++i].ToString());
            // _x leaves room as wide as x; a space stands in for it. *x repeats x to fill the
            // cell, which a drawn page does not do.
            else if (c == '_' && i + 1 < section.Length) { Literal(" "); i++; }
            else if (c == '*') i++;
            else if (c == '[')
            {
                int end = section.IndexOf(']', i + 1);
                if (end < 0) end = section.Length;
                string inside = section[(i + 1)..end].ToLowerInvariant();
                if (inside.Length > 0 && inside.All(letter => letter == inside[0]) && inside[0] is 'h' or 'm' or 's')
                    tokens.Add(new Token(Part.Elapsed, inside));
                // [$€-407] is a currency symbol with its locale; the symbol is what shows.
                else if (inside.StartsWith('$'))
                    Literal(section[(i + 2)..end].Split('-')[0]);
                i = end;
            }
            else if (rest.StartsWith("General", StringComparison.OrdinalIgnoreCase)) { tokens.Add(new Token(Part.General, "")); i += 6; }
            else if (rest.StartsWith("AM/PM", StringComparison.OrdinalIgnoreCase)) { tokens.Add(new Token(Part.AmPm, rest[..5].ToString())); i += 4; }
            else if (rest.StartsWith("A/P", StringComparison.OrdinalIgnoreCase)) { tokens.Add(new Token(Part.AmPm, rest[..3].ToString())); i += 2; }
            else if (lower is 'y' or 'm' or 'd' or 'h' or 's')
            {
                int end = i;
                while (end < section.Length && char.ToLowerInvariant(section[end]) == lower) end++;
                tokens.Add(new Token(Part.Date, new string(lower, end - i)));
                i = end - 1;
            }
            else if (c == '.' && tokens.LastOrDefault(token => token.Part is Part.Date or Part.Elapsed).Text?[0] == 's'
                     && i + 1 < section.Length && section[i + 1] == '0')
            {
                int end = i + 1;
                while (end < section.Length && section[end] == '0') end++;
                tokens.Add(new Token(Part.Fraction, section[(i + 1)..end]));
                i = end - 1;
            }
            else if (c is '0' or '#' or '?') tokens.Add(new Token(Part.Digit, c.ToString()));
            else if (c == '.') tokens.Add(new Token(tokens.Any(token => token.Part == Part.Point) ? Part.Literal : Part.Point, "."));
            else if (c == ',') tokens.Add(new Token(Part.Comma, ","));
            else if (c == '%') tokens.Add(new Token(Part.Percent, "%"));
            else if (lower == 'e' && i + 1 < section.Length && section[i + 1] is '+' or '-') { tokens.Add(new Token(Part.Exponent, section[i + 1].ToString())); i++; }
            else if (c == '/' && tokens.Any(token => token.Part == Part.Digit)) tokens.Add(new Token(Part.Slash, "/"));
            // @ places the cell's text; a number stands there as General shows it.
            else if (c == '@') tokens.Add(new Token(Part.General, ""));
            else Literal(c.ToString());
        }
        return tokens;
    }

    /// <summary>Up to ten significant digits, as a General cell shows them; very large and very small numbers in scientific form.</summary>
    private static string General(double value, CultureInfo culture)
    {
        double magnitude = Math.Abs(value);
        if (magnitude != 0 && (magnitude >= 1e11 || magnitude < 1e-9))
            return value.ToString("0.#####E+00", culture);
        double shown = double.Parse(value.ToString("G10", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        return shown.ToString("0.##########", culture);
    }

    private static string NumberText(double value, bool minus, List<Token> tokens, CultureInfo culture)
    {
        if (tokens.Count == 0)
            return "";
        if (tokens.Any(token => token.Part == Part.General))
            return string.Concat(tokens.Select(token => token.Part == Part.General ? General(minus ? -value : value, culture) : token.Text));
        int slash = tokens.FindIndex(token => token.Part == Part.Slash);
        if (slash > 0 && tokens[slash - 1].Part == Part.Digit)
            return (minus ? "-" : "") + FractionText(value, tokens, slash, culture);

        int exponent = tokens.FindIndex(token => token.Part == Part.Exponent);
        int end = exponent < 0 ? tokens.Count : exponent;
        int point = tokens.FindIndex(0, end, token => token.Part == Part.Point);
        int integerEnd = point < 0 ? end : point;
        List<int> integers = Enumerable.Range(0, integerEnd).Where(i => tokens[i].Part == Part.Digit).ToList();
        List<int> decimals = Enumerable.Range(integerEnd, end - integerEnd).Where(i => tokens[i].Part == Part.Digit).ToList();
        // A comma between integer placeholders groups thousands; each comma right after the last
        // one divides by a thousand.
        bool grouping = integers.Count > 1 && Enumerable.Range(integers[0], integers[^1] - integers[0]).Any(i => tokens[i].Part == Part.Comma);
        int lastDigit = decimals.Count > 0 ? decimals[^1] : integers.Count > 0 ? integers[^1] : -1;
        for (int i = lastDigit + 1; i < end && tokens[i].Part == Part.Comma; i++)
            value /= 1000;
        value *= Math.Pow(100, tokens.Count(token => token.Part == Part.Percent));
        int places = Math.Min(decimals.Count, 15);

        string exponentText = "";
        if (exponent >= 0)
        {
            int width = Math.Max(1, integers.Count);
            // With # among several integer places the exponent steps by their count (##0.0E+0
            // gives 12.3E+3); otherwise the integer places are all filled.
            bool stepped = width > 1 && integers.Any(i => tokens[i].Text == "#");
            int power = 0, step = stepped ? width : 1;
            if (value != 0)
            {
                power = (int)Math.Floor(Math.Log10(value));
                power = stepped ? (int)Math.Floor(power / (double)width) * width : power - (width - 1);
            }
            double mantissa = Math.Round(value / Math.Pow(10, power), places, MidpointRounding.AwayFromZero);
            // Rounding can carry into one more place (9.996 to 10.00), which moves the exponent.
            if (mantissa >= Math.Pow(10, width))
            {
                mantissa = Math.Round(mantissa / Math.Pow(10, step), places, MidpointRounding.AwayFromZero);
                power += step;
            }
            value = mantissa;
            List<Token> digits = tokens.Skip(exponent + 1).Where(token => token.Part == Part.Digit).ToList();
            string magnitude = Math.Abs(power).ToString(CultureInfo.InvariantCulture);
            magnitude = magnitude.PadLeft(digits.Count(token => token.Text == "0"), '0');
            exponentText = "E" + (power < 0 ? "-" : tokens[exponent].Text == "+" ? "+" : "") + magnitude;
        }

        string fixedText = Math.Round(value, places, MidpointRounding.AwayFromZero).ToString("F" + places, CultureInfo.InvariantCulture);
        string[] halves = fixedText.Split('.');
        // A zero integer part is no digit at all: "#.00" shows .50, while "0.00" pads it to 0.50.
        string whole = halves[0].TrimStart('0');
        string fraction = halves.Length > 1 ? halves[1] : "";
        var text = new StringBuilder();
        if (minus && (whole.Length > 0 || fraction.Any(digit => digit != '0')))
            text.Append('-');
        // Trailing zeros under # disappear and under ? become spaces, from the right.
        int keep = fraction.Length;
        while (keep > 0 && fraction[keep - 1] == '0' && tokens[decimals[keep - 1]].Text != "0")
            keep--;
        for (int i = 0; i < end; i++)
        {
            Token token = tokens[i];
            int integer = integers.IndexOf(i), decimalPlace = decimals.IndexOf(i);
            if (integer >= 0)
                text.Append(IntegerPlace(whole, integers.Count, integer, token.Text[0], grouping, culture));
            else if (decimalPlace >= 0)
                text.Append(decimalPlace < keep ? fraction[decimalPlace].ToString() : token.Text == "?" ? " " : "");
            else if (token.Part == Part.Point)
                text.Append(culture.NumberFormat.NumberDecimalSeparator);
            else if (token.Part is Part.Literal or Part.Percent)
                text.Append(token.Text);
        }
        text.Append(exponentText);
        for (int i = end + 1; i < tokens.Count; i++)
            if (tokens[i].Part == Part.Literal)
                text.Append(tokens[i].Text);
        return text.ToString();
    }

    /// <summary>
    /// What one integer placeholder shows: its digit, counted from the right, with the digits that
    /// do not fit in the first placeholder, or its padding when the number is shorter.
    /// </summary>
    private static string IntegerPlace(string digits, int count, int index, char placeholder, bool grouping, CultureInfo culture)
    {
        int position = digits.Length - count + index;
        string shown = position < 0 ? placeholder switch { '0' => "0", '?' => " ", _ => "" }
            : index == 0 ? digits[..(position + 1)] : digits[position].ToString();
        if (!grouping || shown.Trim().Length == 0)
            return shown;
        var grouped = new StringBuilder();
        // Places count from the right of the whole number, so a separator follows every third.
        int place = index == 0 && position > 0 ? digits.Length - 1 : count - 1 - index;
        foreach (char digit in shown)
        {
            grouped.Append(digit);
            if (place > 0 && place % 3 == 0)
                grouped.Append(culture.NumberFormat.NumberGroupSeparator);
            place--;
        }
        return grouped.ToString();
    }

    /// <summary>
    /// "# ?/?" and the like: a whole part when the code has one, then the closest fraction whose
    /// denominator fits its placeholders (or the fixed denominator the code names).
    /// </summary>
    private static string FractionText(double value, List<Token> tokens, int slash, CultureInfo culture)
    {
        int numeratorStart = slash;
        while (numeratorStart > 0 && tokens[numeratorStart - 1].Part == Part.Digit) numeratorStart--;
        List<Token> numerator = tokens.GetRange(numeratorStart, slash - numeratorStart);
        List<Token> wholePlaces = tokens.Take(numeratorStart).Where(token => token.Part == Part.Digit).ToList();
        List<Token> after = tokens.Skip(slash + 1).ToList();
        List<Token> denominatorPlaces = after.TakeWhile(token => token.Part == Part.Digit).ToList();
        // "# ?/8" names its denominator: the digits after the slash are literals then.
        List<Token> fixedPlaces = after.TakeWhile(token => token.Part == Part.Literal && token.Text.All(char.IsAsciiDigit)).ToList();
        string fixedDenominator = string.Concat(fixedPlaces.Select(token => token.Text));

        double whole = wholePlaces.Count > 0 ? Math.Floor(value) : 0;
        double part = value - whole;
        long bestNumerator = 0, bestDenominator = 1;
        if (int.TryParse(fixedDenominator, out int fixedValue) && fixedValue > 0)
            (bestNumerator, bestDenominator) = ((long)Math.Round(part * fixedValue, MidpointRounding.AwayFromZero), fixedValue);
        else
        {
            int largest = (int)Math.Pow(10, Math.Max(1, denominatorPlaces.Count)) - 1;
            double bestError = double.MaxValue;
            for (int denominator = 1; denominator <= largest; denominator++)
            {
                long candidate = (long)Math.Round(part * denominator, MidpointRounding.AwayFromZero);
                double error = Math.Abs(part - (double)candidate / denominator);
                if (error < bestError - 1e-12) (bestError, bestNumerator, bestDenominator) = (error, candidate, denominator);
            }
        }
        // A fraction that rounds up to one carries into the whole part.
        if (wholePlaces.Count > 0 && bestNumerator == bestDenominator) { whole++; bestNumerator = 0; }

        var text = new StringBuilder();
        string wholeDigits = whole == 0 ? "" : whole.ToString("F0", CultureInfo.InvariantCulture);
        int wholeIndex = 0;
        foreach (Token token in tokens.Take(numeratorStart))
            text.Append(token.Part == Part.Digit
                ? IntegerPlace(wholeDigits, wholePlaces.Count, wholeIndex++, token.Text[0], false, culture)
                : token.Text);
        if (bestNumerator == 0 && wholePlaces.Count > 0)
        {
            // A whole number shows no fraction; the space it would take is kept, so columns line up.
            return wholeDigits.Length == 0 ? "0"
                : text.ToString() + new string(' ', numerator.Count + 1 + Math.Max(denominatorPlaces.Count, fixedDenominator.Length));
        }
        string top = bestNumerator.ToString(CultureInfo.InvariantCulture);
        for (int i = 0; i < numerator.Count; i++)
            text.Append(IntegerPlace(top, numerator.Count, i, numerator[i].Text[0], false, culture));
        text.Append('/');
        string bottom = bestDenominator.ToString(CultureInfo.InvariantCulture);
        // ? places pad the denominator on the right, so the slashes of a column line up.
        if (denominatorPlaces.Count > 0 && denominatorPlaces[^1].Text == "?")
            bottom = bottom.PadRight(denominatorPlaces.Count);
        text.Append(bottom);
        foreach (Token token in after.Skip(denominatorPlaces.Count > 0 ? denominatorPlaces.Count : fixedPlaces.Count))
            if (token.Part == Part.Literal) text.Append(token.Text);
        return text.ToString();
    }

    private static string DateText(double value, List<Token> tokens, bool date1904, CultureInfo culture)
    {
        // Times round to the smallest unit the code shows: whole seconds unless it shows fractions.
        int fractionDigits = tokens.Where(token => token.Part == Part.Fraction).Select(token => Math.Min(token.Text.Length, 3)).DefaultIfEmpty(0).Max();
        double unit = 1000 / Math.Pow(10, fractionDigits);
        long milliseconds = (long)(Math.Round(value * 86_400_000 / unit, MidpointRounding.AwayFromZero) * unit);
        // The 1900 system counts 29 February 1900, a day that never was, so serials from 61 on
        // are one day ahead of the calendar.
        DateTime epoch = date1904 ? new DateTime(1904, 1, 1) : value < 61 ? new DateTime(1899, 12, 31) : new DateTime(1899, 12, 30);
        DateTime moment = epoch.AddMilliseconds(milliseconds);
        bool twelveHour = tokens.Any(token => token.Part == Part.AmPm);
        DateTimeFormatInfo names = culture.DateTimeFormat;
        var text = new StringBuilder();
        for (int i = 0; i < tokens.Count; i++)
        {
            Token token = tokens[i];
            int n = token.Text.Length;
            switch (token.Part)
            {
                case Part.Date:
                    char letter = token.Text[0];
                    // m means minutes right after an hour or right before seconds, and months elsewhere.
                    if (letter == 'm' && n <= 2 && (Near(tokens, i, -1) == 'h' || Near(tokens, i, 1) == 's'))
                        letter = 'n';
                    int hour = twelveHour ? (moment.Hour + 11) % 12 + 1 : moment.Hour;
                    text.Append(letter switch
                    {
                        'y' => n <= 2 ? (moment.Year % 100).ToString("00", CultureInfo.InvariantCulture) : moment.Year.ToString("0000", CultureInfo.InvariantCulture),
                        'm' => n switch
                        {
                            1 => moment.Month.ToString(CultureInfo.InvariantCulture),
                            2 => moment.Month.ToString("00", CultureInfo.InvariantCulture),
                            3 => names.AbbreviatedMonthNames[moment.Month - 1],
                            4 => names.MonthNames[moment.Month - 1],
                            _ => names.MonthNames[moment.Month - 1][..1],
                        },
                        'd' => n switch
                        {
                            1 => moment.Day.ToString(CultureInfo.InvariantCulture),
                            2 => moment.Day.ToString("00", CultureInfo.InvariantCulture),
                            3 => names.AbbreviatedDayNames[(int)moment.DayOfWeek],
                            _ => names.DayNames[(int)moment.DayOfWeek],
                        },
                        'h' => hour.ToString(n == 1 ? "0" : "00", CultureInfo.InvariantCulture),
                        'n' => moment.Minute.ToString(n == 1 ? "0" : "00", CultureInfo.InvariantCulture),
                        _ => moment.Second.ToString(n == 1 ? "0" : "00", CultureInfo.InvariantCulture),
                    });
                    break;
                case Part.Elapsed:
                    long total = milliseconds / (token.Text[0] switch { 'h' => 3_600_000, 'm' => 60_000, _ => 1000 });
                    text.Append(total.ToString(new string('0', n), CultureInfo.InvariantCulture));
                    break;
                case Part.Fraction:
                    text.Append(culture.NumberFormat.NumberDecimalSeparator)
                        .Append((moment.Millisecond / 1000.0).ToString("F" + n, CultureInfo.InvariantCulture)[2..]);
                    break;
                case Part.AmPm:
                    bool morning = moment.Hour < 12;
                    // The code's own letters and case are shown: AM/PM, am/pm, A/P.
                    text.Append(token.Text.Length == 5 ? (morning ? token.Text[..2] : token.Text[3..]) : (morning ? token.Text[..1] : token.Text[2..]));
                    break;
                default:
                    text.Append(token.Text);
                    break;
            }
        }
        return text.ToString();
    }

    /// <summary>The letter of the nearest date or time token before (-1) or after (+1) token i.</summary>
    private static char Near(List<Token> tokens, int index, int direction)
    {
        for (int i = index + direction; i >= 0 && i < tokens.Count; i += direction)
            if (tokens[i].Part is Part.Date or Part.Elapsed)
                return tokens[i].Text[0];
        return '\0';
    }
}
