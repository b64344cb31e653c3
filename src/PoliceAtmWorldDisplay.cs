/*
 * Keeps one world-space canvas per cash machine key and rebuilds its text on every Present call.
 * Present loads a built-in font once and walks the bindings, creating a label the first time a key
 * appears. A label is shown only when the scene is ready, a main camera exists, the machine and
 * its floor are active and the camera is close enough; a shown label is turned to face the camera
 * and filled from the shared robbery view. Labels whose key is absent from a call's bindings are
 * destroyed at the end of that call, and Dispose destroys the rest.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ItsThePolice
{
    internal sealed class PoliceAtmWorldDisplay : IDisposable
    {
        /// <summary>
        /// Labels keyed by binding key with ordinal comparison; an entry lives from the first
        /// Present that sees its key until a Present without that key, or Dispose.
        /// </summary>
        private readonly Dictionary<string, Label> labels = new Dictionary<string, Label>(StringComparer.Ordinal);
        /// <summary>
        /// Loaded on the first Present and read by Text(), so it is set before Create builds any
        /// label.
        /// </summary>
        private Font font;

        internal void Present(IEnumerable<PoliceAtmBinding> bindings, PoliceAtmView view, string[] used, bool ready, float elapsed)
        {
            if (font == null)
            {
                // If the LegacyRuntime lookup throws, Arial is loaded instead.
                try { font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"); }
                catch { font = Resources.GetBuiltinResource<Font>("Arial.ttf"); }
            }
            Camera camera = Camera.main;
            // Keys seen in this call; labels for every other key are pruned after the loop.
            var present = new HashSet<string>(StringComparer.Ordinal);
            // A null list counts as no recently robbed machines.
            var recent = new HashSet<string>(used ?? new string[0], StringComparer.Ordinal);
            foreach (PoliceAtmBinding b in bindings)
            {
                // A skipped binding is not added to present, so any label already made for its key
                // is destroyed at the end of this call.
                if (b == null || b.Transform == null || b.Floor == null) continue;
                present.Add(b.Key);
                Label label;
                if (!labels.TryGetValue(b.Key, out label)) { label = Create(); labels.Add(b.Key, label); }
                bool show = ready && camera != null && b.Transform.gameObject.activeInHierarchy && b.Floor.gameObject.activeInHierarchy;
                bool active = view != null && view.Active && view.AtmKey == b.Key;
                Vector3 point = b.LabelPoint;
                float distance = camera == null ? 1000f : Vector3.Distance(camera.transform.position, point);
                // The machine running the active robbery stays visible out to 24 units, any other
                // machine only within 6; at 10 units only the active machine's label shows.
                show = show && (active ? distance < 24f : distance < 6f);
                label.Root.SetActive(show);
                if (!show) continue;
                label.Rect.position = point;
                // Copying the camera's rotation keeps the canvas parallel to the screen from any
                // viewing angle.
                label.Rect.rotation = camera.transform.rotation;
                // Only the player who owns the robbery gets the cash-out prompt.
                bool mine = view != null && view.Owner == ChaosBridge.LocalPlayer();
                label.Title.text = active ? "ATM ROBBERY" : "ATM";
                label.Title.color = active && view.Phase == Core.AtmRobberyPhase.HighHeat
                    ? new Color(1f, .64f, .38f)
                    : new Color(.45f, .82f, 1f);
                if (active)
                {
                    // Only these three phases carry a countdown, measured as view.Seconds minus
                    // elapsed; other phases show fixed text and an empty bar.
                    bool authoritative = view.Phase == Core.AtmRobberyPhase.Preparation
                        || view.Phase == Core.AtmRobberyPhase.Defense || view.Phase == Core.AtmRobberyPhase.HighHeat;
                    // With Seconds 30 and elapsed 12.4, remaining is 17.6 and the timer reads 18s
                    // after rounding up.
                    float remaining = authoritative ? Mathf.Max(0f, view.Seconds - elapsed) : 0f;
                    label.Timer.text = view.Phase == Core.AtmRobberyPhase.Puzzle ? "CONNECT THE WIRES"
                        : view.Phase == Core.AtmRobberyPhase.Preparation ? "GET READY  " + Mathf.CeilToInt(remaining) + "s"
                        : view.Phase == Core.AtmRobberyPhase.AwaitingFirstWave ? "POLICE INCOMING"
                        : view.Phase == Core.AtmRobberyPhase.Defense ? "15% IN  " + Mathf.CeilToInt(remaining) + "s"
                        : view.Phase == Core.AtmRobberyPhase.HighHeat ? "25% IN  " + Mathf.CeilToInt(remaining) + "s" : "CASHING OUT";
                    // The bar divides by 10 in Preparation and by 30 in Defense or HighHeat, so
                    // 17.6 of 30 fills about 0.59 of the track.
                    label.Fill.fillAmount = authoritative ? Mathf.Clamp01(remaining / (view.Phase == Core.AtmRobberyPhase.Preparation ? 10 : 30)) : 0f;
                    // The 25% payout is offered only in PaymentReady; every other cash-out phase
                    // offers the 15% payout.
                    label.Action.text = view.CanCashout && mine
                        ? "[ E ]  CASH OUT " + (view.Phase == Core.AtmRobberyPhase.PaymentReady ? view.Payout25 : view.Payout15)
                        : view.Phase == Core.AtmRobberyPhase.HighHeat ? "HIGH HEAT  ·  7 PER WAVE"
                        : view.Phase == Core.AtmRobberyPhase.Defense ? "DEFEND  ·  5 PER WAVE" : "";
                }
                else
                {
                    // Timer text prefers "robbed today" over an active crew robbery, but the
                    // action prompt checks the active robbery first and blanks it; a robbed
                    // machine offers USE ATM only when its binding has a Bank.
                    label.Timer.text = recent.Contains(b.Key) ? "ROBBED TODAY"
                        : view != null && view.Active ? "CREW ROBBERY IN PROGRESS" : "15% OR 25% OF DAILY TARGET";
                    label.Action.text = view != null && view.Active ? ""
                        : recent.Contains(b.Key) ? (b.Bank != null ? "[ E ]  USE ATM" : "")
                        : "[ E ]  BEGIN ROBBERY";
                    label.Fill.fillAmount = 0f;
                }
            }
            // Iterates over a copy of the keys because entries are removed inside the loop.
            foreach (string key in new List<string>(labels.Keys))
            {
                if (!present.Contains(key)) { UnityEngine.Object.Destroy(labels[key].Root); labels.Remove(key); }
            }
        }

        /// <summary>
        /// A 390 by 168 canvas scaled by 0.0038 comes to about 1.48 by 0.64 world units, drawn in
        /// world space at sorting order 200.
        /// </summary>
        private Label Create()
        {
            var label = new Label();
            label.Root = new GameObject("Police ATM floating countdown", typeof(RectTransform), typeof(Canvas));
            label.Rect = label.Root.GetComponent<RectTransform>();
            label.Rect.sizeDelta = new Vector2(390f, 168f);
            label.Rect.localScale = Vector3.one * .0038f;
            Canvas canvas = label.Root.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;
            canvas.sortingOrder = 200;
            var background = Block(label.Rect, "Countdown background", 0, 0, 390, 168, new Color(.022f, .039f, .058f, .96f));
            background.raycastTarget = false;
            Block(label.Rect, "Blue frame", 0, 0, 5, 168, new Color(.36f, .74f, .97f));
            label.Title = Text(label.Rect, "ATM title", 18, 12, 350, 30, 22, FontStyle.Bold);
            label.Timer = Text(label.Rect, "Authoritative robbery countdown", 18, 45, 350, 44, 30, FontStyle.Bold);
            label.Action = Text(label.Rect, "Hovering E action", 18, 114, 350, 34, 22, FontStyle.Bold);
            label.Action.resizeTextForBestFit = true;
            label.Action.resizeTextMinSize = 16;
            label.Action.resizeTextMaxSize = 22;
            var trackImage = Block(label.Rect, "Time remaining track", 18, 96, 354, 5, new Color(.18f, .27f, .36f));
            // The fill is a child of the track with the same 354 width, so fillAmount 0 to 1
            // sweeps left to right across the track.
            label.Fill = Block(trackImage.rectTransform, "Host time remaining", 0, 0, 354, 5, new Color(.39f, .78f, .97f));
            label.Fill.sprite = PoliceHud.FillSprite;
            label.Fill.type = Image.Type.Filled;
            label.Fill.fillMethod = Image.FillMethod.Horizontal;
            label.Fill.fillOrigin = 0;
            return label;
        }

        /// <summary>
        /// Anchor and pivot sit at the parent's top-left and y is measured downward, so it is
        /// negated for anchoredPosition.
        /// </summary>
        private static RectTransform Rect(Transform parent, string name, float x, float y, float w, float h)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            RectTransform rect = go.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(w, h);
            return rect;
        }

        private static Image Block(Transform parent, string name, float x, float y, float w, float h, Color color)
        {
            Image image = Rect(parent, name, x, y, w, h).gameObject.AddComponent<Image>();
            image.color = color;
            image.raycastTarget = false;
            return image;
        }

        /// <summary>
        /// Instance method because it reads the shared font field.
        /// </summary>
        private Text Text(Transform parent, string name, float x, float y, float w, float h, int size, FontStyle style)
        {
            Text text = Rect(parent, name, x, y, w, h).gameObject.AddComponent<Text>();
            text.font = font;
            text.fontSize = size;
            text.fontStyle = style;
            text.color = Color.white;
            text.alignment = TextAnchor.MiddleLeft;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Truncate;
            text.raycastTarget = false;
            return text;
        }

        /// <summary>
        /// Roots that already compare equal to null are skipped before Destroy.
        /// </summary>
        public void Dispose()
        {
            foreach (Label label in labels.Values) { if (label.Root != null) UnityEngine.Object.Destroy(label.Root); }
            labels.Clear();
        }

        private sealed class Label
        {
            internal GameObject Root;
            internal RectTransform Rect;
            internal Text Title;
            internal Text Timer;
            internal Text Action;
            internal Image Fill;
        }
    }
}
