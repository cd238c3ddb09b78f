// Small working replacement for the Jotunn library: headless detection, translations fed into the
// game's Localization, and the network compatibility attribute.
using System;
using System.Collections.Generic;

namespace Jotunn.Managers
{
    public static class GUIManager
    {
        // A dedicated server runs without graphics (batch mode).
        public static bool IsHeadless() => UnityEngine.Application.isBatchMode;
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new();
        private readonly Entities.CustomLocalization _localization = new();
        public Entities.CustomLocalization GetLocalization() => _localization;
    }
}

namespace Jotunn.Entities
{
    public class CustomLocalization
    {
        public void AddTranslation(ref string language, Dictionary<string, string> translations) => Localization.AddWords(language, translations);
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceMod, VersionStrictness enforceVersion) { }
    }
}
