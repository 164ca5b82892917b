// Stand-in for the game's Vintagestory.API.Config: translations (Lang), global constants and runtime settings.
using System.Text.RegularExpressions;

namespace Vintagestory.API.Config;

public static class Lang
{
    // Entries of the current language, filled by the loader ("domain:key" -> text).
    public static Dictionary<string, string> Entries = new();

    // Entries of other languages by language code, for GetL.
    public static Dictionary<string, Dictionary<string, string>> Languages = new();

    public static string CurrentLocale = "en";

    public static string Get(string key, params object[] args) => Format(Lookup(Entries, key) ?? key, args);

    public static string GetL(string langcode, string key, params object[] args)
    {
        var entries = langcode != null && Languages.TryGetValue(langcode, out var lang) ? lang : Entries;
        return Format(Lookup(entries, key) ?? Lookup(Entries, key) ?? key, args);
    }

    // Like Get, but also tries entries whose keys contain '*' wildcards.
    public static string GetMatching(string key, params object[] args)
    {
        var text = Lookup(Entries, key);
        if (text == null && key != null)
        {
            foreach (var (pattern, value) in Entries)
            {
                if (!pattern.Contains('*')) continue;
                if (WildcardMatches(pattern, key) || (!key.Contains(':') && WildcardMatches(pattern, "game:" + key)))
                {
                    text = value;
                    break;
                }
            }
        }
        return Format(text ?? key, args);
    }

    public static bool HasTranslation(string key) => Lookup(Entries, key) != null;

    private static string Lookup(Dictionary<string, string> entries, string key)
    {
        if (key == null || entries == null) return null;
        if (entries.TryGetValue(key, out var text)) return text;
        if (key.StartsWith("game:") && entries.TryGetValue(key.Substring(5), out text)) return text;
        if (!key.StartsWith("game:") && entries.TryGetValue("game:" + key, out text)) return text;
        return null;
    }

    private static bool WildcardMatches(string pattern, string key)
        => Regex.IsMatch(key, "^" + Regex.Escape(pattern).Replace(@"\*", ".*") + "$", RegexOptions.IgnoreCase);

    private static string Format(string text, object[] args)
    {
        if (args == null || args.Length == 0) return text;
        try
        {
            return string.Format(text, args);
        }
        catch (FormatException)
        {
            return text;
        }
    }
}

public static class GlobalConstants
{
    public const int GeneralChatGroup = 0;
}

public static class RuntimeEnv
{
    public static float GUIScale = 1f;
}
