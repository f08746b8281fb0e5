// Stand-in for Valheim's ZSyncTransform: marks objects that move, listed while they exist.
using System.Collections.Generic;
using UnityEngine;

public partial class ZSyncTransform : MonoBehaviour, IMonoUpdater
{
    /// <summary>Every live ZSyncTransform, in the order they woke.</summary>
    public static List<IMonoUpdater> Instances { get; } = new List<IMonoUpdater>();

    private void Awake()
    {
        Instances.Add(this);
    }

    private void OnDestroy()
    {
        Instances.Remove(this);
    }
}
