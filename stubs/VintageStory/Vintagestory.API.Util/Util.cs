// Stand-in for the game's Vintagestory.API.Util helpers: wildcard matching of asset codes and the object cache.
using System.Text.RegularExpressions;
using Vintagestory.API.Common;

namespace Vintagestory.API.Util;

public static class WildcardUtil
{
    // True when the code matches the wildcard: domain "*" or equal, path with '*' wildcards or an
    // "@" regex. With allowedVariants, the part the first '*' stands for must be one of them.
    public static bool Match(AssetLocation wildCard, AssetLocation inCode, string[] allowedVariants = null)
    {
        if (wildCard == null || inCode == null) return false;
        if (wildCard.Domain != "*" && !string.Equals(wildCard.Domain, inCode.Domain, StringComparison.OrdinalIgnoreCase)) return false;

        string pattern = wildCard.Path ?? "";
        string path = inCode.Path ?? "";
        if (pattern.StartsWith('@'))
            return Regex.IsMatch(path, "^" + pattern.Substring(1) + "$", RegexOptions.IgnoreCase);
        if (!pattern.Contains('*'))
            return string.Equals(pattern, path, StringComparison.OrdinalIgnoreCase);

        var match = Regex.Match(path, "^" + Regex.Escape(pattern).Replace(@"\*", "(.*?)") + "$", RegexOptions.IgnoreCase);
        if (!match.Success) return false;
        return allowedVariants == null || allowedVariants.Contains(match.Groups[1].Value);
    }
}

public static class ObjectCacheUtil
{
    public static T TryGet<T>(ICoreAPI api, string key)
    {
        return api.ObjectCache.TryGetValue(key, out var value) && value is T typed ? typed : default;
    }
}
