// Stand-in for Valheim's IProjectile: the script on what an attack launches, set up by the attack.
using UnityEngine;

public interface IProjectile
{
    void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo);
    string GetTooltipString(int itemQuality);
}
