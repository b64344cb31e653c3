/*
 * Binds the host's officer accuracy as a 0 to 100 percent setting defaulting to 35, and migrates
 * it once through a version counter stored in the same config.
 */
using BepInEx.Configuration;
using ItsThePolice.Core;

namespace ItsThePolice
{
    /// <summary>
    /// Binds the host-authored officer-fire accuracy and applies the one-time
    /// upgrade of the legacy default.
    /// </summary>
    internal static class PoliceAccuracySettings
    {
        internal static ConfigEntry<float> Bind(ConfigFile config)
        {
            var entry = config.Bind("Host", "OfficerAccuracyPercent", OfficerAccuracyDefaults.Percent,
                new ConfigDescription(
                    "Independent hit chance for each unobstructed officer shot. Three officers stagger their shots and retain the configured per-officer interval.",
                    new AcceptableValueRange<float>(0F, 100F)));
            var migration = config.Bind("Compatibility", "OfficerAccuracyDefaultsVersion", 0,
                "Tracks the one-time upgrade from the old 15% default to 35%. Other custom accuracy settings are retained.");
            // Runs only while the stored version is below 1. It stores whatever
            // UpgradeLegacyDefault returns for the current value, and setting the version to 1
            // stops it from running again.
            if (migration.Value < OfficerAccuracyDefaults.Revision)
            {
                entry.Value = OfficerAccuracyDefaults.UpgradeLegacyDefault(entry.Value, migration.Value);
                migration.Value = OfficerAccuracyDefaults.Revision;
            }
            return entry;
        }
    }
}
