/*
 * Screens outgoing licensing request URIs and bodies for data that looks derived from user
 * documents: local file paths, document filenames, base64-encoded forms of either, and field names
 * containing forbidden fragments. Each check returns a message naming the location for the first
 * hit, or null when nothing matches. Values are percent-decoded up to three times before matching.
 * JSON bodies are walked recursively, so nested property names and string values are inspected
 * too. Matching relies on patterns only, and nothing is rewritten or removed.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Dalnodex.Core.Licensing;

public static class LicensingRequestPrivacyInspector
{
    /// <summary>
    /// Each entry is matched as a case-insensitive substring, so keys such as 'sourceDocumentId' or
    /// 'definitions' are rejected.
    /// </summary>
    private static readonly string[] ForbiddenFieldNameFragments =
    [
        "document",
        "filename",
        "fileName",
        "filePath",
        "localPath",
        "acronym",
        "definition"
    ];

    private static readonly Regex WindowsPathPattern = new(
        @"(?i)((?<![a-z])[a-z]:[\\/]|(?<![a-z])[a-z]%3a(?:%5c|%2f)|file://|file%3a%2f%2f|\\\\|%5c%5c)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant
    );

    /// <summary>
    /// Requires a delimiter or the string boundary on both sides of a name with a listed extension,
    /// so 'report.pdf' and 'name=notes.txt' match but 'report.pdfx' does not.
    /// </summary>
    private static readonly Regex DocumentFileNamePattern = new(
        @"(?i)(^|[\\/\s""'=:;,])[^\\/\s""'=:;,]{1,255}\.(doc|docx|docm|dot|dotx|pdf|rtf|txt|xlsx|xlsm|xls|csv|ppt|pptx)(?=$|[\\/\s""'=:;,])",
        RegexOptions.Compiled | RegexOptions.CultureInvariant
    );

    /// <summary>
    /// Finds standalone runs of at least 16 base64 or base64url characters, optionally followed by
    /// up to two '=' characters, as candidates for decoding.
    /// </summary>
    private static readonly Regex EncodedTextTokenPattern = new(
        @"(?<![A-Za-z0-9+/_-])[A-Za-z0-9+/_-]{16,}={0,2}(?![A-Za-z0-9+/_-])",
        RegexOptions.Compiled | RegexOptions.CultureInvariant
    );

    /// <summary>
    /// Checks run in a fixed order (path, filename, encoded data, then query keys), and only the
    /// first violation is reported.
    /// </summary>
    public static string? FindUriViolation(string? value, string location)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var decodedValue = DecodePercentEncodedValue(value);
        if (WindowsPathPattern.IsMatch(decodedValue))
        {
            return $"{location} appears to contain a local file path.";
        }

        if (DocumentFileNamePattern.IsMatch(decodedValue))
        {
            return $"{location} appears to contain a document filename.";
        }

        var encodedValueViolation = FindEncodedDocumentDerivedValueViolation(decodedValue, location);
        if (encodedValueViolation is not null)
        {
            return encodedValueViolation;
        }

        return FindFormOrQueryKeyViolation(decodedValue, location);
    }

    public static string? FindBodyViolation(string? value, string? contentType, string location)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var decodedValue = DecodePercentEncodedValue(value);
        if (WindowsPathPattern.IsMatch(decodedValue))
        {
            return $"{location} appears to contain a local file path.";
        }

        if (DocumentFileNamePattern.IsMatch(decodedValue))
        {
            return $"{location} appears to contain a document filename.";
        }

        var encodedValueViolation = FindEncodedDocumentDerivedValueViolation(decodedValue, location);
        if (encodedValueViolation is not null)
        {
            return encodedValueViolation;
        }

        // JSON is inspected only when the content type mentions json or the body starts with '{'
        // or '['. Text that fails to parse yields null there and goes on to the form-key check.
        if (IsJsonContent(contentType, decodedValue))
        {
            var jsonViolation = FindJsonViolation(decodedValue, location);
            if (jsonViolation is not null)
            {
                return jsonViolation;
            }
        }

        return FindFormOrQueryKeyViolation(decodedValue, location);
    }

    private static string? FindJsonViolation(string value, string location)
    {
        try
        {
            using var document = JsonDocument.Parse(value);
            return FindJsonElementViolation(document.RootElement, location);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Depth-first walk that checks each property name before descending into its value. Numbers,
    /// booleans and nulls are never flagged.
    /// </summary>
    private static string? FindJsonElementViolation(JsonElement element, string location)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (var property in element.EnumerateObject())
                {
                    var fieldNameViolation = FindFieldNameViolation(property.Name, location);
                    if (fieldNameViolation is not null)
                    {
                        return fieldNameViolation;
                    }

                    var violation = FindJsonElementViolation(property.Value, location);
                    if (violation is not null)
                    {
                        return violation;
                    }
                }

                break;
            case JsonValueKind.Array:
                foreach (var item in element.EnumerateArray())
                {
                    var violation = FindJsonElementViolation(item, location);
                    if (violation is not null)
                    {
                        return violation;
                    }
                }

                break;
            case JsonValueKind.String:
                var stringValue = element.GetString();
                if (!string.IsNullOrWhiteSpace(stringValue))
                {
                    return FindDocumentDerivedValueViolation(stringValue, location);
                }

                break;
        }

        return null;
    }

    /// <summary>
    /// Only text after the first '?' is split on '&amp;', and segments without '=' or with an empty
    /// key are skipped. For example, 'a=1&amp;document=x' flags the key 'document'.
    /// </summary>
    private static string? FindFormOrQueryKeyViolation(string value, string location)
    {
        var queryStart = value.IndexOf('?', StringComparison.Ordinal);
        var candidateValue = queryStart >= 0 ? value[(queryStart + 1)..] : value;
        var segments = candidateValue.Split(
            ['&'],
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries
        );

        foreach (var segment in segments)
        {
            var equalsIndex = segment.IndexOf('=', StringComparison.Ordinal);
            if (equalsIndex <= 0)
            {
                continue;
            }

            var key = segment[..equalsIndex];
            var fieldNameViolation = FindFieldNameViolation(key, location);
            if (fieldNameViolation is not null)
            {
                return fieldNameViolation;
            }
        }

        return null;
    }

    private static string? FindFieldNameViolation(string fieldName, string location)
    {
        foreach (var fragment in ForbiddenFieldNameFragments)
        {
            if (fieldName.Contains(fragment, StringComparison.OrdinalIgnoreCase))
            {
                return $"{location} contains document-derived field marker '{fragment}'.";
            }
        }

        return null;
    }

    private static string? FindDocumentDerivedValueViolation(string value, string location)
    {
        var decodedValue = DecodePercentEncodedValue(value);
        if (WindowsPathPattern.IsMatch(decodedValue))
        {
            return $"{location} appears to contain a local file path.";
        }

        if (DocumentFileNamePattern.IsMatch(decodedValue))
        {
            return $"{location} appears to contain a document filename.";
        }

        return FindEncodedDocumentDerivedValueViolation(decodedValue, location);
    }

    private static string? FindEncodedDocumentDerivedValueViolation(string value, string location)
    {
        foreach (Match match in EncodedTextTokenPattern.Matches(value))
        {
            // A candidate that decodes to mostly printable UTF-8 is percent-decoded and tested
            // against the path and filename patterns. Candidates that do not decode are ignored.
            var decodedValue = TryDecodePrintableBase64Text(match.Value);
            if (decodedValue is null)
            {
                continue;
            }

            var decodedPercentValue = DecodePercentEncodedValue(decodedValue);
            if (WindowsPathPattern.IsMatch(decodedPercentValue)
                || DocumentFileNamePattern.IsMatch(decodedPercentValue))
            {
                return $"{location} appears to contain encoded document-derived data.";
            }
        }

        return null;
    }

    private static string? TryDecodePrintableBase64Text(string value)
    {
        // Turns base64url into standard base64 and restores padding. A length with remainder 1 mod
        // 4 can never be valid base64, so it is rejected. Example: 22 characters leave remainder
        // 2, so two '=' are appended.
        var normalized = value.Replace('-', '+').Replace('_', '/');
        var remainder = normalized.Length % 4;
        if (remainder == 1)
        {
            return null;
        }

        if (remainder > 0)
        {
            normalized = normalized.PadRight(normalized.Length + 4 - remainder, '=');
        }

        byte[] bytes;
        try
        {
            bytes = Convert.FromBase64String(normalized);
        }
        catch (FormatException)
        {
            return null;
        }

        if (bytes.Length == 0)
        {
            return null;
        }

        string decoded;
        try
        {
            // Strict decoding throws on invalid UTF-8, so binary data is dropped rather than
            // turned into replacement characters.
            decoded = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true)
                .GetString(bytes);
        }
        catch (DecoderFallbackException)
        {
            return null;
        }

        return IsMostlyPrintableText(decoded) ? decoded : null;
    }

    private static bool IsMostlyPrintableText(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var printableCount = 0;
        foreach (var character in value)
        {
            if (!char.IsControl(character) || character is '\t' or '\n' or '\r')
            {
                printableCount++;
            }
        }

        // At least 90% of characters must be non-control, with tab, newline and carriage return
        // counted as printable. For 20 characters, at most 2 may be control characters.
        return printableCount >= value.Length * 0.9;
    }

    private static bool IsJsonContent(string? contentType, string value)
    {
        if (!string.IsNullOrWhiteSpace(contentType)
            && contentType.Contains("json", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var trimmed = value.TrimStart();
        return trimmed.StartsWith('{') || trimmed.StartsWith('[');
    }

    private static string DecodePercentEncodedValue(string value)
    {
        var decoded = value;
        // Up to three rounds undo layered encoding, so '%255C' becomes '%5C' and then '\'. The
        // loop stops early once a round changes nothing or unescaping throws a UriFormatException.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            string next;
            try
            {
                next = Uri.UnescapeDataString(decoded);
            }
            catch (UriFormatException)
            {
                return decoded;
            }

            if (string.Equals(next, decoded, StringComparison.Ordinal))
            {
                return decoded;
            }

            decoded = next;
        }

        return decoded;
    }
}
