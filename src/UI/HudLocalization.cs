/*
 * Registers English and Russian texts for the panel's labels with Jotunn's localization. It looks
 * them up through the game's Localization with a "$bizarehud_" token prefix, so Text("kills")
 * resolves "$bizarehud_kills".
 */
using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Managers;

namespace AlroTec.UI;

internal static class HudLocalization
{
    /// <summary>
    /// Must run before labels are built for Text to find these keys; the plugin calls it in Awake
    /// only when not headless.
    /// </summary>
    internal static void Register()
    {
        CustomLocalization localization = LocalizationManager.Instance.GetLocalization();
        string language = "English";
        localization.AddTranslation(ref language, new Dictionary<string, string>
        {
            { "bizarehud_time", "Time" }, { "bizarehud_kills", "Kills" }, { "bizarehud_gold", "Gold Earned" }, { "bizarehud_score", "Score" }, { "bizarehud_best", "Best score" },
            { "bizarehud_personal", "Personal" }, { "bizarehud_team", "Team" }, { "bizarehud_drag", "Drag panel to move" }, { "bizarehud_scale", "Melvotra HUD Scale" }
        });
        // The same variable is reused because AddTranslation takes the language by reference.
        language = "Russian";
        localization.AddTranslation(ref language, new Dictionary<string, string>
        {
            { "bizarehud_time", "Время" }, { "bizarehud_kills", "Убийства" }, { "bizarehud_gold", "Заработано золота" }, { "bizarehud_score", "Очки" }, { "bizarehud_best", "Рекорд" },
            { "bizarehud_personal", "Личная статистика" }, { "bizarehud_team", "Команда" }, { "bizarehud_drag", "Перетащите панель для перемещения" }, { "bizarehud_scale", "Масштаб HUD Melvotra" }
        });
    }

    internal static string Text(string key) => Localization.instance.Localize("$bizarehud_" + key);
}
