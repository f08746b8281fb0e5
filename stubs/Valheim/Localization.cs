// Stand-in for Valheim's Localization: replaces $tokens with the English words that Jotunn and the game registered.
using System.Collections.Generic;
using System.Text.RegularExpressions;

public partial class Localization
{
    private static Localization s_instance;
    private static readonly Regex s_token = new Regex(@"\$[A-Za-z0-9_]+");
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>
    {
        ["KEY_Use"] = "E",
    };

    /// <summary>The game's localization, made on first use.</summary>
    public static Localization instance => s_instance ?? (s_instance = new Localization());

    /// <summary>The language in use; the stand-in is always in English.</summary>
    public string GetSelectedLanguage() => "English";

    /// <summary>Adds or replaces the word for a token (the key without its '$').</summary>
    public void AddWord(string key, string value)
    {
        m_translations[key] = value;
    }

    /// <summary>Replaces every $token with its word; unknown tokens stay as they are.</summary>
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        return s_token.Replace(text, m => m_translations.TryGetValue(m.Value.Substring(1), out string word) ? word : m.Value);
    }
}
