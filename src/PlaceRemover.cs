using UnityEngine;

namespace WeaponsOfMassDestruction
{
    /// <summary>Takes the doomed places out, one a frame, and goes when none is left.</summary>
    public sealed class PlaceRemover : MonoBehaviour
    {
        void Update() { if (!Protection.RemoveNext()) Destroy(gameObject); }
        void OnDestroy() { Protection.RemoverGone(this); }
    }
}
