using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Mafi;
using Mafi.Localization;

namespace UndergroundPipes
{
    /// <summary>
    /// The mod's own words in the game's language: lang/&lt;language&gt;.json in the mod folder maps each
    /// English text to its translation. English needs no file.
    /// </summary>
    internal static class ModLang
    {
        private static Dictionary<string, string> s_translations = new Dictionary<string, string>();

        public static void Initialize(string modRootPath)
        {
            s_translations = new Dictionary<string, string>();
            string path = Path.Combine(modRootPath, "lang", LocalizationManager.CurrentLanguage + ".json");
            if (!File.Exists(path)) return;
            try
            {
                s_translations = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? s_translations;
            }
            catch (Exception e)
            {
                // A broken translation must not stop EarlyInit; the texts stay English.
                Log.Warning("[UndergroundPipes] " + path + " could not be read: " + e.Message);
            }
        }

        public static string T(string english)
        {
            return s_translations.TryGetValue(english, out string translated) ? translated : english;
        }
    }
}
