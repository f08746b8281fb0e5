/*
 * Relays Unity's per-frame Update to FarZones.Tick, passing this component.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace WeaponsOfMassDestruction
{
    public sealed class FarZonesRunner : MonoBehaviour
    {
        private void Update()     { FarZones.Tick(this); }
        /// <summary>
        /// Tells FarZones this runner was destroyed.
        /// </summary>
        private void OnDestroy()  { FarZones.RunnerGone(this); }
    }
}
