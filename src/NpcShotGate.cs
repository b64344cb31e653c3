/*
 * Spaces the shots each gun may land: a shot is accepted only when the gun's cooldown has passed
 * since its last accepted shot.
 */
using System.Collections.Generic;

namespace ItsThePolice
{
    internal sealed class NpcShotGate
    {
        private readonly Dictionary<int, float> last = new Dictionary<int, float>();

        internal bool TryAccept(int gun, float now, float cooldown)
        {
            float previous;
            if (last.TryGetValue(gun, out previous) && now - previous < cooldown) return false;
            last[gun] = now; return true;
        }

        internal void Clear() { last.Clear(); }
    }
}
