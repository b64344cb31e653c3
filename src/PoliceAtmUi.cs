/*
 * The local robber's ATM panel. Present shows the robbery the local player owns: the wiring
 * puzzle, the countdown and the payouts. TickInput turns keys into requests: 1-3 pick a wire and
 * then its socket, B banks while the puzzle is open, Escape cancels, and the cash-out key takes
 * the offered payout.
 */
using System;
using System.Text;
using ItsThePolice.Core;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace ItsThePolice
{
    /// <summary>
    /// Owns one hidden overlay canvas. Present decides what is shown, and TickInput acts only on
    /// the view that the last Present accepted.
    /// </summary>
    internal sealed class PoliceAtmUi : IDisposable
    {
        private readonly Action<int, int> connect;
        private readonly Action cashout, bank, cancel;
        private GameObject root;
        private Text text;
        /// <summary>
        /// The last view Present accepted, or null while the panel is hidden.
        /// </summary>
        private PoliceAtmView shown;
        /// <summary>
        /// The picked wire, 0 to 2, or -1 when no wire is picked.
        /// </summary>
        private int wire = -1;

        /// <summary>
        /// The panel is built hidden and is shown only by Present.
        /// </summary>
        internal PoliceAtmUi(Transform parent, Action<int, int> connect, Action cashout, Action bank, Action cancel)
        {
            this.connect = connect; this.cashout = cashout; this.bank = bank; this.cancel = cancel;
            root = new GameObject("Police ATM Panel");
            root.transform.SetParent(parent, false);
            root.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            text = new GameObject("Police ATM Text").AddComponent<Text>();
            text.transform.SetParent(root.transform, false);
            text.alignment = TextAnchor.MiddleCenter;
            root.SetActive(false);
        }

        /// <summary>
        /// True while the owner's puzzle is on screen, so the plug-in gives it the cursor and input.
        /// </summary>
        internal bool WantsPuzzleInput { get { return shown != null && shown.Phase == AtmRobberyPhase.Puzzle; } }

        /// <summary>
        /// Returns an empty string while hidden, even though the Text component keeps its last
        /// content.
        /// </summary>
        internal string Text { get { return shown == null ? "" : text.text; } }

        /// <summary>
        /// Shows the view only when allowed and active and owned by a nonzero local id. Anything
        /// else hides the panel and drops the picked wire. After Dispose, the view can still be
        /// accepted, but nothing is drawn.
        /// </summary>
        internal void Present(PoliceAtmView view, ulong local, bool allowed, bool reducedMotion)
        {
            shown = allowed && view != null && view.Active && local != 0 && view.Owner == local ? view : null;
            if (shown == null) wire = -1;
            if (root == null) return;
            root.SetActive(shown != null);
            if (shown == null) return;
            var line = new StringBuilder("ATM ROBBERY - ").Append(shown.Status);
            if (shown.Phase == AtmRobberyPhase.Puzzle)
            {
                line.Append("\nSocket labels:");
                // Sockets and wires are shown counting from 1: a label of 0 reads "wire 1".
                for (int s = 0; s < shown.SocketLabels.Length; s++) line.Append(' ').Append(s + 1).Append("=wire ").Append(shown.SocketLabels[s] + 1);
                line.Append("\nWires to sockets:");
                // Shows -1 as "?", so ConnectedSockets {2, -1, 0} reads "1->3 2->? 3->1".
                for (int i = 0; i < shown.ConnectedSockets.Length; i++)
                    line.Append(' ').Append(i + 1).Append("->").Append(shown.ConnectedSockets[i] < 0 ? "?" : (shown.ConnectedSockets[i] + 1).ToString());
                line.Append(wire < 0 ? "\nPress 1-3 to pick a wire" : "\nWire " + (wire + 1) + ": press 1-3 for its socket");
                if (shown.CanBank) line.Append(", B to bank");
            }
            else if (shown.Seconds > 0) line.Append("\n").Append(Mathf.CeilToInt(shown.Seconds)).Append('s');
            if (shown.CanCashout) line.Append("\nCash out: 15% ").Append(shown.Payout15).Append(" / 25% ").Append(shown.Payout25);
            text.text = line.ToString();
        }

        /// <summary>
        /// Handles at most one request per frame, in priority order: cash out, then Escape, then
        /// (only during the puzzle) bank, then the digits.
        /// </summary>
        internal void TickInput(Key cashoutKey)
        {
            var keyboard = Keyboard.current;
            if (shown == null || keyboard == null) return;
            // Key.None turns off the cash-out key.
            if (shown.CanCashout && cashoutKey != Key.None && keyboard[cashoutKey].wasPressedThisFrame) { cashout(); return; }
            if (keyboard.escapeKey.wasPressedThisFrame) { cancel(); return; }
            if (!WantsPuzzleInput) return;
            if (shown.CanBank && keyboard[Key.B].wasPressedThisFrame) { bank(); return; }
            Key[] digits = { Key.Digit1, Key.Digit2, Key.Digit3 };
            for (int i = 0; i < digits.Length; i++)
            {
                if (!keyboard[digits[i]].wasPressedThisFrame) continue;
                // The first digit picks a wire; the second picks its socket and clears the pick.
                // Pressing 2 then 3 calls connect(1, 2).
                if (wire < 0) wire = i;
                else { int chosen = wire; wire = -1; connect(chosen, i); }
                return;
            }
        }

        /// <summary>
        /// Destroys the canvas, and after that Text always returns an empty string.
        /// </summary>
        public void Dispose()
        {
            if (root != null) UnityEngine.Object.Destroy(root);
            root = null; shown = null;
        }
    }
}
