/*
 * Destroys the assigned Mesh when this component or its GameObject is destroyed, so the mesh's
 * lifetime follows the object.
 */
using UnityEngine;

namespace ItsThePolice
{
    /// <summary>Destroys only an instance mesh owned by this accessory.</summary>
    public sealed class PoliceOwnedMesh : MonoBehaviour
    {
        public Mesh Mesh;

        void OnDestroy()
        {
            if (Mesh != null) Destroy(Mesh);
        }
    }
}
