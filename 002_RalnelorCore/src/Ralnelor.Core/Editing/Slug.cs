using System.Globalization;
using System.Text;
using Ralnelor.Core.Model;

namespace Ralnelor.Core.Editing;

/// <summary>
/// Slugs for the readable ids division packs carry — ascii words joined by hyphens.
/// </summary>
public static class Slug
{
    /// <summary>
    /// Lowercase ascii run of the text's words. A few letters are mapped by hand first, so they keep a base letter
    /// instead of being dropped.
    /// </summary>
    public static string Make(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        var expanded = new StringBuilder(text.Length);
        foreach (var ch in text)
        {
            // Stroke and ligature letters that NFKD doesn't split into a base letter and a mark.
            expanded.Append(ch switch
            {
                'Å' or 'å' or 'Æ' or 'æ' => "a",
                'Ø' or 'ø' => "o",
                'ß' => "ss",
                'Þ' or 'þ' => "th",
                'Ð' or 'ð' or 'Đ' or 'đ' => "d",
                'Ł' or 'ł' => "l",
                'Œ' or 'œ' => "oe",
                'Ŋ' or 'ŋ' => "n",
                _ => ch.ToString(),
            });
        }
        // NFKD splits letters like 'é' into 'e' plus a mark, which is dropped below.
        var decomposed = expanded.ToString().Normalize(NormalizationForm.FormKD);
        var words = new StringBuilder(decomposed.Length);
        var wordEnded = false;
        foreach (var ch in decomposed)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark) continue;
            var c = char.ToLowerInvariant(ch);
            // Any other character, including non-Latin letters, is dropped and ends the current
            // word.
            if (c is >= 'a' and <= 'z' or >= '0' and <= '9')
            {
                // A hyphen goes only between words, so "  Åland  Islands! " gives "aland-islands"
                // with no leading, trailing or doubled hyphen.
                if (wordEnded && words.Length > 0) words.Append('-');
                words.Append(c);
                wordEnded = false;
            }
            else wordEnded = true;
        }
        return words.ToString();
    }

    /// <summary>
    /// An id for a new division: "pack-type-name", the type taken from its English name, falling back to its label,
    /// then to the type id itself.
    /// </summary>
    public static string DivisionId(string packId, DivisionTypeEntry? type, string typeId, string name)
    {
        var key = Make(type?.English is { Length: > 0 } e ? e : type?.Label ?? typeId);
        // Empty parts are skipped: ("Finland", "County", "Turku") gives "finland-county-turku". An
        // empty name gives "finland-county".
        return string.Join('-', new[] { Make(packId), key, Make(name) }.Where(p => p.Length > 0));
    }

    /// <summary>
    /// <paramref name="id"/> itself if free, otherwise with the smallest counting suffix that is.
    /// </summary>
    public static string Unique(string id, Func<string, bool> taken)
    {
        if (!taken(id)) return id;
        // Suffixes start at 2: "x", then "x-2", then "x-3".
        var n = 2;
        while (true)
        {
            var candidate = $"{id}-{n}";
            if (!taken(candidate)) return candidate;
            n++;
        }
    }
}
