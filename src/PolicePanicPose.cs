/*
 * Holds an NPC's arms raised while the component lives and puts them back afterwards. Begin must
 * be called first. It records the humanoid upper- and lower-arm bones and their rest rotations. If
 * there is no humanoid animator or either upper-arm bone is missing, it instead builds a
 * raised-arms mesh near the head and disables renderers named as arms. LateUpdate runs after other
 * scripts' LateUpdate because of the large execution order, and reapplies the bone offsets every
 * frame. StopPose runs once, whether called directly, on death or from OnDestroy: it restores
 * rotations and renderers and destroys the fallback object.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ItsThePolice
{
    /// <summary>
    /// Raises both arms of an NPC. When a native humanoid skeleton is
    /// unavailable, a plain raised-arms mesh is placed at the head instead.
    /// </summary>
    [DefaultExecutionOrder(10000)]
    public sealed class PolicePanicPose : MonoBehaviour
    {
        NPC npc;
        Transform leftArm;
        Transform rightArm;
        Transform leftForearm;
        Transform rightForearm;
        Quaternion leftOriginal;
        Quaternion rightOriginal;
        Quaternion leftForeOriginal;
        Quaternion rightForeOriginal;
        GameObject fallback;
        bool stopped;
        /// <summary>
        /// Maps each hidden arm renderer to its enabled flag before hiding, so StopPose puts back
        /// exactly what it found.
        /// </summary>
        readonly Dictionary<Renderer, bool> hiddenArms = new Dictionary<Renderer, bool>();

        /// <summary>
        /// With no usable bones and no active cosmetics or head, this returns having set only npc,
        /// leaving nothing to pose.
        /// </summary>
        public void Begin(NPC actor, Transform head)
        {
            npc = actor;
            Animator animator = actor.GetComponentInChildren<Animator>(true);
            if (animator != null && animator.isHuman)
            {
                leftArm = animator.GetBoneTransform(HumanBodyBones.LeftUpperArm);
                rightArm = animator.GetBoneTransform(HumanBodyBones.RightUpperArm);
                leftForearm = animator.GetBoneTransform(HumanBodyBones.LeftLowerArm);
                rightForearm = animator.GetBoneTransform(HumanBodyBones.RightLowerArm);
            }
            // The skeleton path needs both upper-arm bones; forearms are optional and each is only
            // rotated when found.
            if (leftArm != null && rightArm != null)
            {
                leftOriginal = leftArm.localRotation;
                rightOriginal = rightArm.localRotation;
                if (leftForearm != null) leftForeOriginal = leftForearm.localRotation;
                if (rightForearm != null) rightForeOriginal = rightForearm.localRotation;
                return;
            }

            if (PoliceCosmetics.Active == null || head == null) return;
            Mesh mesh = PoliceGeometry.PanicArms(0.48f, 0.55f);
            // The palette array is cloned so replacing slot 1 leaves the shared palette untouched;
            // slot 1 is the hand submesh in PanicArms, so the hands take the head's material.
            Material[] materials = (Material[])PoliceCosmetics.Active.Palette.Clone();
            Renderer hostRenderer = head.GetComponentInChildren<Renderer>(true);
            if (hostRenderer != null && hostRenderer.sharedMaterial != null)
            {
                materials[1] = hostRenderer.sharedMaterial;
            }
            fallback = PoliceGeometry.RenderObject("Raised civilian arms", mesh, materials);
            // Ties the generated mesh's lifetime to the fallback object.
            fallback.AddComponent<PoliceOwnedMesh>().Mesh = mesh;
            fallback.transform.SetParent(actor.transform, false);
            // The head's world position is converted into the actor's local space, then lowered
            // 0.3 units along the actor's local up, since the offset is added after the
            // conversion.
            fallback.transform.localPosition = actor.transform.InverseTransformPoint(head.position) + Vector3.up * -0.3f;
            // NPCs may reuse their full rigid-body character. Hide explicit arm
            // renderers, while leaving the original head and torso visible.
            foreach (Renderer renderer in actor.GetComponentsInChildren<Renderer>(true))
            {
                // Skips the fallback's own renderer, which was parented to the actor just above.
                if (renderer == null || renderer.transform.IsChildOf(fallback.transform)) continue;
                // Names are normalized before matching, so "Left_Arm" becomes "leftarm" and "Arm
                // R" becomes "armr".
                string name = renderer.name.ToLowerInvariant().Replace("_", "").Replace(" ", "");
                if (name != "leftarm" && name != "rightarm" && name != "arml" && name != "armr") continue;
                hiddenArms.Add(renderer, renderer.enabled);
                renderer.enabled = false;
            }
        }

        void LateUpdate()
        {
            if (stopped) return;
            // Destroying the component here triggers OnDestroy, whose StopPose call returns at
            // once because stopped is already true.
            if (npc == null || npc.State == NPC.NPCState.DEAD)
            {
                StopPose();
                Destroy(this);
                return;
            }
            if (leftArm != null && rightArm != null)
            {
                // Offsets multiply the recorded rest rotations, not the current ones, so
                // reapplying them over the animator's pose every frame never accumulates. Upper
                // arms turn 115 degrees about local z in opposite directions, and forearms turn 50
                // degrees about local x.
                leftArm.localRotation = leftOriginal * Quaternion.Euler(0f, 0f, -115f);
                rightArm.localRotation = rightOriginal * Quaternion.Euler(0f, 0f, 115f);
                if (leftForearm != null) leftForearm.localRotation = leftForeOriginal * Quaternion.Euler(-50f, 0f, 0f);
                if (rightForearm != null) rightForearm.localRotation = rightForeOriginal * Quaternion.Euler(-50f, 0f, 0f);
            }
        }

        public void StopPose()
        {
            if (stopped) return;
            stopped = true;
            // Bones of a dead NPC keep whatever rotation they currently have.
            if (npc != null && npc.State != NPC.NPCState.DEAD)
            {
                if (leftArm != null) leftArm.localRotation = leftOriginal;
                if (rightArm != null) rightArm.localRotation = rightOriginal;
                if (leftForearm != null) leftForearm.localRotation = leftForeOriginal;
                if (rightForearm != null) rightForearm.localRotation = rightForeOriginal;
            }
            foreach (KeyValuePair<Renderer, bool> hidden in hiddenArms)
            {
                if (hidden.Key != null) hidden.Key.enabled = hidden.Value;
            }
            hiddenArms.Clear();
            if (fallback != null) Destroy(fallback);
        }

        void OnDestroy()
        {
            StopPose();
        }
    }
}
