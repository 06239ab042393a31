// Stand-in for the RiskOfOptions mod: the options page keeps the description and the options in their
// order; each option wraps its config entry and is set as the menu sets it.
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;

namespace RiskOfOptions
{
    public static class ModSettingsManager
    {
        public static string Description { get; private set; }
        public static readonly List<BaseOption> Options = new();

        public static void SetModDescription(string description) => Description = description;
        public static void AddOption(BaseOption option) => Options.Add(option);

        internal static void Reset()
        {
            Description = null;
            Options.Clear();
        }
    }
}

namespace RiskOfOptions.OptionConfigs
{
    public class BaseOptionConfig
    {
        public bool restartRequired;
    }

    public class CheckBoxConfig : BaseOptionConfig { }

    public class SliderConfig : BaseOptionConfig
    {
        public float min = 0f, max = 100f;
        public string formatString = "{0:0}";
    }
}

namespace RiskOfOptions.Options
{
    public abstract class BaseOption
    {
        protected BaseOption(ConfigEntryBase entry, BaseOptionConfig config) { Entry = entry; Config = config; }
        public ConfigEntryBase Entry { get; }
        public BaseOptionConfig Config { get; }

        /// <summary>What the menu shows for the current value.</summary>
        public abstract string Shown { get; }

        /// <summary>Sets the entry as the menu's control would.</summary>
        public abstract void Set(string value);
    }

    public class CheckBoxOption : BaseOption
    {
        public CheckBoxOption(ConfigEntry<bool> entry) : this(entry, new CheckBoxConfig()) { }
        public CheckBoxOption(ConfigEntry<bool> entry, CheckBoxConfig config) : base(entry, config) { }
        public override string Shown => (bool)Entry.BoxedValue ? "[x]" : "[ ]";
        public override void Set(string value) => Entry.BoxedValue = bool.Parse(value);
    }

    public class SliderOption : BaseOption
    {
        readonly SliderConfig slider;
        public SliderOption(ConfigEntry<float> entry, SliderConfig config) : base(entry, config) => slider = config;
        public override string Shown => string.Format(CultureInfo.InvariantCulture, slider.formatString, Entry.BoxedValue);

        public override void Set(string value) =>
            Entry.BoxedValue = System.Math.Clamp(float.Parse(value, CultureInfo.InvariantCulture), slider.min, slider.max);
    }
}
