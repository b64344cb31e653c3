/*
 * Routes player interactions to the plugin's ATM first, and later restores saved cursor and input
 * state. The Harmony prefix skips the original OnInteractEvent only when an active plugin has an
 * ATM whose LocalInteract returns true. PoliceAtmCursorRecovery holds the state passed to Bind. On
 * its first Update without a native takeover, it restores that state and destroys its own
 * GameObject.
 */
using System;
using BepInEx;
using HarmonyLib;
using Mirror;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using FMODUnity;
using TMPro;
using ItsThePolice.Core;
using Object = UnityEngine.Object;

namespace ItsThePolice
{
    [HarmonyPatch(typeof(PlayerInteract), "OnInteractEvent")]
    internal static class PoliceAtmInteractPatch
    {
        /// <summary>
        /// Returning false tells Harmony to skip the game's handler. __0 is the original method's
        /// first argument, passed on unchanged.
        /// </summary>
        private static bool Prefix(PlayerInteract __instance, bool __0)
        {
            PolicePlugin plugin = PolicePlugin.Active;
            return plugin == null
                || plugin.Atm == null
                || !plugin.Atm.LocalInteract(__instance, __0);
        }
    }

    internal sealed class PoliceAtmCursorRecovery : MonoBehaviour
    {
        private CursorManager manager;
        private InputLayer layer;
        private bool locked;
        private bool visible;
        private Func<bool> takeover;

        internal void Bind(
            CursorManager saved,
            InputLayer previous,
            bool wasLocked,
            bool wasVisible,
            Func<bool> nativeTakeover)
        {
            manager = saved;
            layer = previous;
            locked = wasLocked;
            visible = wasVisible;
            takeover = nativeTakeover;
        }

        private void Update()
        {
            try
            {
                // While the takeover check returns true or throws, the component does nothing and
                // tries again next frame.
                if (takeover != null && takeover())
                    return;
            }
            catch { return; }

            if (InputEvents.ActiveLayer == InputLayer.PauseMenu)
                InputEvents.ActiveLayer = layer;

            // Restores the saved state only if the manager is still the current instance and both
            // it and Unity report an unlocked, visible cursor.
            if (manager != null
                && manager == CursorManager.Instance
                && !manager.IsCursorLocked
                && manager.IsCursorVisible
                && Cursor.lockState == CursorLockMode.None
                && Cursor.visible)
            {
                manager.LockCursor(locked);
                manager.ShowCursor(visible);
            }

            Destroy(gameObject);
        }
    }
}
