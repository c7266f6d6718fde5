// Stand-in for the I2 Localization library (outside code): the current language, its change event
// and term lookup, read from the plain data file Resources/I2Languages.csv that ships with the
// main code (header "Key,English [en],Russian [ru]", then one term a line).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace I2.Loc
{
    public static class LocalizationManager
    {
        public static event Action OnLocalizeEvent;
        static readonly Dictionary<string, string> languages = new Dictionary<string, string>();
        static readonly Dictionary<string, string[]> terms = new Dictionary<string, string[]>();
        static readonly List<string> codes = new List<string>();
        static string currentLanguageCode;

        static LocalizationManager()
        {
            string[] lines = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "Resources", "I2Languages.csv"));
            foreach (string column in lines[0].Split(',').Skip(1))
            {
                Match match = Regex.Match(column, @"^(.*) \[(.*)\]$");
                languages[match.Groups[2].Value] = match.Groups[1].Value;
                codes.Add(match.Groups[2].Value);
            }
            foreach (string line in lines.Skip(1).Where(l => l.Length > 0))
            {
                string[] fields = line.Split(',');
                terms[fields[0]] = fields.Skip(1).ToArray();
            }
            currentLanguageCode = codes[0];
        }

        public static string CurrentLanguageCode
        {
            get { return currentLanguageCode; }
            set
            {
                currentLanguageCode = value;
                OnLocalizeEvent?.Invoke();
            }
        }

        public static string GetLanguageFromCode(string code)
        {
            return code != null && languages.TryGetValue(code, out string language) ? language : string.Empty;
        }

        public static bool HasLanguage(string language)
        {
            return !string.IsNullOrEmpty(language) && languages.ContainsValue(language);
        }

        /// <summary>
        /// Null for an unknown term or a language the term lacks.
        /// </summary>
        public static string GetTermTranslation(string term)
        {
            int index = codes.IndexOf(currentLanguageCode);
            if (index < 0 || !terms.TryGetValue(term, out string[] translations) || index >= translations.Length)
                return null;
            return translations[index];
        }
    }
}
