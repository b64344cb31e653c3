/*
 * Harmony hooks tie the police apparel shop into networking and saving, and each does nothing
 * while PoliceApparelShop.Active is null. While an interaction command runs on a target the shop
 * captures, the sender is exposed in a per-thread context. Presses on the shop's own buttons go to
 * Reroll, the shop re-registers before client-connect handling, and it can gate the native save.
 */
using System;
using HarmonyLib;
using Mirror;

namespace ItsThePolice
{
    internal sealed class ApparelCommandContext
    {
        /// <summary>
        /// Per-thread, so each thread sees its own context; nested commands stack through Harmony
        /// __state.
        /// </summary>
        [ThreadStatic]
        internal static ApparelCommandContext Current;
        internal NetworkBehaviour Target;
        internal NetworkConnectionToClient Sender;
    }

    [HarmonyPatch(typeof(InteractableBase), "InvokeUserCode_CmdOnInteract__PlayerInteract")]
    internal static class ApparelNativeSenderPatch
    {
        private static void Prefix(NetworkBehaviour __0, NetworkConnectionToClient __2, out ApparelCommandContext __state)
        {
            __state = ApparelCommandContext.Current;
            var shop = PoliceApparelShop.Active;
            // Other commands clear the context, so a sender from an outer command is never read.
            ApparelCommandContext.Current = shop != null && shop.CaptureCommand(__0)
                ? new ApparelCommandContext { Target = __0, Sender = __2 }
                : null;
        }

        /// <summary>
        /// Runs even when the command throws, so Current is restored; returning the exception
        /// rethrows it.
        /// </summary>
        private static Exception Finalizer(Exception __exception, ApparelCommandContext __state)
        {
            ApparelCommandContext.Current = __state;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(InteractableEventTrigger), "ServerOnInteract")]
    internal static class ApparelRerollPatch
    {
        private static bool Prefix(InteractableEventTrigger __instance, PlayerInteract __0)
        {
            var shop = PoliceApparelShop.Active;
            if (shop == null || !shop.OwnButton(__instance)) return true;
            shop.Reroll(__instance, __0);
            // Returning false skips the game's handler for buttons the shop owns.
            return false;
        }
    }

    [HarmonyPatch(typeof(CustomNetworkManager), nameof(CustomNetworkManager.OnClientConnect))]
    internal static class ApparelRegistrationPatch
    {
        private static void Prefix()
        {
            if (PoliceApparelShop.Active != null) PoliceApparelShop.Active.EnsureRegistered();
        }
    }

    [HarmonyPatch(typeof(SaveManager), "SaveGameDataToFile")]
    internal static class ApparelNativeSavePatch
    {
        private static bool Prefix(SaveManager __instance, SaveData __0, out PoliceApparelShop.SaveAttempt __state)
        {
            // The out state must be set even when no shop is active and the save runs unchanged.
            __state = null;
            return PoliceApparelShop.Active == null
                || PoliceApparelShop.Active.BeforeNativeSave(__instance, __0, out __state);
        }

        private static void Postfix(PoliceApparelShop.SaveAttempt __state)
        {
            if (PoliceApparelShop.Active != null) PoliceApparelShop.Active.AfterNativeSave(__state);
        }
    }
}
