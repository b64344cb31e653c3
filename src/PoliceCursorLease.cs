/*
 * Lends the game's UI cursor to the add-on. While leased, each call hides the cursor's painted
 * image and forces the system pointer unlocked and visible. The image and visibility state are
 * captured the first time a given cursor and image pair is seen. Ending the lease puts that
 * captured state back, unless a takeover callback reports true; a persistent helper object then
 * retries the restore every frame until the callback turns false. The game's private cursor fields
 * are read through reflection.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ItsThePolice
{
    /// <summary>
    /// Keeps the native UI cursor unlocked and visible while leased, hiding
    /// only its painted image and restoring the captured state afterwards.
    /// </summary>
    internal sealed class PoliceCursorLease
    {
        private UICursorSimple owner;
        private Image image;
        private bool savedImage;
        private bool savedVisibility;

        /// <summary>
        /// Call once per update with the cursor doing the update; returns true only when the lease
        /// was applied on this call. A native takeover changes nothing, not even captured state,
        /// while an unleased call restores and forgets it.
        /// </summary>
        internal bool Maintain(UICursorSimple updating, bool leased, bool nativeTakeover)
        {
            if (nativeTakeover)
                return false;
            if (!leased)
            {
                Restore();
                return false;
            }

            // Read with a null target, so this is the static singleton; the lease acts only for
            // that instance, or for any caller that passes no cursor.
            UICursorSimple current = Instance.GetValue(null) as UICursorSimple;
            if (current == null || updating != null && !ReferenceEquals(current, updating))
                return false;
            var cursor = Extensions.MonoSingleton<CursorManager>.Instance;
            if (cursor == null)
                return false;

            Image currentImage = CursorImage.GetValue(current) as Image;
            // A different cursor instance or a swapped image first gets the old snapshot restored,
            // then a fresh one taken, so the saved values always match the current owner and
            // image.
            if (!ReferenceEquals(current, owner) || !ReferenceEquals(currentImage, image))
            {
                Restore();
                owner = current;
                image = currentImage;
                savedVisibility = (bool)NativeVisible.GetValue(current);
                savedImage = image != null && image.enabled;
            }

            // Suppress only the painted native glyph.
            if (image != null)
                image.enabled = false;
            // Lock and visibility are forced on every call and never captured, so Restore does not
            // undo them.
            cursor.LockCursor(false);
            cursor.ShowCursor(true);
            return true;
        }

        private void Restore()
        {
            if (image != null)
            {
                // If the game's own visibility flag changed since capture, the saved image state
                // is stale. The image is then enabled only if the cursor should now be visible and
                // uses its UI image. For example, if visibility was captured as true and is now
                // false, the image stays off whatever was saved.
                bool conflicting = owner != null &&
                    (bool)NativeVisible.GetValue(owner) != savedVisibility;
                image.enabled = conflicting
                    ? ((bool)NativeVisible.GetValue(owner) &&
                        (bool)UsesImage.GetValue(owner))
                    : savedImage;
            }
            owner = null;
            image = null;
            savedImage = savedVisibility = false;
        }

        /// <summary>
        /// With no image captured this only clears state. Otherwise a true takeover defers the
        /// restore to a helper that survives scene loads and holds a reference to this lease.
        /// </summary>
        internal void Dispose(Func<bool> takeover)
        {
            if (image == null)
            {
                Restore();
                return;
            }

            if (takeover != null && takeover())
            {
                // The detached recovery primitive restores only this captured
                // state and never owns player rotation, cursor locking, or a
                // second visible mouse position.
                var recovery = new GameObject(
                    "Police native cursor image restoration");
                UnityEngine.Object.DontDestroyOnLoad(recovery);
                recovery.AddComponent<PoliceCursorImageRecovery>()
                    .Bind(this, takeover);
                return;
            }
            Restore();
        }

        /// <summary>
        /// Returns false while the takeover lasts, so the helper keeps waiting, and true once the
        /// restore has run.
        /// </summary>
        internal bool FinishRestore(Func<bool> takeover)
        {
            if (takeover != null && takeover())
                return false;
            Restore();
            return true;
        }

        private static readonly FieldInfo Instance = AccessTools.Field(
            typeof(UICursorSimple), "_instance");

        private static readonly FieldInfo CursorImage = AccessTools.Field(
            typeof(BaseCursor), "uiCursorImage");

        private static readonly FieldInfo NativeVisible = AccessTools.Field(
            typeof(UICursorSimple), "_cursorShouldBeVisible");

        private static readonly FieldInfo UsesImage = AccessTools.Field(
            typeof(BaseCursor), "useUiCursor");
    }

    internal sealed class PoliceCursorImageRecovery : MonoBehaviour
    {
        private PoliceCursorLease lease;
        private Func<bool> takeover;

        internal void Bind(PoliceCursorLease saved, Func<bool> nativeTakeover)
        {
            lease = saved;
            takeover = nativeTakeover;
        }

        private void Update()
        {
            bool restored;
            // An exception keeps the helper alive to retry next frame, and a null lease counts as
            // finished so the helper is destroyed.
            try { restored = lease == null || lease.FinishRestore(takeover); }
            catch { return; }
            if (restored)
                UnityEngine.Object.Destroy(gameObject);
        }
    }
}
