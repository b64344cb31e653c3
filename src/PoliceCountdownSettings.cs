/*
 * Binds the host's police-arrival countdown setting, in seconds and limited to 1–30. It also runs
 * a one-time upgrade. When the compatibility marker is below version 1, a stored value of exactly
 * 5 becomes 8, and every other value is left as it is.
 */
using BepInEx.Configuration;

namespace ItsThePolice
{
    /// <summary>
    /// Configurable default for the large police-arrival countdown.
    /// The shorter original 5-second default is upgraded once to 8 seconds;
    /// explicit custom values are retained on every later launch.
    /// </summary>
    internal static class PoliceCountdownSettings
    {
        internal const float DefaultSeconds = 8f;

        private const int DefaultsVersion = 1;

        internal static ConfigEntry<float> Bind(ConfigFile config)
        {
            var seconds = config.Bind(
                "Host",
                "ArrivalCountdown",
                DefaultSeconds,
                new ConfigDescription(
                    "Seconds shown in the large police incoming warning before the first officers arrive.",
                    new AcceptableValueRange<float>(1f, 30f)));
            // The marker defaults to 0 when absent, so a fresh or older config file enters the
            // upgrade block once.
            var defaults = config.Bind(
                "Compatibility",
                "ArrivalCountdownDefaultsVersion",
                0,
                "Tracks the one-time upgrade from the old 5-second default to 8 seconds. Custom countdown values are retained.");

            if (defaults.Value < DefaultsVersion)
            {
                // Exact comparison, so only the untouched old default moves: 5 becomes 8, while 6
                // or 5.5 stay.
                if (seconds.Value == 5f)
                    seconds.Value = DefaultSeconds;
                // The marker is raised even when nothing changed, so a later deliberate choice of
                // 5 is kept on every launch.
                defaults.Value = DefaultsVersion;
            }

            return seconds;
        }
    }
}
