// Stand-in for Valheim's ClutterSystem: the grass, which this world does not draw.
using UnityEngine;

public partial class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance { get; set; }

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    /// <summary>Grass is not drawn here, so there is nothing to reset.</summary>
    public void ResetGrass(Vector3 center, float radius)
    {
    }
}
