/*
 * Parses a translation resource dictionary with a restricted XmlReader and returns each entry as a
 * key mapped to a string or a double. Read checks the root and its attributes, then walks the
 * children one at a time, checking each name, namespace and attribute before ReadText collects the
 * value. Any deviation throws FormatException, so the caller gets either every entry or none.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;

namespace KillerPDF.Services;

/// <summary>
/// Reads a translation file as static data instead of loading it as XAML, which could construct objects
/// and run code. Only keyed strings and numbers are accepted, and only for keys the English dictionary knows.
/// </summary>
internal static class TranslationFileReader
{
    /// <summary>A translation is a few kilobytes; anything this large is not one.</summary>
    internal const long MaximumFileBytes = 8 * 1024 * 1024;

    private const string PresentationNamespace = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
    private const string XamlNamespace = "http://schemas.microsoft.com/winfx/2006/xaml";
    private const string XmlNamespace = "http://www.w3.org/XML/1998/namespace";

    internal static Dictionary<string, object> Read(Stream stream, ICollection<string> knownKeys)
    {
        // Only a seekable stream can be measured first; for others the MaxCharactersInDocument
        // limit below is the cap, and it counts characters rather than bytes.
        if (stream.CanSeek && stream.Length > MaximumFileBytes)
            throw new FormatException("The translation file is too large.");
        // With DTDs prohibited and no resolver, no entity can be declared or fetched from
        // elsewhere.
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            IgnoreComments = true,
            IgnoreProcessingInstructions = true,
            IgnoreWhitespace = true,
            MaxCharactersInDocument = MaximumFileBytes,
        };
        var entries = new Dictionary<string, object>(StringComparer.Ordinal);
        using XmlReader reader = XmlReader.Create(stream, settings);
        reader.MoveToContent();
        if (reader.LocalName != "ResourceDictionary" || reader.NamespaceURI != PresentationNamespace)
            throw new FormatException("The root element must be a ResourceDictionary.");
        // Only namespace declarations are allowed on the root.
        if (reader.MoveToFirstAttribute())
            do
            {
                // Accepts the default declaration (xmlns) and prefixed ones (xmlns:x); any other
                // attribute, such as x:Class, is rejected.
                if (reader.Prefix != "xmlns" && reader.Name != "xmlns")
                    throw new FormatException($"The ResourceDictionary attribute {reader.Name} is not allowed.");
            } while (reader.MoveToNextAttribute());
        reader.MoveToElement();
        if (reader.IsEmptyElement) return entries;
        reader.Read();
        // Each pass consumes one whole entry, leaving the reader on the next sibling or on the
        // root's end tag, which ends the loop.
        while (reader.NodeType != XmlNodeType.EndElement)
        {
            if (reader.NodeType != XmlNodeType.Element)
                throw new FormatException("Only keyed string and number entries are allowed.");
            bool isString = reader.LocalName == "String";
            bool isNumber = reader.LocalName == "Double";
            // Needs both the name and a System namespace, e.g. sys:String with sys mapped to
            // clr-namespace:System;assembly=mscorlib.
            if (!isString && !isNumber || !IsSystemNamespace(reader.NamespaceURI))
                throw new FormatException($"The element {reader.Name} is not allowed.");
            string? key = null;
            if (reader.MoveToFirstAttribute())
                do
                {
                    // The key must come from the XAML namespace; a plain Key attribute is rejected
                    // like any other.
                    if (reader.LocalName == "Key" && reader.NamespaceURI == XamlNamespace) key = reader.Value;
                    else if (reader.LocalName != "space" || reader.NamespaceURI != XmlNamespace)
                        throw new FormatException($"The attribute {reader.Name} is not allowed.");
                } while (reader.MoveToNextAttribute());
            reader.MoveToElement();
            if (key is null or "") throw new FormatException("Every entry needs an x:Key.");
            if (!knownKeys.Contains(key)) throw new FormatException($"The key {key} is not in the English strings.");
            if (entries.ContainsKey(key)) throw new FormatException($"The key {key} appears twice.");
            string text;
            if (reader.IsEmptyElement)
            {
                text = string.Empty;
                // Steps past the self-closing element so the loop sees the next sibling.
                reader.Read();
            }
            else text = ReadText(reader, key);
            // Parsing with the invariant culture turns "1.5" into 1.5 on every machine; NaN and
            // infinities parse but are rejected.
            entries[key] = isString
                ? text
                : double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
                    && !double.IsNaN(value) && !double.IsInfinity(value)
                    ? value
                    : throw new FormatException($"The entry {key} is not a number.");
        }
        return entries;
    }

    private static string ReadText(XmlReader reader, string key)
    {
        // Moves from the start tag into its content, joins text and CDATA pieces in order, throws
        // on a nested element, then steps past the end tag.
        reader.Read();
        string value = string.Empty;
        while (reader.NodeType != XmlNodeType.EndElement)
        {
            XmlNodeType type = reader.NodeType;
            if (type != XmlNodeType.Text && type != XmlNodeType.CDATA && type != XmlNodeType.Whitespace
                                         && type != XmlNodeType.SignificantWhitespace)
                throw new FormatException($"The entry {key} may contain only text.");
            value += reader.Value;
            reader.Read();
        }
        reader.Read();
        return value;
    }

    /// <summary>
    /// The assembly part must be exactly mscorlib, System.Runtime or netstandard.
    /// </summary>
    private static bool IsSystemNamespace(string uri) =>
        uri.StartsWith("clr-namespace:System;assembly=", StringComparison.Ordinal)
        && uri["clr-namespace:System;assembly=".Length..] is "mscorlib" or "System.Runtime" or "netstandard";
}
