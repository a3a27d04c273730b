using System.Globalization;
using System.Text;

namespace SyreTo.Core.Services.Ingestion;

/// <summary>
/// Brings a folder name and a lookup alias to one comparable form: lower case, accents removed,
/// separators (_ - . and runs of white space) turned into single spaces. "Summer_Holiday-2019"
/// gives "summer holiday 2019".
/// </summary>
public static class FolderSegmentNormalizer
{
    public static string Normalize(string segment)
    {
        if (string.IsNullOrWhiteSpace(segment))
            return string.Empty;

        var builder = new StringBuilder(segment.Length);
        bool pendingSpace = false;
        foreach (char c in segment.Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark)
                continue;
            if (char.IsWhiteSpace(c) || c is '_' or '-' or '.')
            {
                pendingSpace = builder.Length > 0;
                continue;
            }
            if (pendingSpace)
            {
                builder.Append(' ');
                pendingSpace = false;
            }
            builder.Append(char.ToLowerInvariant(c));
        }
        return builder.ToString();
    }
}
