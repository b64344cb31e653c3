/*
 * Holds the reach, range and key rules for supplemental cash machines. It derives each floor's key
 * from a SHA-256 hash and checks numbers before use.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace ItsThePolice.Core
{
    internal static class PoliceAtmPlacementPolicy
    {
        internal const float MaximumReach = 4f;
        internal static string Key(int floor)
        {
            // Floors outside 0 to 1024 get an empty key and are never hashed.
            if (floor < 0 || floor > 1024) return "";
            using (SHA256 hash = SHA256.Create())
            {
                // The 32-byte digest becomes 64 lowercase hex characters once the dashes are
                // removed.
                return BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(
                    "CasinoScene/floor/" + floor.ToString(CultureInfo.InvariantCulture) + "/supplemental-atm-v1")))
                    .Replace("-", "").ToLowerInvariant();
            }
        }
        internal static bool Finite(float x, float y, float z, float yaw)
        { return Number(x, 100000f) && Number(y, 100000f) && Number(z, 100000f) && Number(yaw, 360f); }
        private static bool Number(float value, float limit)
        { return !float.IsNaN(value) && !float.IsInfinity(value) && Math.Abs(value) <= limit; }
        internal static bool WithinReach(float squaredDistance, float nativeRange)
        {
            // Reach is the native range plus 0.35, clamped to 0.5 to 4, then compared squared.
            // Range 2 gives 2.35, a limit of 5.5225; range 0 gives 0.5, a limit of 0.25; range 10
            // gives 4, a limit of 16.
            return Number(squaredDistance, 100000f) && squaredDistance >= 0f && Number(nativeRange, 1000f) &&
                squaredDistance <= Math.Pow(Math.Min(MaximumReach, Math.Max(0.5f, nativeRange + 0.35f)), 2);
        }
    }
}
