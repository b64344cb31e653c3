/*
 * Builds and drives a screen-space overlay with three panels: a wanted card with title, countdown
 * and detail; a choice panel listing surrender, bribe and fight rows with fees; and a timed result
 * toast. Each frame the owner calls Present with the latest PoliceView. Present fills text from
 * the local player's WantedView, then Layout probes other on-screen widgets and asks
 * PoliceHudLayout.Arrange for boxes that avoid them, and the choice panel shows only when that
 * layout reports room. TickChoiceControls takes a cursor lease while Alt is held and
 * ReleaseChoiceCursor restores the saved input state. Receipt and Arrival set toast messages that
 * Present shows until their deadline.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using ItsThePolice.Core;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace ItsThePolice
{
    /// <summary>
    /// Owns one UI tree under root; every panel, label and lease field below is read and written
    /// from Present, TickChoiceControls and ReleaseChoiceCursor on the same frame loop.
    /// </summary>
    internal sealed class PoliceHud : IDisposable
    {
        /// <summary>
        /// Reflection handles for flags read by NativeMenuOpen and NativeTakeover; either can be
        /// null if the field is not found, and a null EscapeOpen is treated as an open menu while a
        /// null Transitioning is just skipped.
        /// </summary>
        private static readonly FieldInfo EscapeOpen = typeof(EscapeMenu).GetField("_isOpen", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        private static readonly FieldInfo Transitioning = typeof(GameManager).GetField("_isTransitioning", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        private static readonly Color Muted = new Color(.75f, .80f, .86f);
        private static readonly Color Gold = new Color(1f, .76f, .34f);
        /// <summary>
        /// A filled Image draws its fill only with a sprite; one white sprite serves every fill bar.
        /// </summary>
        private static Sprite fillSprite;
        internal static Sprite FillSprite { get { return fillSprite ?? (fillSprite = Sprite.Create(Texture2D.whiteTexture, new Rect(0f, 0f, 4f, 4f), Vector2.zero)); } }
        private readonly GameObject root, wantedPanel, choicesPanel, toastPanel;
        private readonly CanvasScaler scaler;
        private readonly Image stripe, alertLeft, alertRight, alertBottom, surrenderAccent, bribeAccent, progressFill;
        private readonly RectTransform surrenderRow, bribeRow, fightRow, holdTrack;
        private readonly Button surrenderButton, bribeButton, fightButton;
        private readonly GraphicRaycaster raycaster;
        private readonly CanvasGroup toastGroup;
        private readonly Text fightLabel, fightOutcome, title, detail, countdown, cash, surrenderLabel, surrenderCost, surrenderOutcome, surrenderReason;
        private readonly Text choicesTitle;
        private readonly CanvasGroup choicesGroup;
        private readonly Text bribeLabel, bribeCost, bribeOutcome, bribeReason, risk, holdHint, toast;
        private readonly Font font;
        /// <summary>
        /// Reused buffer for GetWorldCorners in ForeignBox, so probing obstacles each frame does
        /// not allocate a new array per rectangle.
        /// </summary>
        private readonly Vector3[] corners = new Vector3[4];
        /// <summary>
        /// paymentMessage is set by Receipt and Arrival, clearMessage by Present when the wanted
        /// entry disappears; each is shown while its matching deadline lies in the future.
        /// </summary>
        private string paymentMessage = "", clearMessage = "";
        private PoliceView lastView;
        /// <summary>
        /// receivedAt is the unscaled time when the current PoliceView object first arrived;
        /// Present subtracts it from now to age every seconds value in that view.
        /// </summary>
        private double receivedAt, paymentUntil, clearUntil;
        /// <summary>
        /// wasWanted remembers whether the local player was listed last frame, so the clear message
        /// is raised only on the frame the entry goes away; popupOpen marks that the open animation
        /// has started.
        /// </summary>
        private bool wasWanted, popupOpen;
        /// <summary>
        /// scale is the clamped value from ApplyLayout; nextProbe is the unscaled time at which
        /// Layout next re-runs Probe.
        /// </summary>
        private float popupOpenedAt, scale = 1f, nextProbe;
        private Action<PoliceActionKind> choose;
        private Action fight;
        private Func<bool> nativeInputTakeover;
        /// <summary>
        /// Lease state: cursorLease is true from the moment TickChoiceControls takes the cursor
        /// until ReleaseChoiceCursor ends it, and the previous* fields hold what must be restored
        /// then.
        /// </summary>
        private bool cursorLease, previousLocked, previousVisible;
        private CursorManager cursor;
        private InputLayer previousLayer;
        private EventSystem selectionSystem;
        private GameObject previousSelection;
        /// <summary>
        /// Start time of the current toast; Present uses its age to compute the fade alpha and
        /// slide offset.
        /// </summary>
        private double feedbackStarted;
        private int lastWidth, lastHeight;
        /// <summary>
        /// Lower edge of the top band reserved for other UI, passed to PoliceHudLayout.Arrange; it
        /// stays -1 until the first Probe.
        /// </summary>
        private float nativeTopBottom = -1f;
        /// <summary>
        /// Cached rectangles of other widgets, refreshed by Probe and measured by ForeignBox as
        /// obstacles.
        /// </summary>
        private RectTransform nativeTimer, foreignVote, foreignCompletion, nativeThrow;
        /// <summary>
        /// Whether the latest Layout found room for the choice panel; Present reads it after Layout
        /// runs, so it reflects the current frame.
        /// </summary>
        private bool lastSafeChoices;

        /// <summary>
        /// True only while this HUD holds the lease, the choices are shown, the UI input layer is
        /// still active and no native menu, pause, transition or host takeover applies.
        /// </summary>
        internal bool ChoiceCursorActive => cursorLease && ChoicesVisible && InputEvents.ActiveLayer == InputLayer.UI && !NativeTakeover();
        internal bool ChoicesVisible { get; private set; }

        /// <summary>
        /// Builds the whole tree once with everything hidden and non-interactive. The raycaster
        /// stays disabled until TickChoiceControls enables it, so clicks pass through the overlay
        /// meanwhile. The scaler starts at a constant factor of 1 and Layout later sets it to the
        /// clamped scale, so all Position offsets are canvas units that equal pixels divided by
        /// scale.
        /// </summary>
        internal PoliceHud(Transform parent)
        {
            root = new GameObject("It's the police! Wanted HUD", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(CanvasGroup), typeof(GraphicRaycaster));
            root.transform.SetParent(parent, false);
            Canvas canvas = root.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A sorting order of 3100 draws this overlay above overlay canvases with a lower
            // order.
            canvas.sortingOrder = 3100;
            CanvasGroup group = root.GetComponent<CanvasGroup>();
            group.interactable = true;
            group.blocksRaycasts = true;
            raycaster = root.GetComponent<GraphicRaycaster>();
            raycaster.enabled = false;
            scaler = root.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
            scaler.scaleFactor = 1f;
            // If the first lookup throws, the second name is tried; a null result from whichever
            // lookup ran aborts construction instead of producing invisible text.
            try { font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"); }
            catch { font = Resources.GetBuiltinResource<Font>("Arial.ttf"); }
            if (font == null) throw new InvalidOperationException("Native HUD font is unavailable.");
            wantedPanel = Panel("Wanted status", new Color(.035f, .040f, .055f, .94f));
            stripe = Block(wantedPanel.transform, "Alert stripe", 0, 0, 360, 3, new Color(1, .29f, .20f));
            alertLeft = Block(wantedPanel.transform, "Alert left border", 0, 0, 3, 152, Gold);
            alertRight = Block(wantedPanel.transform, "Alert right border", 417, 0, 3, 152, Gold);
            alertBottom = Block(wantedPanel.transform, "Alert bottom border", 0, 149, 420, 3, Gold);
            title = Label(wantedPanel.transform, "WANTED", 12, 7, 336, 32, 26, FontStyle.Bold);
            title.alignment = TextAnchor.MiddleCenter;
            detail = Label(wantedPanel.transform, "Police status", 12, 43, 336, 24, 17, FontStyle.Normal);
            detail.alignment = TextAnchor.MiddleCenter;
            countdown = Label(wantedPanel.transform, "Police arrival countdown", 12, 43, 396, 78, 68, FontStyle.Bold);
            countdown.alignment = TextAnchor.MiddleCenter;
            // The choice panel gets its own CanvasGroup so AnimateChoices can fade it and
            // TickChoiceControls can switch its interaction without touching the wanted card.
            choicesPanel = Panel("Police payment choices", new Color(.035f, .040f, .055f, .68f));
            choicesGroup = choicesPanel.AddComponent<CanvasGroup>();
            choicesGroup.interactable = false;
            choicesGroup.blocksRaycasts = false;
            choicesTitle = Label(choicesPanel.transform, "Choose how to respond", 20, 16, 480, 38, 28, FontStyle.Bold);
            // Label's string argument only names the GameObject and never sets text, so fixed
            // captions are assigned explicitly.
            choicesTitle.text = "Choose how to respond";
            cash = Label(choicesPanel.transform, "Shared cash for fees", 12, 6, 336, 21, 18, FontStyle.Normal);
            surrenderRow = Row("Surrender choice", out surrenderAccent);
            surrenderLabel = Label(surrenderRow, "Surrender key", 10, 2, 153, 23, 18, FontStyle.Bold);
            surrenderCost = Label(surrenderRow, "Surrender fee", 164, 2, 162, 23, 18, FontStyle.Bold);
            surrenderCost.alignment = TextAnchor.UpperRight;
            surrenderOutcome = Label(surrenderRow, "Surrender outcome", 10, 25, 316, 21, 17, FontStyle.Normal);
            surrenderReason = Label(surrenderRow, "Surrender unavailable reason", 10, 48, 316, 22, 17, FontStyle.Normal);
            surrenderReason.color = Gold;
            bribeRow = Row("Bribe choice", out bribeAccent);
            bribeLabel = Label(bribeRow, "Bribe key", 10, 2, 153, 23, 18, FontStyle.Bold);
            bribeCost = Label(bribeRow, "Bribe fee", 164, 2, 162, 23, 18, FontStyle.Bold);
            bribeCost.alignment = TextAnchor.UpperRight;
            bribeOutcome = Label(bribeRow, "Bribe outcome", 10, 25, 316, 21, 17, FontStyle.Normal);
            bribeReason = Label(bribeRow, "Bribe unavailable reason", 10, 48, 316, 22, 17, FontStyle.Normal);
            bribeReason.color = Gold;
            fightRow = Row("Fight choice", out Image fightIcon);
            fightIcon.color = new Color(.82f, .42f, .32f);
            fightLabel = Label(fightRow, "Fight option", 16, 12, 448, 32, 24, FontStyle.Bold);
            fightLabel.text = "3  Fight";
            fightOutcome = Label(fightRow, "Fight outcome", 16, 48, 448, 28, 20, FontStyle.Normal);
            fightOutcome.text = "Close these choices. Police keep chasing you.";
            // Surrender and bribe only forward the kind to the bound callback and leave the panel
            // as it is; fight runs its callback, then hides the panel and releases the cursor at
            // once. Before BindChoices is called, each button does nothing beyond that.
            surrenderButton = ChoiceButton(surrenderRow, () => { if (choose != null) choose(PoliceActionKind.Surrender); });
            bribeButton = ChoiceButton(bribeRow, () => { if (choose != null) choose(PoliceActionKind.Bribe); });
            fightButton = ChoiceButton(fightRow, () =>
            {
                if (fight != null) fight();
                ChoicesVisible = false;
                choicesPanel.SetActive(false);
                ReleaseChoiceCursor();
            });
            risk = Label(choicesPanel.transform, "Bribe risk", 12, 126, 336, 22, 17, FontStyle.Normal);
            risk.color = Gold;
            holdHint = Label(choicesPanel.transform, "Payment hold feedback", 12, 148, 336, 22, 17, FontStyle.Normal);
            // The track is a thin bar and the fill is a horizontally filled image anchored at the
            // left; Present writes the clamped hold progress into fillAmount.
            holdTrack = Block(choicesPanel.transform, "Hold progress track", 12, 174, 336, 4, new Color(.16f, .20f, .25f)).rectTransform;
            progressFill = Block(holdTrack, "Hold progress", 0, 0, 336, 4, new Color(.26f, .76f, .66f));
            progressFill.sprite = FillSprite;
            progressFill.type = Image.Type.Filled;
            progressFill.fillMethod = Image.FillMethod.Horizontal;
            progressFill.fillOrigin = 0;
            progressFill.fillAmount = 0;
            // These sizes override the point sizes given to Label above, so the values passed
            // there for these texts no longer take effect.
            cash.fontSize = 20;
            surrenderLabel.fontSize = bribeLabel.fontSize = surrenderCost.fontSize = bribeCost.fontSize = 24;
            surrenderOutcome.fontSize = bribeOutcome.fontSize = surrenderReason.fontSize = bribeReason.fontSize = risk.fontSize = holdHint.fontSize = 20;
            toastPanel = Panel("Police result", new Color(.035f, .060f, .070f, .96f));
            toastGroup = toastPanel.AddComponent<CanvasGroup>();
            toastGroup.interactable = false;
            toastGroup.blocksRaycasts = false;
            toast = Label(toastPanel.transform, "Police result message", 24, 16, 632, 96, 26, FontStyle.Normal);
            toast.alignment = TextAnchor.MiddleCenter;
            // All panels start hidden; Present and Layout decide each frame which ones appear.
            wantedPanel.SetActive(false);
            choicesPanel.SetActive(false);
            toastPanel.SetActive(false);
        }

        /// <summary>
        /// Creates a full-tree child with a background that is not a raycast target, so the panel
        /// itself never blocks clicks; its position and size come later from Place.
        /// </summary>
        private GameObject Panel(string name, Color color)
        {
            GameObject panel = new GameObject(name, typeof(RectTransform), typeof(Image));
            panel.transform.SetParent(root.transform, false);
            Image background = panel.GetComponent<Image>();
            background.color = color;
            background.raycastTarget = false;
            return panel;
        }

        /// <summary>
        /// The row background is a raycast target because it is the target graphic of the Button
        /// added later, making the whole row clickable. The accent strip at the left edge is
        /// resized to the row height in ArrangeRow.
        /// </summary>
        private RectTransform Row(string name, out Image accent)
        {
            GameObject row = new GameObject(name, typeof(RectTransform), typeof(Image));
            row.transform.SetParent(choicesPanel.transform, false);
            Image background = row.GetComponent<Image>();
            background.color = new Color(.075f, .090f, .115f, .72f);
            background.raycastTarget = true;
            accent = Block(row.transform, name + " availability", 0, 0, 3, 46, new Color(.25f, .72f, .64f));
            return row.GetComponent<RectTransform>();
        }

        /// <summary>
        /// Adds the Button to the row's own GameObject. The selected colour equals the highlighted
        /// one, so a row picked by keyboard or gamepad looks the same as a hovered row.
        /// </summary>
        private static Button ChoiceButton(RectTransform row, UnityEngine.Events.UnityAction action)
        {
            Button control = row.gameObject.AddComponent<Button>();
            control.targetGraphic = row.GetComponent<Image>();
            ColorBlock colors = control.colors;
            colors.normalColor = Color.white;
            colors.highlightedColor = new Color(.72f, .88f, 1f);
            colors.pressedColor = new Color(.48f, .72f, .90f);
            colors.selectedColor = colors.highlightedColor;
            colors.disabledColor = new Color(.55f, .58f, .62f, .85f);
            colors.fadeDuration = .12f;
            control.colors = colors;
            control.onClick.AddListener(action);
            return control;
        }

        /// <summary>
        /// Stores the callbacks used by the buttons; the optional takeover predicate is consulted
        /// last in NativeTakeover and can veto the lease.
        /// </summary>
        internal void BindChoices(Action<PoliceActionKind> request, Action keepFighting, Func<bool> takeover = null)
        {
            choose = request;
            fight = keepFighting;
            nativeInputTakeover = takeover;
        }

        /// <summary>
        /// Runs each frame. While every gate passes it takes the lease once and then keeps the
        /// panel interactive; as soon as any gate fails it releases. Example: letting go of Alt
        /// makes reviewHeld false, which goes straight to ReleaseChoiceCursor.
        /// </summary>
        internal void TickChoiceControls(bool allowed)
        {
            Keyboard keyboard = Keyboard.current;
            bool reviewHeld = keyboard != null && (keyboard.leftAltKey.isPressed || keyboard.rightAltKey.isPressed);
            // Check every cheap, scene-independent gate before calling
            // SceneManager.GetActiveScene, a native singleton, or EventSystem
            // property on every monobehaviour frame.
            bool available = allowed && ChoicesVisible && reviewHeld && Application.isFocused && Time.timeScale > 0 && !NativeTakeover()
                && SceneManager.GetActiveScene().name == "CasinoScene";
            if (!available)
            {
                ReleaseChoiceCursor();
                return;
            }
            if (!cursorLease)
            {
                // The lease is only taken from plain gameplay with a locked cursor and an
                // EventSystem; otherwise it returns before enabling interaction, so another menu
                // that already owns the cursor is left alone.
                if (InputEvents.ActiveLayer != InputLayer.Gameplay
                    || Cursor.lockState != CursorLockMode.Locked
                    || EventSystem.current == null)
                    return;
                cursor = CursorManager.Instance;
                if (cursor == null) return;
                // Saves the layer, cursor state and selection before changing them, so the release
                // can put them back.
                previousLayer = InputEvents.ActiveLayer;
                previousLocked = cursor.IsCursorLocked;
                previousVisible = cursor.IsCursorVisible;
                selectionSystem = EventSystem.current;
                previousSelection = selectionSystem.currentSelectedGameObject;
                // Stop any movement, aim or held action before the cursor takes over.
                if (InputEvents.OnMoveEvent != null) InputEvents.OnMoveEvent(Vector2.zero);
                if (InputEvents.OnAimEvent != null) InputEvents.OnAimEvent(Vector2.zero);
                if (InputEvents.IsInteractPressed) InputEvents.UpdateInteract(false);
                if (InputEvents.IsUseItemPressed) InputEvents.UpdateUseItem(false);
                if (InputEvents.IsThrowItemPressed) InputEvents.UpdateThrowItem(false);
                if (InputEvents.IsZoomPressed) InputEvents.UpdateZoom(false);
                if (InputEvents.IsJumpPressed) InputEvents.UpdateJump(false);
                if (InputEvents.IsCrouchPressed) InputEvents.UpdateCrouch(false);
                if (InputEvents.IsSprintPressed) InputEvents.UpdateSprint(false);
                if (InputEvents.IsEmoteWheelPressed) InputEvents.UpdateEmoteWheel(false);
                // The flag is set before the layer changes so ReleaseChoiceCursor restores state
                // even if a later step fails. Initial focus goes to the fight row, whose action
                // only closes the panel and pays nothing.
                cursorLease = true;
                InputEvents.ActiveLayer = InputLayer.UI;
                cursor.LockCursor(false);
                cursor.ShowCursor(true);
                selectionSystem.SetSelectedGameObject(fightButton.gameObject);
            }
            // Re-applied on every qualifying frame, because Present may have disabled interaction
            // through a release in between.
            choicesGroup.interactable = choicesGroup.blocksRaycasts = true;
            raycaster.enabled = true;
        }

        /// <summary>
        /// Always turns interaction off first, even without a lease. With a lease,
        /// PoliceChoicePolicy.Release decides how much to restore from whether the UI layer, the
        /// cursor manager instance and the unlocked, visible cursor are still as this lease left
        /// them. Defer keeps cursorLease true so a later call retries; Dispose depends on that.
        /// </summary>
        private void ReleaseChoiceCursor()
        {
            choicesGroup.interactable = choicesGroup.blocksRaycasts = false;
            raycaster.enabled = false;
            if (!cursorLease) return;
            PoliceChoicePolicy.LeaseRelease release = PoliceChoicePolicy.Release(
                cursorLease,
                InputEvents.ActiveLayer == InputLayer.UI,
                NativeTakeover(),
                cursor != null && cursor == CursorManager.Instance,
                cursor != null && !cursor.IsCursorLocked && cursor.IsCursorVisible);
            if (release == PoliceChoicePolicy.LeaseRelease.Defer) return;
            // LayerOnly restores only the input layer and LayerAndCursor also restores lock and
            // visibility; any other non-Defer result changes neither, but still ends the lease
            // below.
            if (release == PoliceChoicePolicy.LeaseRelease.LayerOnly || release == PoliceChoicePolicy.LeaseRelease.LayerAndCursor)
                InputEvents.ActiveLayer = previousLayer;
            if (release == PoliceChoicePolicy.LeaseRelease.LayerAndCursor)
            {
                cursor.LockCursor(previousLocked);
                cursor.ShowCursor(previousVisible);
            }
            // Restore the earlier selection only while our menu still owns it;
            // never take focus from another menu.
            if (selectionSystem != null && selectionSystem == EventSystem.current)
            {
                // IsChildOf is also true for the panel itself, so a selection anywhere in the
                // choice panel counts as ours.
                GameObject current = selectionSystem.currentSelectedGameObject;
                if (current != null && current.transform.IsChildOf(choicesPanel.transform))
                    selectionSystem.SetSelectedGameObject(previousSelection);
            }
            // Clears the saved references so a new lease starts from fresh values.
            cursorLease = false;
            cursor = null;
            selectionSystem = null;
            previousSelection = null;
        }

        /// <summary>
        /// Returns true when the game is unfocused or paused, an escape menu is open, the elevator
        /// is busy or the game manager is transitioning; only then is the host predicate asked.
        /// </summary>
        private bool NativeTakeover()
        {
            GameManager gameManager = ChaosBridge.Manager;
            if (!Application.isFocused || Time.timeScale <= 0 || NativeMenuOpen() || ChaosBridge.ElevatorBusy
                || (gameManager != null && Transitioning != null && (bool)Transitioning.GetValue(gameManager)))
                return true;
            return nativeInputTakeover != null && nativeInputTakeover();
        }

        /// <summary>
        /// Scans every loaded EscapeMenu, including inactive ones that FindObjectsOfTypeAll also
        /// returns, and reports open if any has the flag set.
        /// </summary>
        private static bool NativeMenuOpen()
        {
            if (EscapeOpen == null) return true;
            foreach (EscapeMenu menu in Resources.FindObjectsOfTypeAll<EscapeMenu>())
                if (menu != null && (bool)EscapeOpen.GetValue(menu)) return true;
            return false;
        }

        /// <summary>
        /// Creates a non-raycast image at a top-left offset inside parent, used for stripes,
        /// borders and bars.
        /// </summary>
        private Image Block(Transform parent, string name, float x, float y, float width, float height, Color color)
        {
            GameObject block = new GameObject(name, typeof(RectTransform), typeof(Image));
            block.transform.SetParent(parent, false);
            Position(block.GetComponent<RectTransform>(), x, y, width, height);
            Image image = block.GetComponent<Image>();
            image.color = color;
            image.raycastTarget = false;
            return image;
        }

        /// <summary>
        /// Rich text is off so host strings show literally. Text wraps across and truncates
        /// downward, and ArrangeRows grows each rect to its measured preferred height so nothing is
        /// cut.
        /// </summary>
        private Text Label(Transform parent, string name, float x, float y, float width, float height, int points, FontStyle style)
        {
            GameObject label = new GameObject(name, typeof(RectTransform), typeof(Text));
            label.transform.SetParent(parent, false);
            Position(label.GetComponent<RectTransform>(), x, y, width, height);
            Text text = label.GetComponent<Text>();
            text.font = font;
            text.fontSize = points;
            text.fontStyle = style;
            text.alignment = TextAnchor.UpperLeft;
            text.color = Color.white;
            text.raycastTarget = false;
            text.supportRichText = false;
            text.resizeTextForBestFit = false;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Truncate;
            return text;
        }
        /// <summary>
        /// Anchors and pivot sit at the parent's top-left and y grows downward. Example: (12, 43,
        /// 336, 24) puts the rect's top-left corner 12 units right of and 43 units below the
        /// parent's top-left corner.
        /// </summary>
        private static void Position(RectTransform rect, float x, float y, float width, float height)
        {
            rect.anchorMin = rect.anchorMax = new Vector2(0, 1);
            rect.pivot = new Vector2(0, 1);
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(width, height);
        }

        /// <summary>
        /// NaN or infinity falls back to 1; anything else is clamped, so 2 becomes 1.25 and .5
        /// becomes .85. Layout applies it on the next Present.
        /// </summary>
        internal void ApplyLayout(float requested)
        {
            scale = float.IsNaN(requested) || float.IsInfinity(requested) ? 1f : Mathf.Clamp(requested, .85f, 1.25f);
        }

        /// <summary>
        /// Ignores receipts for other players. A surrender receipt picks its message whatever
        /// Success is, while a bribe receipt picks accepted or rejected from Success. The toast
        /// lasts 6 unscaled seconds and overwrites any message still showing; its background tint
        /// follows Success.
        /// </summary>
        internal void Receipt(PoliceResolutionReceipt receipt, ulong local)
        {
            if (receipt.Player != local) return;
            paymentMessage = receipt.Kind == PoliceActionKind.Surrender
                ? "Surrender accepted. Bail: " + receipt.Amount + ".\nThe crew returns to bed and restarts this day."
                : receipt.Success
                    ? "Bribe accepted. Paid " + receipt.Amount + " from shared cash.\nYour wanted chase has ended."
                    : "Bribe rejected. Paid " + receipt.Amount + " from shared cash.\nPolice keep chasing you. Bail stays at 10% of starting cash.";
            feedbackStarted = Time.unscaledTime;
            paymentUntil = Time.unscaledTime + 6d;
            toastPanel.GetComponent<Image>().color = receipt.Success
                ? new Color(.035f, .12f, .10f, .80f) : new Color(.14f, .055f, .035f, .80f);
        }
        /// <summary>
        /// The grace is rounded up for display, so 2.3 shows "3s". Display time is the grace
        /// clamped to 3..6 seconds, so a grace of 10 shows for 6 s and 0 for 3 s. The toast tint is
        /// left at whatever the last receipt set.
        /// </summary>
        internal void Arrival(float grace)
        {
            paymentMessage = "POLICE ARRIVED\n" + (grace > 0 ? "Take cover — officers cannot fire for " + Math.Ceiling(grace).ToString("0") + "s." : "Officers are now on the floor.");
            feedbackStarted = Time.unscaledTime;
            paymentUntil = Time.unscaledTime + Mathf.Clamp(grace, 3, 6);
        }

        /// <summary>
        /// Per-frame entry point. It finds the local player's entry, raises a clear message on the
        /// frame that entry disappears, fills the card and choice texts, measures the rows, then
        /// lets Layout place everything. Only after that does it decide choice visibility and run
        /// the animations.
        /// </summary>
        internal void Present(PoliceView view, ulong local, bool reducedMotion, string surrenderKey, string bribeKey,
            float holdSeconds, float progress, string action, string actionHint = "", string sharedCash = "",
            bool showChoices = true)
        {
            // Identity, not equality, restarts the clock, so a new view object resets aging.
            // Example: Arrival 30 seen 4.2 s after the view arrived gives a countdown from 25.8.
            if (!ReferenceEquals(lastView, view)) { lastView = view; receivedAt = Time.unscaledTime; }
            // A missing, unready or disabled view, or a local id of 0, hides all panels, resets
            // the wanted and popup state and releases the cursor.
            if (view == null || !view.Ready || !view.Enabled || local == 0)
            {
                wantedPanel.SetActive(false); choicesPanel.SetActive(false); toastPanel.SetActive(false);
                ChoicesVisible = false; wasWanted = false; popupOpen = false; ReleaseChoiceCursor(); return;
            }
            WantedView mine = null;
            // Takes the first entry for the local player; with no match, mine stays null and the
            // card is hidden.
            foreach (WantedView item in view.Wanted) if (item.Player == local) { mine = item; break; }
            double elapsed = Math.Max(0, Time.unscaledTime - receivedAt);
            // The clear message fires only on the transition from wanted to not wanted, when the
            // view names this player and its clear window has not run out. Duration is the rest of
            // that window capped at 6 s: 10 s with 1 s elapsed gives 6, 4 s with 1 elapsed gives
            // 3.
            if (mine == null && wasWanted && view.RecentClearPlayer == local && view.RecentClearSeconds > elapsed)
            {
                clearMessage = view.RecentClearReason == "ARRESTED"
                    ? "Arrested. Bail is 10% of starting cash.\nThe crew returns to bed and restarts this day."
                    : view.RecentClearReason == "SURRENDERED"
                        ? "Surrender accepted.\nThe crew returns to bed and restarts this day."
                        : "Wanted cleared.\nYou can return to the tables.";
                feedbackStarted = Time.unscaledTime;
                clearUntil = Time.unscaledTime + Math.Min(6, view.RecentClearSeconds - elapsed);
            }
            // Updated after the clear check so that check sees last frame's value.
            wasWanted = mine != null;
            wantedPanel.SetActive(mine != null);
            // 180 is only a default passed to Layout when the player is not wanted; ArrangeRows
            // replaces it otherwise.
            float cardHeight = 180;
            bool expandedWarning = false;
            if (mine != null)
            {
                // Spawn grace is the window after arrival, with no warning or waiting, while
                // ArrivalGrace has not elapsed; in that window the countdown counts the grace down
                // instead of the arrival.
                bool spawnGrace = !mine.Warning && !mine.SpawnWaiting && mine.ArrivalGrace > elapsed;
                expandedWarning = mine.Warning || mine.SpawnWaiting || spawnGrace;
                title.text = (mine.SpawnWaiting || mine.Warning) ? "POLICE INCOMING" : spawnGrace ? "POLICE ARRIVED" : "WANTED";
                countdown.text = mine.SpawnWaiting ? "WAITING" : PoliceHudLayout.Countdown(spawnGrace ? mine.ArrivalGrace : mine.Arrival, elapsed);
                // The evasion timer is rounded up and floored at zero. Example: Evasion 7.4 with 2
                // s elapsed shows "6s unseen".
                detail.text = mine.SpawnWaiting ? "Officers are waiting at the elevator"
                    : mine.Warning ? "Find cover before officers arrive"
                    : spawnGrace ? "Take cover · officers cannot fire yet"
                    : "Wave " + mine.Wave + (mine.Evasion > 0 ? " · " + Math.Max(0, Math.Ceiling(mine.Evasion - elapsed)).ToString("0") + "s unseen; don't fire" : " · defeat your police to escape");
                // Only motion/contrast carries urgency; never tint neutral
                // dollar price text according to urgency or card color.
                float pulse = reducedMotion ? 1f : .88f + .12f * Mathf.Sin(Time.unscaledTime * Mathf.PI);
                Color urgent = expandedWarning ? Gold : new Color(1f, .40f, .28f);
                title.color = urgent;
                countdown.color = Color.white;
                // Inside the last 3 s of a warning countdown the digits turn red.
                if (mine.Warning && !mine.SpawnWaiting && mine.Arrival - elapsed <= 3) countdown.color = new Color(1f, .43f, .33f);
                urgent.a = pulse;
                stripe.color = urgent;
                alertLeft.color = alertRight.color = alertBottom.color = urgent;
                wantedPanel.GetComponent<Image>().color = expandedWarning ? new Color(.10f, .035f, .035f, .98f) : new Color(.035f, .040f, .055f, .94f);
                // Missing amounts show an explicit unavailable state rather
                // than inventing $0.
                cash.text = "Shared cash for fees: " + (string.IsNullOrEmpty(sharedCash) ? NativeCash() : sharedCash);
                surrenderLabel.text = "1  Surrender";
                surrenderCost.text = Amount(mine.SurrenderCost);
                surrenderOutcome.text = "Bail: 10% of starting cash. Restart this day in bed.";
                surrenderReason.text = mine.CanSurrender ? "" : mine.SurrenderUnavailable;
                bribeLabel.text = "2  Bribe";
                bribeCost.text = Amount(mine.BribeCost);
                bribeOutcome.text = "10% of daily goal. 50% chance to end the pursuit.";
                // BribeUsed wins over availability, so a used bribe always shows its own reason.
                bribeReason.text = mine.BribeUsed ? "Already attempted today" : mine.CanBribe ? "" : mine.BribeUnavailable;
                // The accent colour encodes availability; unavailable labels
                // and fees are muted.
                surrenderLabel.color = surrenderCost.color = mine.CanSurrender ? Color.white : Muted;
                bribeLabel.color = bribeCost.color = mine.CanBribe ? Color.white : Muted;
                surrenderAccent.color = mine.CanSurrender ? new Color(.25f, .72f, .64f) : Gold;
                bribeAccent.color = mine.CanBribe ? new Color(.25f, .72f, .64f) : Gold;
                surrenderButton.interactable = mine.CanSurrender;
                bribeButton.interactable = mine.CanBribe;
                risk.text = mine.BribeUsed ? "Bribe used for today. Bail remains available." : "Bribe once per day. A rejected bribe keeps police active.";
                // Sanitizes the hold progress: NaN or infinity becomes 0 and 1.4 becomes 1.
                progress = float.IsNaN(progress) || float.IsInfinity(progress) ? 0 : Mathf.Clamp01(progress);
                string serverFeedback = string.IsNullOrEmpty(actionHint) ? mine.ActionFeedback : actionHint;
                // Priority: an active hold, then the host hint or the view's feedback, then
                // default instructions. Example: progress .456 shows "46% held"; holdSeconds 5 is
                // clamped and shows "3s".
                holdHint.text = progress > 0 ? action + " · " + Math.Round(progress * 100).ToString("0") + "% held; release to cancel"
                    : !string.IsNullOrEmpty(serverFeedback) ? serverFeedback
                    : "Hold Alt to click or use 1 / 2 / 3.\nHold " + Key(surrenderKey) + " / " + Key(bribeKey) + " for " + Mathf.Clamp(holdSeconds, 1f, 3f).ToString("0.#") + "s; release to cancel.";
                progressFill.fillAmount = progress;
                // Must run after all texts are set, since row heights come from the preferred
                // height of the filled text.
                cardHeight = ArrangeRows();
            }
            // Payment and clear toasts share one panel; while both are live the payment message is
            // shown.
            bool paid = paymentUntil > Time.unscaledTime;
            bool cleared = clearUntil > Time.unscaledTime;
            toastPanel.SetActive(paid || cleared);
            toast.text = paid ? paymentMessage : cleared ? clearMessage : "";
            // Layout sets lastSafeChoices during this call, so the visibility decision below uses
            // this frame's placement.
            Layout(cardHeight, mine != null, expandedWarning, paid || cleared, mine != null && mine.SpawnWaiting);
            // The fee panel is gated by both host state and free placement.
            ChoicesVisible = mine != null && showChoices && lastSafeChoices;
            choicesPanel.SetActive(ChoicesVisible);
            if (!ChoicesVisible) ReleaseChoiceCursor();
            // The animation runs after Layout because Place resets anchoredPosition every frame
            // and the slide offsets are added on top of it without accumulating; the toast offset
            // below relies on the same order.
            AnimateChoices(ChoicesVisible, reducedMotion);
            if (paid || cleared)
            {
                double end = paid ? paymentUntil : clearUntil;
                // The fade alpha comes from the toast's age and its total length, measured from
                // feedbackStarted.
                toastGroup.alpha = PoliceChoicePolicy.FeedbackAlpha(Time.unscaledTime - feedbackStarted, end - feedbackStarted, reducedMotion);
                if (!reducedMotion) toastPanel.GetComponent<RectTransform>().anchoredPosition += new Vector2(0, -PoliceChoicePolicy.FeedbackOffset(Time.unscaledTime - feedbackStarted, false));
            }
            // When choices are wanted but the layout found no room, detail says so; during an
            // expanded warning detail keeps its cover instructions instead.
            if (mine != null && showChoices && !lastSafeChoices && !expandedWarning)
                detail.text = "Fee options waiting for screen space";
        }

        /// <summary>
        /// Stacks the content downward from y 62 with gaps of 12. Each text is first placed at its
        /// minimum height so preferredHeight wraps at the final width, then resized. Example with
        /// every text at its minimum and no reasons: cash ends at 100, surrender 88 tall to 200,
        /// bribe to 300, fight 86 to 398, risk to 430, hint to 468; the result is max(420, 494) =
        /// 494.
        /// </summary>
        private float ArrangeRows()
        {
            Position(cash.rectTransform, 20, 62, 480, 26);
            float cashHeight = TextHeight(cash, 26);
            float y = 62 + cashHeight + 12;
            Position(cash.rectTransform, 20, 62, 480, cashHeight);
            float surrenderHeight = ArrangeRow(surrenderRow, surrenderLabel, surrenderCost, surrenderOutcome, surrenderReason, surrenderAccent, y);
            y += surrenderHeight + 12;
            float bribeHeight = ArrangeRow(bribeRow, bribeLabel, bribeCost, bribeOutcome, bribeReason, bribeAccent, y);
            y += bribeHeight + 12;
            Position(fightOutcome.rectTransform, 16, 48, 448, 26);
            float fightOutcomeHeight = TextHeight(fightOutcome, 26);
            Position(fightOutcome.rectTransform, 16, 48, 448, fightOutcomeHeight);
            Position(fightRow, 20, y, 480, fightOutcomeHeight + 60);
            y += fightOutcomeHeight + 72;
            Position(risk.rectTransform, 20, y, 480, 26);
            Position(holdHint.rectTransform, 20, y, 480, 26);
            float riskHeight = TextHeight(risk, 26);
            float holdHeight = TextHeight(holdHint, 26);
            Position(risk.rectTransform, 20, y, 480, riskHeight);
            y += riskHeight + 6;
            Position(holdHint.rectTransform, 20, y, 480, holdHeight);
            y += holdHeight + 12;
            Position(holdTrack, 20, y, 480, 8);
            Position(progressFill.rectTransform, 0, 0, 480, 8);
            return Mathf.Max(420, y + 26);
        }

        /// <summary>
        /// Label and fee share one line height equal to the taller of the two; the outcome sits
        /// below them and the reason only appears when non-empty. Example: label 32 and outcome 26
        /// give 88; a one-line reason adds 38 for 126. The accent strip is stretched to the final
        /// height.
        /// </summary>
        private static float ArrangeRow(RectTransform row, Text label, Text cost, Text outcome, Text reason, Image accent, float y)
        {
            Position(label.rectTransform, 16, 12, 234, 32);
            Position(cost.rectTransform, 256, 12, 208, 32);
            float labelHeight = Mathf.Max(TextHeight(label, 32), TextHeight(cost, 32)), height;
            Position(label.rectTransform, 16, 12, 234, labelHeight);
            Position(cost.rectTransform, 256, 12, 208, labelHeight);
            Position(outcome.rectTransform, 16, labelHeight + 18, 448, 26);
            float outcomeHeight = TextHeight(outcome, 26);
            Position(outcome.rectTransform, 16, labelHeight + 18, 448, outcomeHeight);
            height = labelHeight + outcomeHeight + 30;
            bool hasReason = !string.IsNullOrEmpty(reason.text);
            reason.gameObject.SetActive(hasReason);
            if (hasReason)
            {
                Position(reason.rectTransform, 16, height, 448, 26);
                float reasonHeight = TextHeight(reason, 26);
                Position(reason.rectTransform, 16, height, 448, reasonHeight);
                height += reasonHeight + 12;
            }
            Position(row, 20, y, 480, height);
            Position(accent.rectTransform, 0, 0, 4, height);
            return height;
        }

        /// <summary>
        /// preferredHeight depends on the rect's current width for wrapping, which is why callers
        /// position the text before measuring.
        /// </summary>
        private static float TextHeight(Text text, float minimum)
        {
            return Mathf.Max(minimum, text.preferredHeight);
        }

        /// <summary>
        /// Re-probes other widgets on any screen size change and otherwise every 0.5 unscaled
        /// seconds, then collects their screen boxes as obstacles. The bottom-left safe area is
        /// flipped to top-left: on a 1080 screen a safe rect at y 0 with height 1040 starts at 40.
        /// A null result hides everything and marks the choices unsafe.
        /// </summary>
        private void Layout(float cardHeight, bool wantedVisible, bool expandedWarning, bool toastVisible, bool spawnWaiting)
        {
            scaler.scaleFactor = scale;
            if (Screen.width != lastWidth || Screen.height != lastHeight || Time.unscaledTime >= nextProbe)
            {
                lastWidth = Screen.width;
                lastHeight = Screen.height;
                nextProbe = Time.unscaledTime + .5f;
                Probe();
            }
            List<PoliceHudLayout.Box> obstacles = new List<PoliceHudLayout.Box>();
            PoliceHudLayout.Box obstacle;
            if (ForeignBox(foreignVote, out obstacle)) obstacles.Add(obstacle);
            if (ForeignBox(foreignCompletion, out obstacle)) obstacles.Add(obstacle);
            // Also reserve the visible images inside the throw-force widget,
            // as long as it holds only a few of them.
            if (ForeignBox(nativeThrow, out obstacle))
            {
                obstacles.Add(obstacle);
                Image[] images = nativeThrow.GetComponentsInChildren<Image>();
                if (images.Length <= 16)
                    foreach (Image image in images)
                        if (image.isActiveAndEnabled && image.color.a > .02f && ForeignBox(image.rectTransform, out obstacle)) obstacles.Add(obstacle);
            }
            Rect safe = Screen.safeArea;
            Position(toast.rectTransform, 20, 16, 472, 96);
            // The toast text is measured at its default width: preferred height plus 2, at least
            // 80, plus 32 of padding.
            float toastHeight = Mathf.Max(80, toast.preferredHeight + 2) + 32;
            PoliceHudLayout.Result result = PoliceHudLayout.Arrange(Screen.width, Screen.height,
                new PoliceHudLayout.Box(safe.x, Screen.height - safe.y - safe.height, safe.width, safe.height),
                scale, cardHeight, nativeTopBottom, wantedVisible, obstacles.ToArray(), expandedWarning,
                toastVisible, toastHeight);
            if (result == null) { lastSafeChoices = false; wantedPanel.SetActive(false); toastPanel.SetActive(false); return; }
            // A panel shows only when the caller wants it and the layout placed it.
            wantedPanel.SetActive(wantedVisible && result.WantedVisible);
            toastPanel.SetActive(toastVisible && result.ToastVisible);
            lastSafeChoices = result.ChoicesVisible;
            Place(wantedPanel, result.Wanted);
            Place(choicesPanel, result.Choices);
            Place(toastPanel, result.Toast);
            if (result.ChoicesVisible)
            {
                RectTransform rect = choicesPanel.GetComponent<RectTransform>();
                // Layout used the choice scale, so size the panel to the same
                // footprint that the scaled panel will occupy on screen.
                rect.localScale = Vector3.one * (float)(result.ChoiceScale / result.Scale);
                // Example: Scale 1, ChoiceScale .9 and a box 450 wide give localScale .9 and a
                // sizeDelta of 500, which renders 450 px wide; this replaces the size Place just
                // set.
                rect.sizeDelta = new Vector2((float)(result.Choices.Width / result.ChoiceScale), (float)(result.Choices.Height / result.ChoiceScale));
            }

            ArrangeAlert(expandedWarning, result.CompactWarning, spawnWaiting);
            // Converts the toast box width back to canvas units and leaves 20 units of padding on
            // each side.
            toast.rectTransform.sizeDelta = new Vector2((float)(result.Toast.Width / result.Scale) - 40, toastHeight - 32);
        }

        /// <summary>
        /// Eases out cubically over .22 unscaled seconds, raising alpha from .35 to 1 and sliding
        /// up from 16 units lower. Example: at .11 s progress is .5, eased .875, alpha about .92,
        /// offset 2. Hiding resets popupOpen so the next show animates again.
        /// </summary>
        private void AnimateChoices(bool visible, bool reducedMotion)
        {
            if (!visible)
            {
                popupOpen = false;
                choicesGroup.alpha = 0;
                return;
            }
            if (!popupOpen)
            {
                popupOpen = true;
                popupOpenedAt = Time.unscaledTime;
            }
            float progress = reducedMotion ? 1 : Mathf.Clamp01((Time.unscaledTime - popupOpenedAt) / .22f);
            float eased = 1 - Mathf.Pow(1 - progress, 3);
            choicesGroup.alpha = .35f + .65f * eased;
            if (!reducedMotion) choicesPanel.GetComponent<RectTransform>().anchoredPosition += new Vector2(0, -16 * (1 - eased));
        }

        /// <summary>
        /// The expanded card shows the countdown and a gold border; the plain card keeps only
        /// stripe, title and detail. Countdown text ending in "s" gets the large size, while other
        /// text and the waiting state get the smaller one. Card height here sizes only the borders;
        /// the panel itself is sized by Place.
        /// </summary>
        private void ArrangeAlert(bool expanded, bool compact, bool waiting)
        {
            countdown.gameObject.SetActive(expanded);
            alertLeft.gameObject.SetActive(expanded);
            alertRight.gameObject.SetActive(expanded);
            alertBottom.gameObject.SetActive(expanded);
            float width = expanded ? 420 : 360, height = expanded ? (compact ? 88 : 160) : 76;
            Position(stripe.rectTransform, 0, 0, width, expanded ? 4 : 3);
            title.fontSize = expanded ? 28 : 26;
            if (!expanded)
            {
                Position(title.rectTransform, 12, 7, 336, 32);
                Position(detail.rectTransform, 12, 43, 336, 24);
            }
            else
            {
                Position(alertLeft.rectTransform, 0, 0, 3, height);
                Position(alertRight.rectTransform, width - 3, 0, 3, height);
                Position(alertBottom.rectTransform, 0, height - 3, width, 3);
                if (compact)
                {
                    title.fontSize = 24;
                    countdown.fontSize = waiting ? 22 : countdown.text.EndsWith("s", StringComparison.Ordinal) ? 52 : 20;
                    Position(title.rectTransform, 132, 6, 276, 32);
                    Position(countdown.rectTransform, 12, 8, 116, 72);
                    Position(detail.rectTransform, 132, 38, 276, 44);
                }
                else
                {
                    countdown.fontSize = waiting || !countdown.text.EndsWith("s", StringComparison.Ordinal) ? 40 : 64;
                    Position(title.rectTransform, 12, 8, 396, 36);
                    Position(countdown.rectTransform, 12, 45, 396, 80);
                    Position(detail.rectTransform, 12, 129, 396, 25);
                }
            }
        }
        /// <summary>
        /// Layout boxes are in pixels and the canvas is scaled by scale, so each value is divided
        /// by it: X 240 at scale 1.2 becomes 200.
        /// </summary>
        private void Place(GameObject panel, PoliceHudLayout.Box box)
        {
            Position(panel.GetComponent<RectTransform>(), (float)(box.X / scale), (float)(box.Y / scale), (float)(box.Width / scale), (float)(box.Height / scale));
        }
        /// <summary>
        /// Finds active widgets by name and sets the reserved top band to 120 scaled by the smaller
        /// screen ratio to 1920x1080, so 2560x1440 gives 160. The timer is looked up through
        /// reflection only until found, accepted when 1 to 8 instances exist, and errors are
        /// ignored. A timer box smaller than a quarter of the height and 60% of the width can push
        /// the band lower.
        /// </summary>
        private void Probe()
        {
            foreignVote = FindRect("Restart vote");
            foreignCompletion = FindRect("Completion notice");
            GameObject local = GameObject.Find("LocalManager");
            Transform throwForce = local == null ? null : local.transform.Find("UI/InteractionUIPanel/ThrowForce");
            nativeThrow = throwForce == null ? FindRect("ThrowForce") : throwForce.GetComponent<RectTransform>();
            nativeTopBottom = 120 * Mathf.Min(Screen.width / 1920f, Screen.height / 1080f);
            if (nativeTimer == null)
            {
                Type timerUi = typeof(NPC).Assembly.GetType("TimerUI");
                if (timerUi != null)
                {
                    try
                    {
                        UnityEngine.Object[] instances = UnityEngine.Object.FindObjectsByType(timerUi, FindObjectsSortMode.None);
                        if (instances.Length > 0 && instances.Length <= 8 && instances[0] is Component timerComponent)
                            nativeTimer = timerComponent.GetComponent<RectTransform>();
                    }
                    catch { }
                }
            }
            PoliceHudLayout.Box bounds;
            if (ForeignBox(nativeTimer, out bounds) && bounds.Height < Screen.height * .25 && bounds.Width < Screen.width * .6)
                nativeTopBottom = Mathf.Max(nativeTopBottom, (float)(bounds.Y + bounds.Height));
        }

        /// <summary>
        /// GameObject.Find only returns active objects, so a hidden widget yields null, as does one
        /// without a RectTransform.
        /// </summary>
        private static RectTransform FindRect(string name)
        {
            GameObject go = GameObject.Find(name);
            return go == null ? null : go.GetComponent<RectTransform>();
        }

        /// <summary>
        /// Rejects inactive rects, rects whose nearest CanvasGroup is nearly transparent and rects
        /// on a disabled canvas. Corners go to screen space, with a null camera for overlay
        /// canvases, then flip to a top-left origin. Example: screen y from 100 to 300 on a 1080
        /// screen gives Y 780 and height 200. Boxes of 1 px or less are ignored.
        /// </summary>
        private bool ForeignBox(RectTransform rect, out PoliceHudLayout.Box box)
        {
            box = new PoliceHudLayout.Box();
            if (rect == null || !rect.gameObject.activeInHierarchy) return false;
            // A nearly transparent canvas group hides its content, so it
            // cannot cover the HUD.
            CanvasGroup group = rect.GetComponentInParent<CanvasGroup>();
            if (group != null && group.alpha < .05f) return false;
            Canvas owner = rect.GetComponentInParent<Canvas>();
            Camera camera = owner == null || owner.renderMode == RenderMode.ScreenSpaceOverlay ? null : owner.worldCamera;
            if (owner != null && !owner.enabled) return false;
            rect.GetWorldCorners(corners);
            float minX = float.PositiveInfinity, maxX = float.NegativeInfinity, minY = float.PositiveInfinity, maxY = float.NegativeInfinity;
            foreach (Vector3 corner in corners)
            {
                Vector2 point = RectTransformUtility.WorldToScreenPoint(camera, corner);
                minX = Mathf.Min(minX, point.x); maxX = Mathf.Max(maxX, point.x);
                minY = Mathf.Min(minY, point.y); maxY = Mathf.Max(maxY, point.y);
            }
            box = new PoliceHudLayout.Box(minX, Screen.height - maxY, maxX - minX, maxY - minY);
            return box.Width > 1 && box.Height > 1;
        }

        /// <summary>
        /// Any exception or missing singleton shows "Unavailable" instead of a zero balance.
        /// </summary>
        private static string NativeCash()
        {
            try
            {
                MoneyManager money = Extensions.NetworkSingleton<MoneyManager>.Instance;
                return money == null ? "Unavailable" : MoneyFormatter.FormatWithDollar(money.balance, false);
            }
            catch { return "Unavailable"; }
        }
        private static string Amount(string value)
        {
            // Empty native fields are unavailable state, not a genuine $0 fee.
            return string.IsNullOrEmpty(value) ? "Awaiting quote" : value;
        }
        /// <summary>
        /// An empty binding shows "[Unbound]"; "H" shows "[H]".
        /// </summary>
        private static string Key(string value) { return string.IsNullOrEmpty(value) ? "[Unbound]" : "[" + value + "]"; }

        /// <summary>
        /// Releases first. If the lease ended, the tree is destroyed; if the policy deferred, the
        /// code below keeps it alive for a retry.
        /// </summary>
        public void Dispose()
        {
            ReleaseChoiceCursor();
            if (root == null) return;
            if (!cursorLease)
            {
                UnityEngine.Object.Destroy(root);
                return;
            }

            // The cursor lease could not be released yet: hide the tree, keep
            // it alive and let a recovery component retry the release.
            root.GetComponent<Canvas>().enabled = false;
            // Detached from its parent and kept across scene loads, so the retry component
            // survives the teardown of its former owner.
            root.transform.SetParent(null, false);
            UnityEngine.Object.DontDestroyOnLoad(root);
            PoliceChoiceLeaseRecovery recovery = root.AddComponent<PoliceChoiceLeaseRecovery>();
            // The retry callback reports success once ReleaseChoiceCursor has cleared the lease.
            recovery.TryRelease = () => { ReleaseChoiceCursor(); return !cursorLease; };
        }
    }
}
