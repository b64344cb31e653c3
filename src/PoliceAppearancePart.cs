/*
 * Tags a GameObject as part of a police appearance and holds a public Owner transform.
 */
using UnityEngine;

namespace ItsThePolice
{
    /// <summary>Marks an object as part of a police appearance.</summary>
    public sealed class PoliceAppearancePart : MonoBehaviour
    {
        public Transform Owner;
    }
}
