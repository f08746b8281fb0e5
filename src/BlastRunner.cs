/*
 * Passes each frame's Update and the component's destruction on to Blast.
 */
using UnityEngine;

namespace WeaponsOfMassDestruction
{
    public sealed class BlastRunner : MonoBehaviour
    {
        private void Update() { Blast.Tick(this); }
        private void OnDestroy() { Blast.RunnerGone(this); }
    }
}
