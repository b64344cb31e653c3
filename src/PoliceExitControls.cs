/*
 * Turns the local player's wanted state into surrender or bribe requests, and PoliceExitHold is
 * the per-player state machine behind them. Each frame, Tick finds the local player's WantedView
 * entry, updates the choice policy, decides whether input counts as gameplay and applies host
 * feedback. It then hands the key states to hold.Tick, which returns an action only after one key
 * is held for holdSeconds on an unchanged quote; send then receives the kind and quote. Choose is
 * the click or digit path and goes through hold.Request without a hold. After a request, the hold
 * waits for feedback, completion or an 8-second timeout, and a latch requires a key release before
 * the next hold.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;
using ItsThePolice.Core;

namespace ItsThePolice
{
    internal sealed class PoliceExitControls
    {
        /// <summary>
        /// Receives the action kind and quote from both the hold path and the Choose path.
        /// </summary>
        private readonly Action<PoliceActionKind, string> send;
        /// <summary>
        /// Set on every Tick, so Choose acts on the entry and gameplay state from the most recent
        /// frame.
        /// </summary>
        private WantedView current;
        private bool gameplay;
        internal float Progress
        {
            get { return hold.Progress; }
        }
        internal string ActiveAction
        {
            get { return hold.ActiveAction; }
        }
        internal string ActionHint
        {
            get
            {
                return bindingHint.Length > 0 ? bindingHint : hold.Hint;
            }
        }
        internal bool ShowChoices { get; private set; }
        private readonly PoliceExitHold hold = new PoliceExitHold();
        private readonly PoliceChoicePolicy choice = new PoliceChoicePolicy();
        private string bindingHint = "";
        internal PoliceExitControls(Action<PoliceActionKind, string> request)
        {
            send = request;
        }
        internal void Completed()
        {
            hold.Completed();
        }
        /// <summary>
        /// Hides choices only until the next Tick recomputes ShowChoices from the choice policy.
        /// </summary>
        internal void Fight()
        {
            choice.Fight();
            hold.Completed();
            ShowChoices = false;
        }
        internal void Choose(PoliceActionKind kind)
        {
            var selected = current;
            if (selected == null || !ShowChoices) return;
            var surrender = kind == PoliceActionKind.Surrender;
            if (kind != PoliceActionKind.Surrender && kind != PoliceActionKind.Bribe) return;
            if (hold.Request(kind, gameplay, selected.ActionQuote, surrender ?
                selected.CanSurrender : selected.CanBribe, surrender ?
                selected.SurrenderUnavailable : selected.BribeUnavailable, Time.unscaledTime))
                send(kind, selected.ActionQuote);
        }

        internal void Tick(PoliceView view, ulong local, Key surrender, Key bribe,
            float holdSeconds, bool allowed = true, bool ownChoiceCursor = false)
        {
            var keyboard = Keyboard.current;
            WantedView targeted = null;
            // A local id of 0 counts as no player.
            if (view != null && view.Ready && view.Enabled && local != 0UL)
                foreach (var item in view.Wanted)
                    if (item.Player == local) { targeted = item; break; }
            current = targeted;
            choice.Observe(targeted != null, view == null ? "" : view.CorpseScope);
            // Ending the session latches the hold, so a key held across sessions must be released
            // first.
            if (view == null || !view.Ready || !view.Enabled || local == 0UL) hold.SessionEnded();
            // Input counts only with focus, unpaused time, and either the plugin's own choice
            // cursor or the gameplay input layer with a locked cursor.
            gameplay = allowed && Application.isFocused && Time.timeScale > 0f &&
                (ownChoiceCursor ||
                (InputEvents.ActiveLayer == InputLayer.Gameplay &&
                Cursor.lockState == CursorLockMode.Locked));
            ShowChoices = gameplay && choice.Visible;
            if (targeted != null) hold.Feedback(targeted.ActionFeedbackSequence,
                targeted.ActionFeedback, Time.unscaledTime);
            // Key holds need a keyboard and two distinct bound keys; otherwise keysUsable is false, the
            // hold path is disabled and bindingHint explains why.
            var keysUsable = keyboard != null && surrender != Key.None && bribe != Key.None &&
                surrender != bribe;
            bindingHint = keyboard == null ?
                "Hold Alt and click an option." :
                !keysUsable ?
                "Choose different surrender and bribe keys in Local settings." : "";
            // With the plugin's own cursor, digits select directly; only one acts per frame,
            // checked in the order 3, 1, 2.
            if (ShowChoices && ownChoiceCursor && keyboard != null)
            {
                if (Down(keyboard, Key.Digit3)) Fight();
                else if (Down(keyboard, Key.Digit1)) Choose(PoliceActionKind.Surrender);
                else if (Down(keyboard, Key.Digit2)) Choose(PoliceActionKind.Bribe);
            }
            var action = hold.Tick(ShowChoices && keysUsable, Pressed(keyboard, surrender),
                Pressed(keyboard, bribe), targeted == null ? "" : targeted.ActionQuote,
                targeted != null && targeted.CanSurrender,
                targeted != null && targeted.CanBribe,
                targeted == null ? "" : targeted.SurrenderUnavailable,
                targeted == null ? "" : targeted.BribeUnavailable,
                Time.unscaledTime, holdSeconds);
            // An action needs a non-empty offer, which exists only when targeted is set, so
            // targeted is non-null here.
            if (action.HasValue) send(action.Value, targeted.ActionQuote);
        }
        /// <summary>
        /// Down fires on the press frame only, while Pressed stays true while held; indexer
        /// exceptions read as not pressed.
        /// </summary>
        private static bool Down(Keyboard keyboard, Key key)
        {
            try { return keyboard != null && keyboard[key] != null && keyboard[key].wasPressedThisFrame; }
            catch { return false; }
        }
        private static bool Pressed(Keyboard keyboard, Key key)
        {
            try { return keyboard != null && key != Key.None && keyboard[key] != null && keyboard[key].isPressed; }
            catch { return false; }
        }
    }
    internal sealed class PoliceExitHold
    {
        /// <summary>
        /// started marks the hold start, sentAt the request time used for the timeout, and
        /// hintUntil when a temporary hint expires.
        /// </summary>
        private double started;
        private double sentAt;
        private double hintUntil;
        private string quote = "";
        internal float Progress;
        internal string ActiveAction = "";
        internal string Hint = "";
        /// <summary>
        /// latched blocks new holds until both keys are released; waiting blocks them until host
        /// feedback, Completed or the timeout.
        /// </summary>
        private bool latched;
        private bool waiting;
        private long lastFeedback;
        internal bool Waiting
        {
            get { return waiting; }
        }
        /// <summary>
        /// Returns true only when it enters the waiting state; an unavailable option shows its
        /// reason for 4 seconds and latches instead.
        /// </summary>
        internal bool Request(PoliceActionKind kind, bool gameplay, string offer,
            bool available, string reason, double now)
        {
            if ((kind != PoliceActionKind.Surrender && kind != PoliceActionKind.Bribe) ||
                !Finite(now) || !gameplay || string.IsNullOrEmpty(offer) || waiting)
                return false;
            if (!available)
            {
                Cancel(true);
                Hint = string.IsNullOrEmpty(reason) ? "This option is unavailable." : reason;
                hintUntil = now + 4.0;
                return false;
            }
            Cancel(true);
            waiting = true;
            sentAt = now;
            Hint = "Request sent. Waiting for the host...";
            return true;
        }
        internal PoliceActionKind? Tick(bool gameplay, bool left, bool right, string offer,
            bool canSurrender, bool canBribe, string surrenderReason, string bribeReason,
            double now, double seconds)
        {
            // Progress resets on every call and is only raised during an active hold.
            Progress = 0f;
            if (!Finite(now))
            {
                Cancel(left || right);
                return null;
            }
            // Example: a request sent at 10.0 times out at 18.0, which clears waiting but keeps
            // the key latched.
            if (waiting && now - sentAt >= 8.0)
            {
                waiting = false;
                Cancel(true);
                Hint = "No confirmation. Release and check the updated options.";
                hintUntil = now + 6.0;
            }
            else if (waiting) Hint = "Request sent. Waiting for the host...";
            else if (now >= hintUntil) Hint = "";
            // Releasing both keys is what clears the latch; Cancel(false) also does when time is
            // non-finite and no key is down.
            if (!left && !right) { ClearHold(); latched = false; return null; }
            if (!gameplay || string.IsNullOrEmpty(offer))
            { Cancel(true); Hint = "Return to gameplay, release the key, then hold again."; hintUntil = now + 4.0; return null; }
            if (waiting || latched)
            {
                if (!waiting && Hint.Length == 0) Hint = "Release the key before accepting another fee.";
                return null;
            }
            if (left && right)
            { Cancel(true); Hint = "Use one option at a time. Release both keys to try again."; hintUntil = now + 4.0; return null; }
            if ((left && !canSurrender) || (right && !canBribe))
            {
                Cancel(true);
                Hint = left ? surrenderReason : bribeReason;
                if (string.IsNullOrEmpty(Hint)) Hint = "This option is unavailable. Check the displayed fee.";
                hintUntil = now + 4.0;
                return null;
            }
            var kind = left ? PoliceActionKind.Surrender : PoliceActionKind.Bribe;
            var actionName = left ? "Surrender" : "Bribe";
            // A change of quote or key during a hold cancels it rather than carrying progress
            // over.
            if (ActiveAction.Length != 0 && (quote != offer || actionName != ActiveAction))
            {
                Cancel(true);
                Hint = "The offer changed. Release the key and hold again.";
                hintUntil = now + 4.0;
                return null;
            }
            // The first pressed frame only records the start, so progress counts from the next
            // call.
            if (ActiveAction.Length == 0)
            {
                quote = offer;
                ActiveAction = actionName;
                started = now;
                Hint = "";
                return null;
            }
            // Hold durations outside 1 to 3 seconds, or a clock running backwards, cancel the
            // hold.
            if (!Finite(seconds) || seconds < 1.0 || seconds > 3.0 || now < started)
            { Cancel(true); return null; }
            // Example: seconds 2 and started 5.0 give 0.5 at 6.0 and 1 at 7.0, which sends the
            // request.
            Progress = (float)Math.Max(0.0, Math.Min(1.0, (now - started) / seconds));
            if (Progress < 1f) return null;
            // One completed hold is one request. It cannot repeat until the key
            // is released and the host has answered or the wait has timed out.
            latched = true;
            waiting = true;
            sentAt = now;
            Progress = 0f;
            Hint = "Request sent. Waiting for the host...";
            return kind;
        }
        internal void Feedback(long sequence, string message, double now)
        {
            // Only a rising, positive sequence is applied, so repeated or stale feedback is
            // ignored; new feedback ends waiting and shows for 6 seconds.
            if (sequence <= lastFeedback || sequence <= 0L || string.IsNullOrEmpty(message) || !Finite(now)) return;
            lastFeedback = sequence;
            waiting = false;
            Cancel(true);
            Hint = message;
            hintUntil = now + 6.0;
        }
        internal void Completed()
        {
            waiting = false;
            Cancel(true);
            Hint = "";
            hintUntil = 0.0;
        }
        internal void SessionEnded()
        {
            waiting = false;
            // Resetting lastFeedback lets a new session's sequence numbers apply from 1 again.
            lastFeedback = 0L;
            ClearHold();
            latched = true;
            Hint = "";
            hintUntil = 0.0;
        }
        private void Cancel(bool requireRelease) { ClearHold(); latched = requireRelease; }
        private void ClearHold()
        {
            quote = ""; started = 0.0; Progress = 0f; ActiveAction = "";
        }
        private static bool Finite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }
    }
}
