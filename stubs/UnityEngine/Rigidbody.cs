// Stand-in for UnityEngine.Rigidbody: declarations the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace UnityEngine
{
    public partial class Rigidbody : Component
    {
        public void AddForce(Vector3 p0, ForceMode p1) { }
        public Vector3 angularVelocity { get; set; }
        public RigidbodyConstraints constraints { get; set; }
        public bool detectCollisions { get; set; }
        public bool isKinematic { get; set; }
        public bool IsSleeping() { return default; }
        public Vector3 linearVelocity { get; set; }
        public bool useGravity { get; set; }
        public void WakeUp() { }
        public Vector3 worldCenterOfMass { get; set; }
    }
}
