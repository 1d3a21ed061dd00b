/*
 * Keeps the active language and exposes its catalog text both through lookups and as WPF
 * resources. SetLanguage normalizes the code, swaps in a merged dictionary of "Loc."-prefixed
 * entries, then raises LanguageChanged. T falls back from the current language to English, then to
 * the key itself.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using SalonManagement.Services.Interfaces;

namespace SalonManagement.Services
{
    public partial class LanguageService : ILanguageService
    {
        private const string DictionaryTag = "AppLocalization";
        /// <summary>
        /// Remembers the dictionary this service merged, so the next switch removes it instead of
        /// stacking copies.
        /// </summary>
        private ResourceDictionary? _currentDict;

        public event EventHandler? LanguageChanged;

        public void SetLanguage(string code)
        {
            CurrentCode = Normalize(code);
            ApplyResources();
            LanguageChanged?.Invoke(this, EventArgs.Empty);
        }

        public string T(string key)
        {
            if (Catalog[CurrentCode].TryGetValue(key, out var value))
                return value;
            if (Catalog["en"].TryGetValue(key, out var fallback))
                return fallback;
            return key;
        }

        public string T(string key, params object[] args) => String.Format(T(key), args);

        public static string Normalize(string code)
        {
            // Null or unrecognized input yields "en"; for example " Vietnamese " trims and lowers
            // to "vietnamese", giving "vi".
            switch (code?.Trim().ToLowerInvariant())
            {
                case "vi":
                case "vn":
                case "vietnamese":
                    return "vi";
                case "es":
                case "sp":
                case "spanish":
                case "español":
                    return "es";
                default:
                    return "en";
            }
        }

        private void ApplyResources()
        {
            // Without a running Application no resources are touched, yet SetLanguage still
            // updates the code and raises the event.
            if (Application.Current == null)
                return;

            var dict = new ResourceDictionary();
            dict.Add("_LocTag", DictionaryTag);

            foreach (var (key, value) in Catalog[CurrentCode])
            {
                dict["Loc." + key] = value;
            }

            var merged = Application.Current.Resources.MergedDictionaries;
            if (_currentDict != null)
                merged.Remove(_currentDict);
            merged.Add(dict);
            _currentDict = dict;
        }
    }
}
