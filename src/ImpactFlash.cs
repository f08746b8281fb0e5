using System;
using UnityEngine;

namespace WeaponsOfMassDestruction
{
    /// <summary>
    /// The white flash on the screen. One at a time: a second blast close behind the first only
    /// takes over the flash if it is the brighter one from where the player stands.
    /// </summary>
    public sealed class ImpactFlash : MonoBehaviour
    {
        private const float Life = 2.5f;
        private const float PeakAlpha = 0.92f;
        private const float GentlePeakAlpha = 0.3f;

        /// Within this many blast radii the flash is at full strength; beyond, it falls off with
        /// the distance to the power of 3/2.
        private const float FullWithinRadii = 2.5f;

        /// How much of the flash is still seen when looking directly away from the blast.
        private const float AwayShare = 0.25f;

        /// A new blast inside this many seconds of the last one does not restart the flash.
        private const float RestartAfter = 1f;

        /// Below this alpha nothing is drawn.
        private const float Invisible = 0.004f;

        internal const float GentleTop = 0.28f;

        private static ImpactFlash current;

        private Vector3 point;
        private float near;
        private float strength;
        private bool gentle;
        private float startedAt;
        private bool broken;

        /// <summary>
        /// Start or strengthen the flash for a blast at a point. Returns the peak alpha it will reach
        /// on the screen, or 0 if none is shown.
        /// </summary>
        internal static float Show(Vector3 point, float blastRadius, float strength, bool gentle)
        {
            try
            {
                // The first test also turns away a NaN strength. With no view to measure from,
                // nothing is started at all.
                if (!(strength > 0.001f) || float.IsInfinity(strength) || !FxLocal.TryGetView(out var eye, out var forward))
                    return 0f;

                // Distance is floored at 1 m, so the ratio below stays finite even when standing
                // on the point.
                float distance = Mathf.Max(1f, Vector3.Distance(eye, point));
                // For example, a radius of 40 m seen from 200 m gives 2.5 * 40 / 200 = 0.5, and
                // 0.5^1.5 ≈ 0.35. From 100 m or closer it stays at 1.
                float nearness = Mathf.Min(1f, Mathf.Pow(FullWithinRadii * Mathf.Max(1f, blastRadius) / distance, 1.5f));
                // The gentle flash is scaled by GentleTop and capped at 0.3, so at full nearness
                // and strength 1 it peaks at 0.28. The full flash is capped at 0.92.
                float peak = Mathf.Min(gentle ? GentlePeakAlpha : PeakAlpha, (gentle ? GentleTop : 1f) * nearness * strength);
                // A flash too faint to matter returns 0 and never replaces or restarts the running
                // one.
                if (peak < 0.02f) return 0f;

                float now = Time.unscaledTime;
                // Inside the first second only a brighter blast takes over, and it keeps the
                // running start time and gentleness. The curve therefore carries on rather than
                // spiking again.
                if (current != null && now - current.startedAt < RestartAfter)
                {
                    if (nearness * strength > current.near * current.strength)
                    {
                        current.near = nearness;
                        current.strength = strength;
                        current.point = point;
                    }

                    return peak;
                }

                // A flash still alive after RestartAfter is reused and restarted from zero, not
                // duplicated.
                if (current == null)
                {
                    var holder = new GameObject("WMD_ImpactWhiteout");
                    current = holder.AddComponent<ImpactFlash>();
                    // Turning off GUILayout skips Unity's layout pass. Only plain GUI calls may be
                    // used in OnGUI.
                    current.useGUILayout = false;
                }

                current.point = point;
                current.near = nearness;
                current.strength = strength;
                current.gentle = gentle;
                current.startedAt = now;
                return peak;
            }
            catch (Exception e)
            {
                WeaponsOfMassDestructionPlugin.Log?.LogWarning(
                    "[Impact] no flash on the screen: " + e.GetType().Name + ": " + e.Message);
                return 0f;
            }
        }

        /// <summary>The flash's brightness over time, 0 to 1. The full flash is a sharp spike and a
        /// softer second swell after it; the gentle one is a single soft swell.</summary>
        internal static float Level(float seconds, bool gentle)
        {
            // Negative or NaN time gives no light.
            if (!(seconds >= 0f)) return 0f;

            if (gentle)
                return 0.59f * (1f - Mathf.Exp(-seconds / 0.2f)) * Mathf.Exp(-seconds / 0.6f);

            // Starts at 1 and falls to about 0.1 by 0.07 s.
            float spike = Mathf.Exp(-seconds / 0.03f);
            if (seconds <= 0.07f) return spike;

            float after = seconds - 0.07f;
            // The second swell starts from 0 at 0.07 s, so the curve has no jump there. The sum is
            // capped at 1.
            return Mathf.Min(1f, spike + 0.5f * (1f - Mathf.Exp(-after / 0.05f)) * Mathf.Exp(-after / 0.35f));
        }

        private void Update()
        {
            // Leaving the world (no ZNetScene) ends the flash as well, so it never outlives a
            // session.
            if (broken || Time.unscaledTime - startedAt > Life || ZNetScene.instance == null)
                End();
        }

        private void OnGUI()
        {
            if (broken) return;

            try
            {
                // A higher depth draws beneath GUI scripts of lower depth.
                GUI.depth = 100;
                var evt = Event.current;
                // OnGUI runs for layout and input events too. Drawing on those would paint the
                // flash more than once per frame.
                if (evt == null || evt.type != EventType.Repaint) return;

                float seconds = Time.unscaledTime - startedAt;
                if (seconds > Life)
                {
                    End();
                    return;
                }

                // Facing the blast sees all of it; facing away still sees a share.
                float facing = 1f;
                if (FxLocal.TryGetView(out var eye, out var forward))
                {
                    Vector3 toPoint = point - eye;
                    float distance = toPoint.magnitude;
                    // Within half a metre the direction is unreliable, so it counts as facing the
                    // blast.
                    float dot = distance > 0.5f ? Mathf.Max(0f, Vector3.Dot(forward, toPoint / distance)) : 1f;
                    // Looking straight away (dot 0) leaves 0.25 of the flash; looking straight at
                    // it leaves all of it.
                    facing = AwayShare + (1f - AwayShare) * dot;
                }

                float alpha = Mathf.Min(gentle ? GentlePeakAlpha : PeakAlpha, Level(seconds, gentle) * near * facing * strength);
                if (alpha < Invisible) return;

                // The colour is restored afterwards so other GUI drawn later is not tinted white.
                var before = GUI.color;
                GUI.color = new Color(1f, 1f, 1f, alpha);
                GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.whiteTexture, ScaleMode.StretchToFill, true);
                GUI.color = before;
            }
            catch (Exception e)
            {
                // After a failure the flash draws nothing more, and the next Update destroys it.
                broken = true;
                WeaponsOfMassDestructionPlugin.Log?.LogError(
                    "[Impact] the flash on the screen failed and was removed: " + e);
            }
        }

        private void End()
        {
            // Only the current instance clears the shared slot, so a replaced instance cannot wipe
            // its successor.
            if (current == this) current = null;
            Destroy(gameObject);
        }

        private void OnDestroy()
        {
            // Also cleared here for when the object is destroyed by something other than End.
            if (current == this) current = null;
        }
    }
}
