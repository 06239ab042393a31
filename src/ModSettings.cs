/*
 * Adds the plugin's config entries to the Risk of Options settings menu. There are four
 * checkboxes, and the recoloured-effects one is marked as needing a restart. There are also two
 * volume sliders that run from 0 to 1.
 */
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using RiskOfOptions;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;

namespace HatKidSoulbound;

/// <summary>
/// Registers the mod's config entries with Risk of Options.
/// </summary>
internal static class ModSettings
{
    public const string RiskOfOptionsGUID = "com.rune580.riskofoptions";

    public static void Register()
    {
        ModSettingsManager.SetModDescription("Soulbound Threshold with Hat Kid and the Snatcher.");

        ModSettingsManager.AddOption(new CheckBoxOption(HatKidSoulboundPlugin.replaceMusic));
        ModSettingsManager.AddOption(new CheckBoxOption(HatKidSoulboundPlugin.replaceBossTitle));
        ModSettingsManager.AddOption(new CheckBoxOption(HatKidSoulboundPlugin.recolouredEffects,
            new CheckBoxConfig { restartRequired = true }));
        ModSettingsManager.AddOption(new CheckBoxOption(HatKidSoulboundPlugin.snatcherVoice));

        // The "{0:0%}" format shows a slider value such as 0.75 as "75%".
        ModSettingsManager.AddOption(new SliderOption(HatKidSoulboundPlugin.voiceVolume,
            new SliderConfig { min = 0f, max = 1f, formatString = "{0:0%}" }));
        ModSettingsManager.AddOption(new SliderOption(HatKidSoulboundPlugin.musicVolume,
            new SliderConfig { min = 0f, max = 1f, formatString = "{0:0%}" }));
    }
}
