using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace GameTrainer.Core;

/// <summary>The single-instance names and the payload a second start forwards to the running one.</summary>
public static class SingleInstanceProtocol
{
    /// <summary>The largest payload the running instance accepts, in UTF-8 bytes.</summary>
    public const int MaxPayloadBytes = 64;
    const string Prefix = "open:";

    /// <summary>A per-user, per-home name for the mutex and the pipe.</summary>
    public static string Name(string userSid, string home)
    {
        var key = userSid + "|" + Path.GetFullPath(home).TrimEnd('\\', '/').ToLowerInvariant();
        return "SoloTweak-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)))[..24];
    }

    /// <summary>The payload for <paramref name="importId"/> (empty: just bring the window up).</summary>
    /// <exception cref="ArgumentException">The payload would exceed <see cref="MaxPayloadBytes"/>.</exception>
    public static string Encode(string importId)
    {
        var payload = Prefix + importId;
        if (Encoding.UTF8.GetByteCount(payload) > MaxPayloadBytes)
            throw new ArgumentException("The import id does not fit the single-instance payload.", nameof(importId));
        return payload;
    }

    public static bool TryDecode(string payload, [NotNullWhen(true)] out string? importId)
    {
        importId = null;
        if (Encoding.UTF8.GetByteCount(payload) > MaxPayloadBytes || !payload.StartsWith(Prefix, StringComparison.Ordinal)) return false;
        importId = payload[Prefix.Length..];
        return true;
    }
}

public static class CatalogKeys
{
    /// <summary>A catalog id: 26 lowercase Crockford base32 characters (digits and letters without i, l, o, u).</summary>
    public static bool IsCatalogId(string id) => id is { Length: 26 } && id.All(c => c is >= '0' and <= '9' || c is >= 'a' and <= 'z' and not ('i' or 'l' or 'o' or 'u'));
}

/// <summary>The catalog deep link: <c>solotweak://import/&lt;catalog id&gt;</c>.</summary>
public static class CatalogProtocol
{
    const string LinkPrefix = "solotweak://import/";

    /// <summary>The catalog id of the first deep link among the command-line <paramref name="args"/>, or null.</summary>
    public static string? FindImportId(IEnumerable<string> args)
    {
        foreach (var arg in args)
        {
            var a = arg.Trim().Trim('"');
            if (!a.StartsWith(LinkPrefix, StringComparison.OrdinalIgnoreCase)) continue;
            var id = a[LinkPrefix.Length..].TrimEnd('/').ToLowerInvariant();
            if (CatalogKeys.IsCatalogId(id)) return id;
        }
        return null;
    }

    /// <summary>The deep link for <paramref name="importId"/>, or null when there is no valid id.</summary>
    public static string? ImportLink(string? importId) => importId is not null && CatalogKeys.IsCatalogId(importId) ? LinkPrefix + importId : null;
}

public static class Num
{
    /// <summary>Parses a number typed by the user, French or English: "1 234,5", "1234.5", "-3".</summary>
    public static bool TryParse(string text, out double value)
    {
        var t = new string(text.Where(c => !char.IsWhiteSpace(c) && c != '\u202F').ToArray()).Replace(',', '.');
        return double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && double.IsFinite(value);
    }
}

public static partial class GameNaming
{
    /// <summary>A readable game name from a store or executable name: "dark_souls-x64.exe" → "Dark Souls X64", "HollowKnight" → "Hollow Knight".</summary>
    public static string Prettify(string name)
    {
        // A name with spaces is already a store's title ("BioShock Infinite", "Shadow of the Tomb Raider").
        if (name.Trim().Contains(' ')) return name.Trim();
        var n = CamelBoundary().Replace(ConfigStore.StripExe(name).Replace('_', ' ').Replace('-', ' '), "$1 $2");
        var words = n.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(w => w.Any(char.IsUpper) ? w : char.ToUpperInvariant(w[0]) + w[1..]);
        var pretty = string.Join(' ', words);
        return pretty.Length == 0 ? name : pretty;
    }

    [GeneratedRegex(@"(\p{Ll})(\p{Lu})")]
    private static partial Regex CamelBoundary();
}
