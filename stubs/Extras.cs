// Stand-in for types of Unity, BepInEx and Valheim that the plug-in uses only through other members.
using System;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
    }

    public class Sprite : Object
    {
    }

    public enum CameraClearFlags
    {
        /// <summary>
        /// These members count up from 0, unlike Unity, where Skybox is 1 and SolidColor shares
        /// Color's value.
        /// </summary>
        Skybox, Color, SolidColor, Depth, Nothing
    }

    public enum RenderingPath
    {
        UsePlayerSettings, VertexLit, Forward, DeferredLighting, DeferredShading
    }

    public enum GradientMode
    {
        Blend, Fixed
    }

    public partial class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
    }
}

namespace UnityEngine.Rendering
{
    public enum LightProbeUsage
    {
        Off, BlendProbes, UseProxyVolume, CustomProvided
    }

    public enum ReflectionProbeUsage
    {
        Off, BlendProbes, BlendProbesAndSkybox, Simple
    }
}

public class StatusEffect : UnityEngine.ScriptableObject
{
}

public struct PlatformUserID
{
}

public class StaticTarget : UnityEngine.MonoBehaviour
{
}
