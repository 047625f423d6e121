/*
 * Rhino plug-in class whose constructor stores itself in the static Instance and loads a string
 * table from the embedded strings.json resource. The table maps a text key to a map from language
 * code to text, and the language is "ja" when Rhino's language identifier is 1041 (Japanese) and
 * "en" otherwise. GetLocalizedString looks up the current language, then English, and returns a
 * "Key not found" text when neither exists. Both static methods go through Instance, so they need
 * the plug-in to be constructed first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Rhino;
using Rhino.ApplicationSettings;
using Rhino.PlugIns;

namespace AlvoZo
{
    public class TalvidorToolsPlugin: PlugIn
    {
        /// <summary>
        /// Outer key is the text id, inner key the language code, for example key -&gt; { "en":
        /// ..., "ja": ... }.
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> _languageResources;
        private string _currentLanguage = "en";
        public TalvidorToolsPlugin()
        {
            Instance = this;
            LoadLanguageResources();
        }
        public static TalvidorToolsPlugin Instance
        {
            get; private set;
        }
        private void LoadLanguageResources()
        {
            _languageResources = LoadEmbeddedJson("strings.json");

            // Language Setting
            if (AppearanceSettings.LanguageIdentifier == 1041)
            {
                _currentLanguage = "ja";
            } else
            {
                _currentLanguage = "en";
            }
        }
        private Dictionary<string, Dictionary<string, string>> LoadEmbeddedJson(string resourceName)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            // The resource is matched by name suffix, so the first resource whose full name ends
            // with strings.json is used.
            string resourceStreamName = assembly.GetManifestResourceNames().FirstOrDefault(r => r.EndsWith(resourceName));

            if (resourceStreamName == null)
            {
                RhinoApp.WriteLine("Warning: Embedded resource not found: " + resourceName);
                // A missing resource gives an empty table, so every later lookup returns the "Key
                // not found" text.
                return new Dictionary<string, Dictionary<string, string>>();
            }

            using (var stream = assembly.GetManifestResourceStream(resourceStreamName))
            {
                if (stream == null)
                {
                    RhinoApp.WriteLine("Warning: Failed to get resource stream for: " + resourceName);
                    return new Dictionary<string, Dictionary<string, string>>();
                }
                using (var reader = new StreamReader(stream))
                {
                    string jsonString = reader.ReadToEnd();
                    return Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(jsonString);
                }
            }
        }
        public static string GetLocalizedString(string key)
        {
            if (Instance._languageResources.ContainsKey(key))
            {
                if (Instance._languageResources[key].ContainsKey(Instance._currentLanguage))
                {
                    return Instance._languageResources[key][Instance._currentLanguage];
                }
                else if (Instance._languageResources[key].ContainsKey("en"))
                {
                    return Instance._languageResources[key]["en"]; // Fallback to English
                }
            }
            return "Key not found: " + key; // Fallback if key is missing
        }
        public static string GetCurrentVersion()
        {
            var versionParts = Instance.Version.Split('.');
            string majorMinorBuild = $"{versionParts[0]}.{versionParts[1]}.{versionParts[2]}";
            return majorMinorBuild;
        }
    }
}
