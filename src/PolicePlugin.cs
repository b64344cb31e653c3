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
using UnityEngine;
using ItsThePolice.Core;
using System.IO;
using BepInEx.Configuration;
using UnityEngine.InputSystem;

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

/*
 * Loads the police add-on, runs it each frame and tears it down. Awake binds the host and local
 * settings, checks the game assembly, then builds the police objects and wires network callbacks
 * into them. Update ticks these objects in a fixed order and passes one shared view to the ATM,
 * audio, controls and HUD. On the host that view is built locally; on a guest it is the last one
 * received. Any exception during setup, a frame or a host action sets faulted and calls Release,
 * which stops all further work. LateUpdate then keeps cursor ownership in step with the HUD and
 * ATM puzzle.
 */

namespace ItsThePolice
{
    /// <summary>
    /// The plugin loads only after the named dependency at the given minimum version, and only
    /// inside the named game process.
    /// </summary>
    [BepInDependency(ChaosBridge.BaseGuid, ChaosBridge.BaseVersion)]
    [BepInProcess("Gamble With Your Friends.exe"), BepInPlugin(PolicePlugin.Guid, "It's the police!", PolicePlugin.Version)]
    public sealed class PolicePlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The Guid is also the Harmony id and the prefix of the finance, ATM-robbery and
        /// apparel-shop JSON files in the BepInEx config folder.
        /// </summary>
        public const string Guid = "co.quasaza.gwyf.itsthepolice";
        public const string Version = "0.5.2";
        /// <summary>
        /// Set in Awake; OnDestroy clears it only while it still points to this instance.
        /// </summary>
        internal static PolicePlugin Active;
        internal PoliceRuntime Runtime; internal PoliceAtmRobbery Atm; private PoliceAtmUi atmUi;
        private ChaosBridge bridge; private PoliceNetwork network; private PoliceDirector director; private PoliceCosmetics cosmetics; private PoliceApparelShop apparelShop; private PoliceHud hud; private PoliceFinance finance; private PoliceExitControls controls; private readonly PoliceCursorLease nativeCursorLease = new PoliceCursorLease(); private Harmony harmony;
        /// <summary>
        /// faulted is permanent for the life of the instance, and choiceInputAllowed carries
        /// Update's choice-input decision into LateUpdate and the cursor check.
        /// </summary>
        private ConfigEntry<bool> hostEnabled, reducedMotion, evasion, surrender, bribe, taunts, radio; private ConfigEntry<string> nativeHash, baseHash; private ConfigEntry<Key> surrenderKey, bribeKey, atmCashoutKey; private ConfigEntry<float> voiceVolume, actionHold, hudScale, warning, evasionTime, accuracy, arrivalGrace, shotInterval; private bool faulted, choiceInputAllowed;
        private void Awake()
        {
            Active = this;
            nativeHash = Config.Bind("Host", "NativeGameHash", "f2147868930f1fc9df3489ef89339759f7eeb8a92c270bec094a4ece6dd2935b", "SHA-256 of the verified native game assembly; point it at the build installed here.");
            baseHash = Config.Bind("Host", "ChaosNightHash", ChaosBridge.BaseHash, "SHA-256 of the verified Chaos Night 0.6.4 assembly; point it at the build installed here.");
            hostEnabled = Config.Bind("Host", "Enabled", true, "Enable police encounters on a compatible casino day. All players need this add-on.");
            warning = PoliceCountdownSettings.Bind(Config);
            accuracy = PoliceAccuracySettings.Bind(Config);
            // Range 0 to 60 seconds; the value is copied once into PoliceOptions, so a change
            // needs a restart to take effect.
            arrivalGrace = Config.Bind("Host", "ArrivalGraceSeconds", 4f, new ConfigDescription("Seconds to react after each announced police arrival before officers can fire. Applies to reinforcements too.", new AcceptableValueRange<float>(0f, 60f)));
            shotInterval = Config.Bind("Host", "OfficerShotInterval", 2f, new ConfigDescription("Minimum seconds between shots from one officer. Three officers stagger their shots so a late update cannot dump simultaneous hits.", new AcceptableValueRange<float>(1f, 10f)));
            // The 75% stated here matches the ReinforcementChance of .75 hard-coded in the options
            // below.
            evasion = Config.Bind("Host", "AllowEvasion", true, "Clear WANTED after staying out of police sight and not firing for the evasion duration. Defeating a wave gives a 75% reinforcement chance; a roll without reinforcements clears WANTED.");
            evasionTime = Config.Bind("Host", "EvasionSeconds", 30f, new ConfigDescription("Continuous seconds without firing or being seen by your police before escaping.", new AcceptableValueRange<float>(10f, 180f)));
            reducedMotion = Config.Bind("Local", "ReducedMotion", false, "Use static warning highlights and cosmetic colors instead of flashing or cycling. No gameplay changes.");
            surrender = Config.Bind("Host", "AllowSurrender", true, "Allow wanted players to queue bail: restart the same day in bed with 90% of the original starting cash. Bail is always 10% of original starting cash.");
            bribe = Config.Bind("Host", "AllowBribe", true, "Allow one 10% daily-target bribe per player per casino day: 50% clears police and 50% fails. Bail stays 10% of original starting cash.");
            taunts = Config.Bind("Host", "OfficerTaunts", true, "Host selects alternating police taunts in overhead text bubbles.");
            radio = Config.Bind("Local", "RadioChatter", true, "Play police radio chatter. Muffled original chatter is included; optional recorded WAV files can replace it. Follows the game's Master and SFX volume.");
            voiceVolume = Config.Bind("Local", "RecordedVoiceVolume", 0.65f, new ConfigDescription("Police mumbling and optional recorded-voice volume. Also follows the game's Master and SFX sliders; 0 mutes voices.", new AcceptableValueRange<float>(0f, 1f)));
            // Default keys avoid F6 to F9, which the description reserves for the dependency's
            // controls.
            surrenderKey = Config.Bind("Local", "SurrenderKey", Key.F10, "Hold while wanted to accept the displayed shared-cash surrender fee. F10 avoids Chaos Night's F6-F9 controls.");
            bribeKey = Config.Bind("Local", "BribeKey", Key.F11, "Hold while wanted to pay the displayed 10% bribe. One attempt per player/day, 50/50 success.");
            atmCashoutKey = Config.Bind("Local", "AtmCashoutKey", Key.K, "Cash out an ATM robbery from anywhere after 30 seconds. E at the ATM also cashes out. The 25% payout is automatic at 60 seconds.");
            actionHold = Config.Bind("Local", "ActionHoldSeconds", 1.5f, new ConfigDescription("Continuous hold required to accept a displayed police fee.", new AcceptableValueRange<float>(1f, 3f)));
            hudScale = Config.Bind("Local", "HudScale", 1f, new ConfigDescription("Size of the compact wanted status and fee choices.", new AcceptableValueRange<float>(.85f, 1.25f)));
            // Build order matters: the director, network and finance must exist before Runtime,
            // and Runtime before Atm, which is then linked back through Runtime.Atm. Harmony
            // patches are applied last, after every object they could reach exists. Accuracy is
            // stored as a percentage, so 40 becomes a 0.4 shot chance. If any step throws,
            // including VerifyNative, the catch sets faulted and Release disposes only what was
            // already created, since each step is null-checked.
            try { VerifyNative(nativeHash.Value); bridge = new ChaosBridge(baseHash.Value); var options = new PoliceOptions { WarningSeconds = warning.Value, EvasionSeconds = evasionTime.Value, EvasionEnabled = evasion.Value, ShotAccuracy = accuracy.Value / 100d, ShotIntervalSeconds = shotInterval.Value, ArrivalGraceSeconds = arrivalGrace.Value, ReinforcementChance = .75, PanicSeconds = 30, MaximumWavesPerIncident = 128 }; director = new PoliceDirector(options, Environment.TickCount); network = new PoliceNetwork(MakeView, ReceiveView, ShowShot, BuyCosmetic, message => Logger.LogWarning(message), null); finance = new PoliceFinance(director, bridge, Path.Combine(Paths.ConfigPath, PolicePlugin.Guid + ".finance.json"), message => Logger.LogWarning(message)); network.HostAction += Resolve; network.PresentationReceived += ShowPresentation; network.ResolutionReceived += Receipt; Runtime = new PoliceRuntime(bridge, director, network, finance, message => Logger.LogWarning(message)); Atm = new PoliceAtmRobbery(bridge, Runtime, network, Path.Combine(Paths.ConfigPath, PolicePlugin.Guid + ".atm-robbery.json"), message => Logger.LogWarning(message)); Runtime.Atm = Atm; atmUi = new PoliceAtmUi(transform, Atm.RequestConnect, Atm.RequestCashout, Atm.RequestBank, Atm.RequestCancel); cosmetics = new PoliceCosmetics(id => network.Buy(id), message => Logger.LogInfo(message)); cosmetics.Register(); apparelShop = new PoliceApparelShop(() => CosmeticPurchasesAllowed, message => Logger.LogInfo(message), Path.Combine(Paths.ConfigPath, PolicePlugin.Guid + ".apparel-shop.json"), entered => { if (entered) bridge.EnterMerchant(); else bridge.LeaveMerchant(); }, bridge.RecordApparelSpend, () => Runtime != null && Runtime.GuestView != null && network.Ready && Runtime.GuestView.Ready && Runtime.GuestView.ApparelShopLayoutReady); hud = new PoliceHud(transform); controls = new PoliceExitControls(network.Resolve); hud.BindChoices(controls.Choose, controls.Fight, () => Atm != null && Atm.ModalOwned || bridge.OverlayBlocksInput); PoliceVoice.Configure(Path.GetDirectoryName(typeof(PolicePlugin).Assembly.Location), voiceVolume.Value, message => Logger.LogInfo(message)); PoliceWantedAudio.Prepare(); harmony = new Harmony(Guid); harmony.PatchAll(typeof(PolicePlugin).Assembly); Logger.LogInfo("It's the police! " + PolicePlugin.Version + " loaded against verified Chaos Night 0.6.4 and native game API. Police: " + arrivalGrace.Value + "s arrival grace, staggered shots every " + shotInterval.Value + "s per officer, " + accuracy.Value + "% hit chance; body lost last."); }
            catch (Exception error) { faulted = true; Logger.LogError("Police add-on held: " + error.GetBaseException().Message); Release(); }
        }
        /// <summary>
        /// Hashes the assembly file that defines NPC with SHA-256 as lowercase hex without dashes.
        /// It throws when the hash differs from the configured NativeGameHash (the verified build by default), which stops setup in Awake.
        /// </summary>
        private static void VerifyNative(string expected) { string hash; using (var sha = System.Security.Cryptography.SHA256.Create()) using (var file = File.OpenRead(typeof(NPC).Assembly.Location)) hash = BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "").ToLowerInvariant(); if (hash != expected) throw new InvalidOperationException("This native game build has not been verified."); }
        /// <summary>
        /// Builds the host's outgoing state. Enabled is forced false when hosting is off in config
        /// or the add-on faulted. The shop root id is sent as 0 until the host layout is ready.
        /// Cosmetic and ATM data are added only when those objects exist.
        /// </summary>
        private PoliceView MakeView() { var view = Runtime == null ? new PoliceView { Status = "Starting police add-on." } : Runtime.View(); view.Enabled = view.Enabled && hostEnabled.Value && !faulted; if (cosmetics != null) view.PurchasedCosmetics = cosmetics.PurchasedIds; view.ApparelShopLayoutReady = apparelShop != null && apparelShop.HostLayoutReady; view.ApparelShopRootNetId = view.ApparelShopLayoutReady ? apparelShop.HostLayoutRootId : 0; if (Atm != null) { view.Atm = Atm.View(); view.UsedAtms = Atm.UsedAtms; } return view; }
        /// <summary>
        /// Guest-side receipt of host state: it is stored as Runtime.GuestView and then fanned out.
        /// The same purchased cosmetic ids arrive with every view, so ApplyUnlock sees repeats.
        /// </summary>
        private void ReceiveView(PoliceView state) { if (Runtime == null) return; Runtime.GuestView = state; if (apparelShop != null) apparelShop.NotifyHostLayout(state.Ready && state.ApparelShopLayoutReady, state.ApparelShopRootNetId); Runtime.ReceiveCorpseState(state); if (cosmetics != null) foreach (int id in state.PurchasedCosmetics) cosmetics.ApplyUnlock(id); }
        private void ShowShot(PoliceBullet shot) { PoliceWeaponVisual.Shot(shot.Officer, shot.Start, shot.End); }
        /// <summary>
        /// Taunts always show once received because the host's taunt setting decides whether they
        /// are sent, while radio lines are filtered by this player's own RadioChatter setting. For
        /// arrivals, Phrase is divided by 1000 before reaching the HUD, so 4000 becomes 4.0. The
        /// HUD is told only when the arrival cue reports it was shown.
        /// </summary>
        private void ShowPresentation(PolicePresentation effect) { switch (effect.Kind) { case PolicePresentationKind.Taunt: PoliceSpeech.Show(effect.Officer, effect.Phrase); break; case PolicePresentationKind.Hurt: PoliceBlood.Show(effect.Officer, effect.Point, effect.Direction, reducedMotion.Value); break; case PolicePresentationKind.Radio: if (radio.Value) PoliceSpeech.ShowRadio(effect.Officer, effect.Phrase); break; case PolicePresentationKind.Arrival: if (PoliceArrivalCue.Show(effect.Point) && hud != null) hud.Arrival(effect.Phrase / 1000f); break; } }
        /// <summary>
        /// Every receipt goes to the HUD, but the hold controls are reset only when the receipt
        /// names the local player.
        /// </summary>
        private void Receipt(PoliceResolutionReceipt receipt) { var local = ChaosBridge.LocalPlayer(); if (controls != null && receipt.Player == local) controls.Completed(); if (hud != null) hud.Receipt(receipt, local); }
        /// <summary>
        /// Host actions run through React, so a throwing resolution faults the add-on instead of
        /// escaping into the network code.
        /// </summary>
        private void Resolve(NetworkConnectionToClient sender, PoliceActionKind kind, long request, string quote) { if (Runtime != null) React(() => Runtime.Resolve(sender, kind, request, quote)); }
        /// <summary>
        /// Host-side purchase. It requires a ready network, an allowed bridge and a connection that
        /// maps to a player. EnterMerchant and LeaveMerchant bracket the purchase in try/finally,
        /// so merchant state is left even if ServerBuy throws. State is broadcast only after a
        /// successful buy.
        /// </summary>
        private void BuyCosmetic(NetworkConnectionToClient connection, int id) { if (network == null || !network.Ready || bridge == null || !bridge.Allowed || !bridge.Player(connection, out ulong player) || cosmetics == null) return; bridge.EnterMerchant(); try { if (cosmetics.ServerBuy(connection, id)) network.Broadcast(); } finally { bridge.LeaveMerchant(); } }
        private void Update()
        {
            // Once faulted, or if setup never created the network, nothing below runs again.
            if (faulted || network == null) return;
            try
            {
                network.Tick(); cosmetics.Tick(reducedMotion.Value);
                if (apparelShop != null) apparelShop.Tick();
                PoliceWeaponVisual.Tick();
                // Surrender and bribe permissions and reduced motion are reapplied every frame, so
                // config edits take effect without a restart.
                finance.AllowSurrender = surrender.Value; finance.AllowBribe = bribe.Value; PoliceBlood.SetReducedMotion(reducedMotion.Value);
                Runtime.Tick(hostEnabled.Value, taunts.Value, true); PoliceVoice.SetVolume(voiceVolume.Value); PoliceVoice.Tick(); PoliceArrivalCue.Tick(); PoliceSpeech.Tick(reducedMotion.Value); PoliceBlood.Tick();
                // The host builds a fresh view, a ready guest uses the last received one, and
                // otherwise the view is null, which blocks every presentation gate below.
                var view = Mirror.NetworkServer.active ? MakeView() : network.Ready ? Runtime.GuestView : null; ulong local = ChaosBridge.LocalPlayer();
                bool atmCanPresent = CanReact && network.Ready && view != null && view.Ready && view.Enabled && bridge.Allowed && bridge.DayActive && !ChaosBridge.ElevatorBusy;
                if (Atm != null) Atm.Present(view, atmCanPresent);
                // freshPuzzle is false only while the ATM is in the Puzzle phase and Atm cannot
                // present it. SetModal follows Present so the modal flag matches this frame's UI
                // state.
                if (atmUi != null) { bool freshPuzzle = view == null || view.Atm == null || view.Atm.Phase != AtmRobberyPhase.Puzzle || Atm.CanPresentPuzzle; atmUi.Present(view?.Atm, local, atmCanPresent && freshPuzzle, reducedMotion.Value); Atm.SetModal(atmUi.WantsPuzzleInput); atmUi.TickInput(atmCashoutKey.Value); }
                // Wanted audio uses the same gate as the ATM plus a check that the active scene is
                // CasinoScene.
                PoliceWantedAudio.Tick(view, local, CanReact && network.Ready && view != null && view.Ready && view.Enabled && bridge.Allowed && bridge.DayActive && !ChaosBridge.ElevatorBusy && UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "CasinoScene");
                if (hud != null)
                {
                    // Fee choices also stay closed while an overlay blocks input, the ATM holds
                    // native input, or the view reports an active ATM robbery.
                    choiceInputAllowed = CanReact && network.Ready && view != null && view.Ready && view.Enabled && bridge.Allowed && bridge.DayActive && !ChaosBridge.ElevatorBusy && !bridge.OverlayBlocksInput && (Atm == null || !Atm.NativeInputTakeover) && (view.Atm == null || !view.Atm.Active) && UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "CasinoScene";
                    // Controls tick before the HUD so the HUD shows this frame's hold progress and
                    // active action.
                    controls.Tick(view, local, surrenderKey.Value, bribeKey.Value, actionHold.Value, choiceInputAllowed, hud.ChoiceCursorActive);
                    hud.ApplyLayout(hudScale.Value); hud.Present(view, local, reducedMotion.Value, surrenderKey.Value.ToString(), bribeKey.Value.ToString(), actionHold.Value, controls.Progress, controls.ActiveAction, controls.ActionHint, "", controls.ShowChoices && choiceInputAllowed); hud.TickChoiceControls(choiceInputAllowed);
                }
            } catch (Exception error) { faulted = true; Logger.LogError("Police add-on held after integration failure: " + error.GetBaseException().Message); Release(); }
        }
        /// <summary>
        /// Gate used by React, by the ATM and HUD checks and by the cursor decision; a disabled
        /// host setting blocks these just as a fault does.
        /// </summary>
        internal bool CanReact { get { return !faulted && hostEnabled.Value && Runtime != null; } }
        /// <summary>
        /// Runs after Update, rechecking the overlay and fault state before ticking the choice
        /// controls, then keeps the cursor lease current.
        /// </summary>
        private void LateUpdate() { if (hud != null) hud.TickChoiceControls(choiceInputAllowed && !faulted && bridge != null && !bridge.OverlayBlocksInput); MaintainOwnedCursor(null); }
        /// <summary>
        /// Cursor control is left to the game when the window is unfocused, time is paused
        /// (timeScale 0 or less), an overlay blocks input, or the ATM has native input.
        /// </summary>
        private bool NativeCursorTakeover() { return !Application.isFocused || Time.timeScale <= 0f || (bridge != null && bridge.OverlayBlocksInput) || (Atm != null && Atm.NativeInputTakeover); }
        /// <summary>
        /// The cursor is wanted only when no game input layer is active and there is no takeover.
        /// It also needs either Alt held while fee choices are allowed and the HUD choice cursor is
        /// active, or an ATM puzzle that owns the cursor and wants input. The lease decides what to
        /// do with the updating cursor.
        /// </summary>
        internal bool MaintainOwnedCursor(UICursorSimple updating) { bool takeover = NativeCursorTakeover(); bool want = CanReact && !takeover && InputEvents.ActiveLayer == InputLayer.NONE && (((choiceInputAllowed && hud != null && hud.ChoiceCursorActive && Keyboard.current != null && (Keyboard.current.leftAltKey.isPressed || Keyboard.current.rightAltKey.isPressed)) || (Atm != null && Atm.OwnsPuzzleCursor && atmUi != null && atmUi.WantsPuzzleInput))); return nativeCursorLease.Maintain(updating, want, takeover); }
        /// <summary>
        /// Passed to the apparel shop as a callback, so it is evaluated each time the shop asks.
        /// </summary>
        internal bool CosmeticPurchasesAllowed { get { return !faulted && network != null && network.Ready && bridge != null && bridge.Allowed; } }
        /// <summary>
        /// Skips the action entirely when CanReact is false. A throw marks the add-on faulted and
        /// releases everything, so later frames do nothing.
        /// </summary>
        internal void React(Action action) { if (!CanReact) return; try { action(); } catch (Exception error) { faulted = true; Logger.LogError("Police integration held: " + error.GetBaseException().Message); Release(); } }
        /// <summary>
        /// Release may already have run after a fault; OnDestroy calls it again, and the null
        /// checks skip objects already cleared.
        /// </summary>
        private void OnDestroy() { Release(); if (ReferenceEquals(Active, this)) Active = null; }
        /// <summary>
        /// Each teardown step is wrapped in Cleanup, so one failure is logged and the rest still
        /// run. The cursor lease is returned first, using the same takeover test as
        /// NativeCursorTakeover, and Harmony patches come off before the objects are disposed.
        /// Instance fields are nulled after disposal. bridge, director, finance and controls are
        /// left as they are, and the static Dispose calls run on every Release.
        /// </summary>
        private void Release() { var cursorAtm = Atm; Cleanup(() => nativeCursorLease.Dispose(() => !Application.isFocused || Time.timeScale <= 0f || (bridge != null && bridge.OverlayBlocksInput) || (cursorAtm != null && cursorAtm.NativeInputTakeover))); Cleanup(() => { if (harmony != null) harmony.UnpatchAll(harmony.Id); }); harmony = null; Cleanup(() => { if (apparelShop != null) apparelShop.Dispose(); }); apparelShop = null; Cleanup(() => { if (Atm != null) Atm.Dispose(); }); Atm = null; Cleanup(() => { if (atmUi != null) atmUi.Dispose(); }); atmUi = null; Cleanup(() => { if (Runtime != null) Runtime.Dispose(); }); Runtime = null; Cleanup(() => { if (network != null) network.Dispose(); }); network = null; Cleanup(() => { if (hud != null) hud.Dispose(); }); hud = null; Cleanup(PoliceArrivalCue.Dispose); Cleanup(PoliceWantedAudio.Dispose); Cleanup(PoliceWeaponVisual.Dispose); Cleanup(PoliceAppearance.Dispose); Cleanup(PoliceAudioOutput.Dispose); Cleanup(() => { if (cosmetics != null) cosmetics.Dispose(); }); cosmetics = null; }
        /// <summary>
        /// Logs a failed teardown step as a warning and swallows it, so Release continues.
        /// </summary>
        private void Cleanup(Action action) { try { action(); } catch (Exception error) { Logger.LogWarning("Police cleanup: " + error.GetBaseException().Message); } }
    }

    /// <summary>
    /// Data-only MonoBehaviour holding an int Id, a ulong Target and a Dead flag; it defines no
    /// behaviour of its own.
    /// </summary>
    public sealed class PoliceMarker : MonoBehaviour { public int Id; public ulong Target; public bool Dead; }
}
