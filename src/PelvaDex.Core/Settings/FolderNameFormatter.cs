using System.Globalization;
using System.Text.RegularExpressions;

namespace PelvaDex.Core.Settings;

/// <summary>
/// Names a new project's folder from a pattern: <c>&lt;Shoot Name&gt;</c> and
/// <c>&lt;Project Type&gt;</c> are replaced by the shoot's name and type, and any other
/// <c>&lt;…&gt;</c> is a date format such as <c>&lt;yyyy-MM-dd&gt;</c>. Characters a folder name
/// can't hold are dropped.
/// </summary>
public static partial class FolderNameFormatter
{
    /// <summary>
    /// Example: "&lt;Project Type&gt; - &lt;Shoot Name&gt;" with type "Wedding" and shoot "A/B
    /// party" gives "Wedding - AB party". The result can be empty.
    /// </summary>
    public static string Format(string pattern, string shoot, string type, DateOnly date)
    {
        var name = Token().Replace(pattern, match => match.Groups[1].Value.Trim() switch
        {
            var t when t.Equals("Shoot Name", StringComparison.OrdinalIgnoreCase) => shoot.Trim(),
            var t when t.Equals("Project Type", StringComparison.OrdinalIgnoreCase) => type.Trim(),
            var format => FormatDate(date, format),
        });
        // Windows' reserved characters are dropped on every platform, so a pattern gives the same
        // name everywhere.
        var invalid = Path.GetInvalidFileNameChars().Concat(['<', '>', ':', '"', '/', '\\', '|', '?', '*']).ToHashSet();
        name = new string(name.Where(c => !invalid.Contains(c) && !char.IsControl(c)).ToArray());
        return Spaces().Replace(name, " ").Trim().TrimEnd('.');
    }

    private static string FormatDate(DateOnly date, string format)
    {
        try
        {
            return date.ToString(format, CultureInfo.InvariantCulture);
        }
        catch (FormatException)
        {
            // An unusable date format yields nothing instead of failing the whole name.
            return "";
        }
    }

    [GeneratedRegex("<([^<>]*)>")]
    private static partial Regex Token();

    [GeneratedRegex(@"\s{2,}")]
    private static partial Regex Spaces();
}
