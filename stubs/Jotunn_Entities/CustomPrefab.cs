// Stand-in for Jotunn.Entities.CustomPrefab: a prefab for PrefabManager to register with the game.
using UnityEngine;

namespace Jotunn.Entities
{
    public partial class CustomPrefab
    {
        public CustomPrefab(GameObject prefab, bool fixReference)
        {
            Prefab = prefab;
            FixReference = fixReference;
        }

        public GameObject Prefab { get; }
        public bool FixReference { get; }
    }
}
