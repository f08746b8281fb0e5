/*
 * The plugin entry point binds settings, adds localization, and hooks content, networking, console
 * commands and Harmony patches when the game loads the plugin. Alongside it are a double-precision
 * vector type and a camera pose built from it.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace WeaponsOfMassDestruction
{
    /// <summary>
    /// Jotunn's network check requires every peer to run this plugin with a matching version down
    /// to the patch number.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid, "2.30.2")]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    public sealed class WeaponsOfMassDestructionPlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "com.bellarex.trollnuke";
        public const string PluginName = "Troll Nuke";
        public const string PluginVersion = "1.1.1";

        public static BepInEx.Logging.ManualLogSource Log { get; private set; }

        /// <summary>
        /// Log is assigned first so that every later step can log. One Harmony instance, keyed by
        /// PluginGUID, is passed to every installer.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            Settings.Bind(Config);

            Content.AddLocalization();
            PrefabManager.OnVanillaPrefabsAvailable += Content.Register;
            Net.Register();
            Commands.Register();
            Harmony harmony = new Harmony(PluginGUID);
            FarZones.Install(harmony);
            DeepGround.Install(harmony);
            Summon.Install(harmony);
            TrollSub.Install(harmony);
            TrollTitan.Install(harmony);
            BeamCinematic.Install(harmony);

            string gameVersion = Version.GetVersionString(false);
            Log.LogInfo(PluginName + " " + PluginVersion + " loaded. Game " + gameVersion + "; Unity " + Application.unityVersion + ".");
        }

        /// <summary>
        /// Only the content hook is removed. Net's subscription and the Harmony patches stay in
        /// place.
        /// </summary>
        private void OnDestroy()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= Content.Register;
        }
    }

    /// <summary>
    /// A vector in double precision.
    /// </summary>
    public struct BeamVec
    {
        public double X, Y, Z;

        public BeamVec(double x, double y, double z) { X = x; Y = y; Z = z; }

        public static readonly BeamVec Up = new BeamVec(0, 1, 0);
        public static readonly BeamVec Down = new BeamVec(0, -1, 0);

        public static BeamVec operator +(BeamVec a, BeamVec b) { return new BeamVec(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static BeamVec operator -(BeamVec a, BeamVec b) { return new BeamVec(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        public static BeamVec operator -(BeamVec a) { return new BeamVec(-a.X, -a.Y, -a.Z); }
        public static BeamVec operator *(BeamVec a, double k) { return new BeamVec(a.X * k, a.Y * k, a.Z * k); }
        public static BeamVec operator *(double k, BeamVec a) { return new BeamVec(a.X * k, a.Y * k, a.Z * k); }

        public double Length { get { return Math.Sqrt(X * X + Y * Y + Z * Z); } }
        public static double Dot(BeamVec a, BeamVec b) { return a.X * b.X + a.Y * b.Y + a.Z * b.Z; }
        public static BeamVec Cross(BeamVec a, BeamVec b)
        {
            // Right-handed cross product: Cross((1,0,0), (0,1,0)) gives (0·0−0·1, 0·0−1·0,
            // 1·1−0·0) = (0,0,1).
            return new BeamVec(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        }
        /// <summary>
        /// Scales to length 1, but returns fallback when the length is NaN, infinite or at most
        /// 1e-9. So (3,0,4) gives (0.6,0,0.8), and the zero vector gives fallback.
        /// </summary>
        public BeamVec Unit(BeamVec fallback) { double m = Length; return m > 1e-9 && !double.IsNaN(m) && !double.IsInfinity(m) ? this * (1.0 / m) : fallback; }
        public bool Finite { get { return !double.IsNaN(X) && !double.IsNaN(Y) && !double.IsNaN(Z) && !double.IsInfinity(X) && !double.IsInfinity(Y) && !double.IsInfinity(Z); } }
    }

    /// <summary>One camera pose of the beam cinematic.</summary>
    public struct BeamShot
    {
        public BeamVec At;
        public BeamVec Look;
        public BeamVec Up;
        public double FieldOfView;

        /// <summary>
        /// Unit direction from At toward Look, or straight down when the two points coincide.
        /// </summary>
        public BeamVec Forward { get { return (Look - At).Unit(BeamVec.Down); } }
    }
}
