/*
 * Maps a saved accuracy percent: 15 stored under a revision below 1 becomes 35, and any other
 * value passes through unchanged.
 */
namespace ItsThePolice.Core
{
    public static class OfficerAccuracyDefaults
    {
        public const float Percent = 35f;
        public const int Revision = 1;

        public static float UpgradeLegacyDefault(float percent, int revision)
        {
            return revision < Revision && percent == 15f ? Percent : percent;
        }
    }
}
