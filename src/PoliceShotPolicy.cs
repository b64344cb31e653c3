/*
 * Computes an endpoint for a police tracer so the shot passes beside a player rather than through
 * them. The Unity overload merges the target's own solid colliders into one world-space box. It
 * passes that box, with the shot start, aim point and officer id, to the double-precision
 * overload. That overload either sends the shot straight away from the body or tilts it off the
 * aim line by at least the angle needed to clear the box. Both overloads return false, with end
 * left at start, when no miss can be computed.
 */
using System;
using UnityEngine;

namespace ItsThePolice
{
    public struct PoliceShotPoint
    {
        public double X, Y, Z;

        public PoliceShotPoint(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }
    }

    public static class PoliceShotPolicy
    {
        /// <summary>
        /// Smallest tilt off the aim line; it applies even when a smaller angle would clear the
        /// body.
        /// </summary>
        public const double MissConeDegrees = 5.0;
        public const double TracerDistance = 30.0;
        /// <summary>
        /// Padding around the body box, used by both the start-inside test and the clearance
        /// radius.
        /// </summary>
        public const double SilhouetteClearance = 0.12;

        private static PoliceShotPoint Add(PoliceShotPoint a, PoliceShotPoint b)
        {
            return new PoliceShotPoint(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        }

        private static PoliceShotPoint Subtract(PoliceShotPoint a, PoliceShotPoint b)
        {
            return new PoliceShotPoint(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        }

        private static PoliceShotPoint Scale(PoliceShotPoint a, double scale)
        {
            return new PoliceShotPoint(a.X * scale, a.Y * scale, a.Z * scale);
        }

        private static double Length(PoliceShotPoint a)
        {
            return Math.Sqrt(a.X * a.X + a.Y * a.Y + a.Z * a.Z);
        }

        private static PoliceShotPoint Cross(PoliceShotPoint a, PoliceShotPoint b)
        {
            return new PoliceShotPoint(
                a.Y * b.Z - a.Z * b.Y,
                a.Z * b.X - a.X * b.Z,
                a.X * b.Y - a.Y * b.X);
        }

        private static bool Finite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        private static bool Finite(PoliceShotPoint point)
        {
            return Finite(point.X) && Finite(point.Y) && Finite(point.Z);
        }

        public static bool TryMissEndpoint(PoliceShotPoint start,
            PoliceShotPoint aim,
            PoliceShotPoint bodyCenter,
            PoliceShotPoint bodyExtents,
            int officerId,
            out PoliceShotPoint end)
        {
            end = start;
            if (!Finite(start) || !Finite(aim) || !Finite(bodyCenter) || !Finite(bodyExtents) || bodyExtents.X < 0 || bodyExtents.Y < 0 || bodyExtents.Z < 0 || bodyExtents.X > 10 || bodyExtents.Y > 10 || bodyExtents.Z > 10 || officerId <= 0)
            {
                return false;
            }
            PoliceShotPoint originOffset = Subtract(start, bodyCenter);
            // A shot that starts inside the padded body box cannot be steered around it.
            if (Math.Abs(originOffset.X) <= bodyExtents.X + SilhouetteClearance
                && Math.Abs(originOffset.Y) <= bodyExtents.Y + SilhouetteClearance
                && Math.Abs(originOffset.Z) <= bodyExtents.Z + SilhouetteClearance)
            {
                return false;
            }

            PoliceShotPoint intendedOffset = Subtract(aim, start);
            double distance = Length(intendedOffset);
            if (!Finite(distance) || distance < 0.001 || distance > TracerDistance + 0.5)
            {
                return false;
            }
            PoliceShotPoint intendedDirection = Scale(intendedOffset, 1.0 / distance);
            PoliceShotPoint boundOffset = Subtract(bodyCenter, aim);
            // Distance from the aim point to the far corner of the body box, plus clearance; a
            // sphere of this radius around the aim point holds the whole box.
            double targetProjection = Length(new PoliceShotPoint(
                Math.Abs(boundOffset.X) + bodyExtents.X,
                Math.Abs(boundOffset.Y) + bodyExtents.Y,
                Math.Abs(boundOffset.Z) + bodyExtents.Z)) + SilhouetteClearance;

            PoliceShotPoint newDirection;
            // If the shooter is within that radius, no tilt is sure to clear the body, so the shot
            // goes straight away from the body centre.
            if (distance <= targetProjection)
            {
                double originDistance = Length(originOffset);
                if (!Finite(originDistance) || originDistance < 0.001) return false;
                newDirection = Scale(originOffset, 1.0 / originDistance);
            }
            else
            {
                // Distance exceeds the radius here, so the asin is defined; it gives the angle at
                // which the ray grazes the sphere. Radius 1 at distance 10 gives about 5.74
                // degrees; radius 0.5 gives about 2.87 degrees, so the 5-degree floor wins.
                double angle = Math.Max(MissConeDegrees * Math.PI / 180.0,
                    Math.Asin(targetProjection / distance));
                // Near-vertical shots use the Z axis as reference so the cross product does not
                // shrink toward zero.
                PoliceShotPoint reference = Math.Abs(intendedDirection.Y) > 0.95
                    ? new PoliceShotPoint(0, 0, 1)
                    : new PoliceShotPoint(0, 1, 0);
                PoliceShotPoint horizontal = Cross(reference, intendedDirection);
                horizontal = Scale(horizontal, 1.0 / Length(horizontal));
                PoliceShotPoint vertical = Cross(intendedDirection, horizontal);
                // Spreads officers to different sides of the aim line: id 1 rolls 137.5 degrees
                // and id 2 about 275.0 degrees.
                double roll = (officerId % 360) * 137.50776405003785 * Math.PI / 180.0;
                PoliceShotPoint radial = Add(Scale(horizontal, Math.Cos(roll)), Scale(vertical, Math.Sin(roll)));
                newDirection = Add(Scale(intendedDirection, Math.Cos(angle)), Scale(radial, Math.Sin(angle)));
            }

            end = Add(start, Scale(newDirection, TracerDistance));
            return Finite(end);
        }

        internal static bool TryMissEndpoint(PlayerController target, Vector3 start, Vector3 aim,
            int officerId, out Vector3 end)
        {
            end = start;
            if (target == null) return false;
            Collider[] colliders = target.GetComponentsInChildren<Collider>(false);
            if (colliders == null || colliders.Length == 0 || colliders.Length > 64) return false;
            bool found = false;
            Bounds bounds = new Bounds();
            foreach (Collider c in colliders)
            {
                // Only the target's own enabled, solid, active colliders count, not those
                // belonging to a nested player, an item or an NPC.
                if (c == null || !c.enabled || c.isTrigger || !c.gameObject.activeInHierarchy) continue;
                if (c.GetComponentInParent<PlayerController>() != target) continue;
                if (c.GetComponentInParent<Item>() != null) continue;
                if (c.GetComponentInParent<NPC>() != null) continue;
                // The first collider replaces the default bounds, which would otherwise drag the
                // origin into the box.
                if (!found) { bounds = c.bounds; found = true; }
                else bounds.Encapsulate(c.bounds);
            }
            if (!found) return false;

            PoliceShotPoint miss;
            if (!TryMissEndpoint(
                new PoliceShotPoint(start.x, start.y, start.z),
                new PoliceShotPoint(aim.x, aim.y, aim.z),
                new PoliceShotPoint(bounds.center.x, bounds.center.y, bounds.center.z),
                new PoliceShotPoint(bounds.extents.x, bounds.extents.y, bounds.extents.z),
                officerId,
                out miss))
                return false;
            end = new Vector3((float)miss.X, (float)miss.Y, (float)miss.Z);
            return true;
        }
    }
}
