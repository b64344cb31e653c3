/*
 * Shows police taunts and radio lines as timed world-space bubbles over officer NPCs. Attach
 * registers an officer and indexes it both by object and by network id. On the server, TryTaunt
 * and TryRadio pick an idle officer and a non-repeating phrase, then pass the officer's id and the
 * phrase index to a broadcast callback. Show and ShowRadio resolve that id, play the voice, build
 * the bubble on first use and set its expiry time. Tick, called every frame, prunes destroyed
 * officers, places bubbles above heads facing the camera, and fades or hides them; Remove and
 * Dispose destroy bubbles and reset scheduling.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using UnityEngine.UI;

namespace ItsThePolice
{
    public static class PoliceSpeech
    {
        /// <summary>
        /// Array order gives the phrase number sent through broadcast and passed to PoliceVoice;
        /// the length must stay equal to PhraseCount, which Show uses as its bound.
        /// </summary>
        private static readonly string[] phrases = { "I'll get you, jackwagon!", "You're going to get it now!", "That's it. TIME TO DIE!", "You picked the wrong casino!", "Drop the damn gun!", "Don't move, asshole!", "Come out with your hands up!", "Backup is on the way!" };
        public const int PhraseCount = 8;
        public const int MaximumSpeakers = 32;
        public const int MaximumVisibleBubbles = 2;
        public const int RadioPhraseCount = 4;
        public const float MaximumDistance = 24f;
        public const float BubbleSeconds = 3.6f;

        /// <summary>
        /// Per-officer state. Until is the unscaled time at which the bubble expires; while it lies
        /// in the future, the officer is skipped for new lines and counts toward the visible limit.
        /// </summary>
        private sealed class Speaker
        {
            internal NPC Npc;
            internal uint NetId;
            internal Transform Head;
            internal GameObject Bubble;
            internal CanvasGroup Group;
            internal Text Text;
            internal float Until;
        }

        /// <summary>
        /// Two indexes over the same Speaker objects: by NPC for attaching and pruning, and by
        /// network id for the ids that Show and ShowRadio receive.
        /// </summary>
        private static readonly Dictionary<NPC, Speaker> speakers = new Dictionary<NPC, Speaker>();
        private static readonly Dictionary<uint, Speaker> byId = new Dictionary<uint, Speaker>();
        /// <summary>
        /// Reused scratch list, so Prune can remove entries after it finishes enumerating speakers.
        /// </summary>
        private static readonly List<NPC> expired = new List<NPC>();
        /// <summary>
        /// Fixed seeds make the sequence of delays and phrases repeat from a fresh start.
        /// </summary>
        private static readonly PoliceTauntSchedule schedule = new PoliceTauntSchedule(371903);
        private static readonly System.Random radioRandom = new System.Random(659923);
        private static readonly string[] radioText = { "Dispatch, we're in pursuit.", "Suspect spotted. Moving in.", "Requesting backup at the casino.", "Unit responding. Stay alert." };
        /// <summary>
        /// Zero means no radio line is scheduled yet; in that case TryRadio only schedules one.
        /// </summary>
        private static float nextRadio;
        private static uint lastRadioOfficer;
        private static int lastRadioPhrase = -1;
        private static Font font;
        private static bool fontMissing;
        private static float nextCleanup;

        public static void Attach(NPC npc)
        {
            // Pruning first keeps destroyed officers from counting against the 32-speaker cap.
            if (npc == null || speakers.ContainsKey(npc)) return;
            Prune();
            if (speakers.Count >= MaximumSpeakers) return;
            // Inactive children are searched too; without a HeadModel, the bubble falls back to a
            // fixed height above the NPC.
            Transform head = null;
            foreach (Transform t in npc.GetComponentsInChildren<Transform>(true))
                if (t.name.Equals("HeadModel", System.StringComparison.OrdinalIgnoreCase)) { head = t; break; }
            Speaker speaker = new Speaker { Npc = npc, NetId = npc.netId, Head = head };
            speakers.Add(npc, speaker);
            // An NPC with no network id yet is indexed only by object; Prune adds its id once one
            // appears.
            if (npc.netId != 0) byId[npc.netId] = speaker;
        }

        public static void TryTaunt(ulong culprit, IList<NPC> eligibleLiveOfficers, System.Action<uint, int> broadcast)
        {
            // Runs only on the server; the chosen officer and phrase reach clients only through
            // broadcast.
            if (!NetworkServer.active || culprit == 0 || broadcast == null || eligibleLiveOfficers == null || eligibleLiveOfficers.Count == 0 || eligibleLiveOfficers.Count > MaximumSpeakers) return;
            List<uint> officers = new List<uint>();
            foreach (NPC npc in eligibleLiveOfficers)
            {
                Speaker speaker;
                // Skips officers that are already showing a bubble, arrested, unspawned,
                // unregistered or duplicated.
                if (npc == null || !npc.isActiveAndEnabled || npc.State == NPC.NPCState.Arrested || npc.netId == 0 || !speakers.TryGetValue(npc, out speaker) || speaker.Until > Time.unscaledTime || officers.Contains(npc.netId)) continue;
                officers.Add(npc.netId);
            }
            if (officers.Count == 0) return;
            // Sorting gives the schedule a stable order, so its rotation to the officer after the
            // last speaker holds across calls.
            officers.Sort();
            uint officer;
            int phrase;
            // Scheduling uses scaled Time.time, while bubble expiry uses unscaled time.
            if (schedule.TryChoose(culprit, officers.ToArray(), Time.time, out officer, out phrase)) broadcast(officer, phrase);
        }

        public static void Show(uint officer, int phrase)
        {
            Speaker speaker;
            if (phrase < 0 || phrase >= PhraseCount || !byId.TryGetValue(officer, out speaker) || speaker.Npc == null || speaker.Npc.State == NPC.NPCState.Arrested || !speaker.Npc.isActiveAndEnabled) return;
            // The voice result is not checked, so the bubble still shows when no audio plays.
            PoliceVoice.TryTaunt(speaker.Npc, phrase);
            // The bubble is built on first use; if no font could be loaded, nothing is shown.
            if (speaker.Bubble == null && !CreateBubble(speaker)) return;
            EnforceVisibleLimit(speaker);
            speaker.Text.text = phrases[phrase];
            speaker.Group.alpha = 1f;
            // The bubble stays for at least 3.6 s, or 0.2 s longer than the voice line: a 4.0 s
            // line keeps it up for 4.2 s.
            speaker.Until = Time.unscaledTime + Mathf.Max(BubbleSeconds, PoliceVoice.TauntSeconds(phrase) + 0.2f);
        }

        /// <summary>
        /// Counts other officers with unexpired bubbles and, if there are two or more, hides the
        /// one due to expire first. Only one bubble is hidden, so with two others showing, adding
        /// the new bubble leaves two visible.
        /// </summary>
        private static void EnforceVisibleLimit(Speaker speaker)
        {
            int visible = 0;
            Speaker oldest = null;
            foreach (Speaker other in speakers.Values)
            {
                if (other == speaker || other.Until <= Time.unscaledTime) continue;
                visible++;
                if (oldest == null || other.Until < oldest.Until) oldest = other;
            }
            if (visible >= MaximumVisibleBubbles && oldest != null) Hide(oldest);
        }

        public static void TryRadio(IList<NPC> eligibleLiveOfficers, System.Action<uint, int> broadcast)
        {
            if (!NetworkServer.active || broadcast == null || eligibleLiveOfficers == null || eligibleLiveOfficers.Count == 0 || eligibleLiveOfficers.Count > MaximumSpeakers) return;
            // The first eligible call only schedules the first line, 15 to 30 seconds ahead.
            if (nextRadio == 0f) { nextRadio = Time.time + 15f + (float)radioRandom.NextDouble() * 15f; return; }
            if (Time.time < nextRadio) return;
            List<uint> officers = new List<uint>();
            foreach (NPC npc in eligibleLiveOfficers)
            {
                Speaker speaker;
                if (npc == null || !npc.isActiveAndEnabled || npc.State == NPC.NPCState.Arrested || npc.netId == 0 || !speakers.TryGetValue(npc, out speaker) || speaker.Until > Time.unscaledTime || officers.Contains(npc.netId)) continue;
                officers.Add(npc.netId);
            }
            if (officers.Count == 0) return;
            officers.Sort();
            int current = officers.IndexOf(lastRadioOfficer);
            // Rotates to the officer after the last radio speaker in sorted id order, or to the
            // first if that officer is gone; with ids 3, 7, 9 and a last speaker of 9, the index
            // wraps to 3.
            int index = current < 0 ? 0 : (current + 1) % officers.Count;
            // Draws from one fewer phrase and shifts values at or above the last phrase up by one,
            // so no phrase repeats back to back: with a last phrase of 1, draws 0, 1, 2 become 0,
            // 2, 3.
            int phrase = radioRandom.Next(lastRadioPhrase < 0 ? RadioPhraseCount : RadioPhraseCount - 1);
            if (lastRadioPhrase >= 0 && phrase >= lastRadioPhrase) phrase++;
            lastRadioOfficer = officers[index];
            lastRadioPhrase = phrase;
            nextRadio = Time.time + 15f + (float)radioRandom.NextDouble() * 15f;
            broadcast(lastRadioOfficer, phrase);
        }

        public static void ShowRadio(uint officer, int phrase)
        {
            Speaker speaker;
            if (phrase < 0 || phrase >= RadioPhraseCount || !byId.TryGetValue(officer, out speaker) || speaker.Npc == null || speaker.Npc.State == NPC.NPCState.Arrested || !speaker.Npc.isActiveAndEnabled) return;
            // Unlike Show, a failed radio voice cancels the bubble.
            if (!PoliceVoice.TryRadio(speaker.Npc, phrase)) return;
            if (speaker.Bubble == null && !CreateBubble(speaker)) return;
            EnforceVisibleLimit(speaker);
            speaker.Text.text = radioText[phrase];
            speaker.Group.alpha = 1f;
            speaker.Until = Time.unscaledTime + Mathf.Max(BubbleSeconds, PoliceVoice.RadioSeconds(phrase) + 0.2f);
        }

        private static bool CreateBubble(Speaker speaker)
        {
            // The fontMissing flag latches a failed lookup, so the built-in font search runs only
            // once until Dispose.
            if (fontMissing) return false;
            if (font == null)
            {
                // Tries one built-in font name and falls back to the other if loading throws.
                try { font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"); }
                catch { try { font = Resources.GetBuiltinResource<Font>("Arial.ttf"); } catch { } }
                if (font == null) { fontMissing = true; return false; }
            }
            GameObject root = new GameObject("Police taunt bubble", typeof(RectTransform), typeof(Canvas), typeof(CanvasGroup));
            // Kept inactive until Tick finds it in view; because it is parented to the NPC, it is
            // destroyed along with the NPC.
            root.SetActive(false);
            root.transform.SetParent(speaker.Npc.transform, false);
            // The 240 by 82 canvas units times 0.0065 give a bubble of about 1.56 by 0.53 world
            // units.
            root.transform.localScale = new Vector3(0.0065f, 0.0065f, 0.0065f);
            Canvas canvas = root.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;
            canvas.sortingOrder = 5;
            RectTransform rootTransform = root.GetComponent<RectTransform>();
            rootTransform.sizeDelta = new Vector2(240f, 82f);
            GameObject border = new GameObject("Taunt border", typeof(RectTransform), typeof(Image));
            border.transform.SetParent(root.transform, false);
            RectTransform borderTransform = border.GetComponent<RectTransform>();
            borderTransform.sizeDelta = new Vector2(240f, 82f);
            Image borderImage = border.GetComponent<Image>();
            borderImage.color = new Color(0.72f, 0.55f, 0.23f, 0.98f);
            borderImage.raycastTarget = false;
            GameObject bg = new GameObject("Taunt background", typeof(RectTransform), typeof(Image));
            bg.transform.SetParent(border.transform, false);
            RectTransform bgTransform = bg.GetComponent<RectTransform>();
            // The background is 5 units smaller in each direction, leaving a 2.5-unit gold border
            // from the image behind it.
            bgTransform.sizeDelta = new Vector2(235f, 77f);
            Image image = bg.GetComponent<Image>();
            image.color = new Color(0.025f, 0.03f, 0.044f, 0.96f);
            image.raycastTarget = false;
            GameObject text = new GameObject("Officer words", typeof(RectTransform), typeof(Text));
            text.transform.SetParent(bg.transform, false);
            RectTransform textTransform = text.GetComponent<RectTransform>();
            textTransform.sizeDelta = new Vector2(220f, 68f);
            Text label = text.GetComponent<Text>();
            label.font = font;
            label.fontSize = 22;
            label.fontStyle = FontStyle.Bold;
            label.color = new Color(1f, 0.95f, 0.84f);
            label.alignment = TextAnchor.MiddleCenter;
            label.raycastTarget = false;
            // Rich text is off, so phrase text shows literally; long text wraps across and is
            // truncated at the bottom.
            label.supportRichText = false;
            label.horizontalOverflow = HorizontalWrapMode.Wrap;
            label.verticalOverflow = VerticalWrapMode.Truncate;
            speaker.Bubble = root;
            speaker.Text = label;
            speaker.Group = root.GetComponent<CanvasGroup>();
            speaker.Group.interactable = false;
            // The bubble never takes input or blocks raycasts.
            speaker.Group.blocksRaycasts = false;
            return true;
        }

        public static void Tick(bool reducedMotion)
        {
            // Pruning runs at most once every 0.5 unscaled seconds.
            if (Time.unscaledTime >= nextCleanup)
            {
                nextCleanup = Time.unscaledTime + 0.5f;
                Prune();
            }
            Camera camera = LocalCamera();
            foreach (Speaker speaker in speakers.Values)
            {
                if (speaker.Bubble == null) continue;
                // Bubbles of expired, arrested or destroyed officers are hidden here; removing
                // destroyed entries is left to Prune.
                if (speaker.Npc == null || speaker.Npc.State == NPC.NPCState.Arrested || speaker.Until <= Time.unscaledTime) { Hide(speaker); continue; }
                // The anchor sits 0.72 above the head, or 2 above the NPC origin when no head was
                // found.
                Vector3 anchor = speaker.Head == null ? speaker.Npc.transform.position + Vector3.up * 2f : speaker.Head.position + Vector3.up * 0.72f;
                // A bubble is shown only within 24 units of the camera and in front of it, where
                // the dot product with the camera's forward is positive.
                bool visible = camera != null && Vector3.Distance(camera.transform.position, anchor) <= MaximumDistance && Vector3.Dot(camera.transform.forward, anchor - camera.transform.position) > 0f;
                speaker.Bubble.SetActive(visible);
                if (!visible) continue;
                speaker.Bubble.transform.position = anchor;
                // Copies the camera's orientation, so the bubble lies parallel to the view plane.
                speaker.Bubble.transform.rotation = Quaternion.LookRotation(camera.transform.forward, camera.transform.up);
                // Fades out over the last 0.3 s: with 0.15 s left, alpha is 0.5. Reduced motion
                // keeps full opacity.
                speaker.Group.alpha = reducedMotion ? 1f : Mathf.Clamp01((speaker.Until - Time.unscaledTime) / 0.3f);
            }
        }

        internal static Camera LocalCamera()
        {
            // Prefers an enabled camera under the local player and otherwise uses Camera.main; if
            // that is null, Tick keeps every bubble hidden.
            if (NetworkClient.localPlayer != null)
            {
                Camera camera = NetworkClient.localPlayer.GetComponentInChildren<Camera>();
                if (camera != null && camera.isActiveAndEnabled) return camera;
            }
            return Camera.main;
        }

        private static void Hide(Speaker speaker)
        {
            // An Until of zero frees the officer for new lines and removes the bubble from the
            // visible count.
            speaker.Until = 0f;
            if (speaker.Bubble != null) speaker.Bubble.SetActive(false);
        }

        private static void Prune()
        {
            expired.Clear();
            foreach (KeyValuePair<NPC, Speaker> pair in speakers)
            {
                NPC npc = pair.Key;
                Speaker speaker = pair.Value;
                // Unity equality treats a destroyed NPC as null; such NPCs are collected first
                // because the dictionary cannot change while it is enumerated.
                if (npc == null) { expired.Add(npc); continue; }
                // Re-indexes speakers whose NPC has gained or changed its network id since it was
                // attached.
                if (npc.netId != 0 && npc.netId != speaker.NetId)
                {
                    if (speaker.NetId != 0) byId.Remove(speaker.NetId);
                    speaker.NetId = npc.netId;
                    byId[npc.netId] = speaker;
                }
            }
            foreach (NPC npc in expired) Remove(npc);
            expired.Clear();
        }

        /// <summary>
        /// True only for a nonzero id mapped to a speaker whose NPC still exists.
        /// </summary>
        internal static bool KnownOfficer(uint id)
        {
            Speaker speaker;
            return id != 0 && byId.TryGetValue(id, out speaker) && speaker.Npc != null;
        }

        public static void Remove(NPC npc)
        {
            // ReferenceEquals lets destroyed NPCs, which compare equal to null in Unity, still be
            // removed.
            if (ReferenceEquals(npc, null)) return;
            Speaker speaker;
            if (!speakers.TryGetValue(npc, out speaker)) return;
            speakers.Remove(npc);
            // Removes every id that maps to this speaker, iterating over a copy of the keys
            // because byId changes inside the loop.
            foreach (uint id in new List<uint>(byId.Keys))
                if (ReferenceEquals(byId[id], speaker)) byId.Remove(id);
            if (speaker.Bubble != null) Object.Destroy(speaker.Bubble);
            // Once no speakers remain, taunt targets and radio rotation start over.
            if (speakers.Count == 0) { schedule.Clear(); nextRadio = 0f; lastRadioOfficer = 0u; lastRadioPhrase = -1; }
        }

        public static void Dispose()
        {
            foreach (NPC npc in new List<NPC>(speakers.Keys)) Remove(npc);
            // Also drops the cached font and its failure flag, so the next bubble tries loading
            // the font again.
            speakers.Clear(); byId.Clear(); expired.Clear(); schedule.Clear(); font = null; fontMissing = false; nextCleanup = 0f;
            nextRadio = 0f; lastRadioOfficer = 0u; lastRadioPhrase = -1;
        }
    }

    /// <summary>
    /// Per-culprit taunt timer. The first call for a culprit only registers it with a 4 to 8 s
    /// delay. Later calls pick an officer once both that culprit's delay and the 1.5 s global gap
    /// since any taunt have passed.
    /// </summary>
    internal sealed class PoliceTauntSchedule
    {
        private readonly Dictionary<ulong, Target> targets = new Dictionary<ulong, Target>();
        private readonly System.Random random;
        private double nextGlobal;
        internal PoliceTauntSchedule(int seed) { random = new System.Random(seed); }

        /// <summary>
        /// LastSeen drives eviction, while LastOfficer and LastPhrase feed the rotation and the
        /// no-repeat rule.
        /// </summary>
        private sealed class Target { internal double Next, LastSeen; internal uint LastOfficer; internal int LastPhrase = -1; }

        internal bool TryChoose(ulong culprit, uint[] officers, double now, out uint officer, out int phrase)
        {
            officer = 0; phrase = 0;
            if (culprit == 0 || officers == null || officers.Length == 0 || officers.Length > PoliceSpeech.MaximumSpeakers || double.IsNaN(now) || double.IsInfinity(now)) return false;
            foreach (uint id in officers) if (id == 0) return false;
            Target target;
            if (!targets.TryGetValue(culprit, out target))
            {
                // At most six culprits are tracked; the one seen longest ago is evicted to make
                // room.
                if (targets.Count >= 6)
                {
                    ulong stale = 0; double seen = double.MaxValue;
                    foreach (KeyValuePair<ulong, Target> pair in targets) if (pair.Value.LastSeen < seen) { stale = pair.Key; seen = pair.Value.LastSeen; }
                    targets.Remove(stale);
                }
                target = new Target { Next = now + Delay(), LastSeen = now };
                targets.Add(culprit, target);
                return false;
            }
            // Every call refreshes LastSeen, even when it is too early to taunt.
            target.LastSeen = now;
            if (now < target.Next || now < nextGlobal) return false;
            int current = System.Array.IndexOf(officers, target.LastOfficer);
            int index = current < 0 ? 0 : (current + 1) % officers.Length;
            officer = officers[index];
            phrase = random.Next(target.LastPhrase < 0 ? PoliceSpeech.PhraseCount : PoliceSpeech.PhraseCount - 1);
            if (target.LastPhrase >= 0 && phrase >= target.LastPhrase) phrase++;
            target.LastOfficer = officer; target.LastPhrase = phrase; target.Next = now + Delay(); nextGlobal = now + 1.5;
            return true;
        }
        /// <summary>
        /// Uniform delay from 4 up to 8 seconds.
        /// </summary>
        private double Delay() { return 4d + random.NextDouble() * 4d; }
        internal void Clear() { targets.Clear(); nextGlobal = 0d; }
    }
}
