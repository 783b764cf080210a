using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace KillerPDF.Services;

internal static class RecentFilesList
{
    internal static List<string> With(IEnumerable<string> existing, string path, int max)
    {
        string added = Normalize(path);
        var list = new List<string>(existing);
        list.RemoveAll(p => string.Equals(Normalize(p), added, StringComparison.OrdinalIgnoreCase));
        list.Insert(0, added);
        while (list.Count > max)
        {
            list.RemoveAt(list.Count - 1);
        }

        return list;
    }

    internal static string DateLabel(DateTime written)
    {
        return written.ToString("d", CultureInfo.CurrentCulture);
    }

    private static string Normalize(string path)
    {
        try
        {
            return Path.GetFullPath(path);
        }
        catch (Exception)
        {
            return path;
        }
    }
}
