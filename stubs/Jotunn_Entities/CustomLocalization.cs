// Stand-in for Jotunn.Entities.CustomLocalization: translations per language; the English ones go to the game's Localization.
using System.Collections.Generic;

namespace Jotunn.Entities
{
    public partial class CustomLocalization
    {
        private readonly Dictionary<string, Dictionary<string, string>> m_translations = new Dictionary<string, Dictionary<string, string>>();

        /// <summary>Adds translations (keys without the '$') for a language.</summary>
        public void AddTranslation(ref string language, Dictionary<string, string> translations)
        {
            if (!m_translations.TryGetValue(language, out Dictionary<string, string> words))
            {
                m_translations[language] = words = new Dictionary<string, string>();
            }
            foreach (KeyValuePair<string, string> pair in translations)
            {
                words[pair.Key] = pair.Value;
                if (language == Localization.instance.GetSelectedLanguage())
                {
                    Localization.instance.AddWord(pair.Key, pair.Value);
                }
            }
        }

        /// <summary>The translations added for a language, or null.</summary>
        public IReadOnlyDictionary<string, string> GetTranslations(string language)
        {
            return m_translations.TryGetValue(language, out Dictionary<string, string> words) ? words : null;
        }
    }
}
