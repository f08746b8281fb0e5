using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace WeaponsOfMassDestruction
{
    /// <summary>
    /// The blast everyone can see: the fireball rising, the flash of light, the column of smoke,
    /// the dust blown out along the ground, and the ground shaking.
    ///
    /// Each part runs on its own and is switched off after its first failure, so a fault in one
    /// never stops the rest. Everything the rig builds is recorded and destroyed with it.
    /// </summary>
    public sealed class ImpactRig : MonoBehaviour
    {
        private static readonly Color FlashColor = new Color(1.0f, 0.95f, 0.85f);
        private static readonly Color GlowHot = new Color(1.0f, 0.88f, 0.66f);
        private static readonly Color GlowCool = new Color(1.0f, 0.42f, 0.1f);

        /// Ash and dust: dark grey-brown to pale grey-tan, not one colour for everyone.
        private static readonly Color RingDark = new Color(0.42f, 0.38f, 0.33f);
        private static readonly Color RingLight = new Color(0.56f, 0.51f, 0.44f);

        /// How many dust puffs go down per frame while the front passes. The budget between frames is
        /// kept in floating point, so a fraction left over one frame is carried into the next.
        private const int RingPuffsPerFrame = 16;

        /// Ground is found from this far above, on the world's terrain layer only; where nothing is
        /// hit, the puff lies at the impact's height.
        private const float RingProbe = 60f;
        /// <summary>
        /// Zero means not yet looked up. If the layer does not exist the lookup repeats, and rays
        /// hit nothing.
        /// </summary>
        private static int terrainMask;

        /// Below this a light is off, so a quiet nuke stops paying for lights it cannot be seen with.
        /// The first 0.3 seconds are always drawn.
        private const float LightOff = 0.02f;

        // Golden-angle stepping again: puffs never line up into spokes.
        private const float GoldenAngle = 2.3999631f;

        private readonly List<UnityEngine.Object> owned = new List<UnityEngine.Object>();

        private Plan plan;
        private bool ready;
        private float age;

        private Part off;
        private bool columnOpen;
        private bool columnShut;
        private bool ringDone;
        private float ringLast;
        private float ringOwed;
        private int ringIndex;
        private float ringTurn;
        private bool jolted;

        [Flags]
        private enum Part
        {
            None = 0,
            Rise = 1,
            Lights = 2,
            Column = 4,
            Ring = 8,
            Shake = 16,
        }

        /// Everything the rig is to show, worked out once when the blast is cast.
        internal struct Plan
        {
            public Vector3 Point;

            /// The scale this nuke's effects were made at.
            public float Radius;

            /// The time scale of the effects, and of the shake's fade along the ground.
            public float Tau;
            public float GroundTau;

            /// The gentle, friendly nuke: a softer flash. Set when this one was cast.
            public bool Gentle;

            public float Lifetime;

            // The fireball, lifted by its own object.
            public Transform Fireball;
            public float RiseFrom;
            public float RiseHeight;
            public float RiseSeconds;
            public float RiseDelay;

            // The light.
            public Light Flash;
            public float FlashPeak;
            public Light Glow;
            public float GlowPeak;
            public float GlowSeconds;

            // The column.
            public ParticleSystem Column;
            public float ColumnFrom;
            public float ColumnUntil;

            // The dust ring.
            public ParticleSystem Ring;
            public float ShockSpeed;
            public float RingEnd;
            public float RingPerSquareMetre;
            public float RingWidth;
            public float RingLife;
            public float RingDrift;
            public float WaterLevel;

            // The shake.
            public float Arrival;
            public float ShakeScale;
            public float Tremor;
            public float Jolt;
            public float RumbleFrom;
            public float RumbleFadePerSecond;
            public float ShakeCarrier;
        }

        /// <summary>
        /// Record something this rig built, so it is destroyed with it and nothing of the nuke
        /// outlives the spot.
        /// </summary>
        internal void Own(UnityEngine.Object asset)
        {
            if (asset != null) owned.Add(asset);
        }

        internal void Setup(in Plan plan)
        {
            this.plan = plan;
            // A lifetime under 1 s and a time scale under 0.1 are raised, so the divisions in
            // Shake and the curves stay finite.
            this.plan.Lifetime = Mathf.Max(1f, plan.Lifetime);
            this.plan.Tau = Mathf.Max(0.1f, plan.Tau);
            // A GroundTau that is zero, negative or NaN falls back to Tau.
            this.plan.GroundTau = plan.GroundTau > 0f
                ? Mathf.Max(0.1f, plan.GroundTau)
                : this.plan.Tau;

            // The shock has already gone this far when the rig is set up.
            ringLast = ShockFront.Radius(0f, plan.Radius, plan.ShockSpeed);
            // A random starting angle gives each blast a different spiral of puffs.
            ringTurn = UnityEngine.Random.value * Mathf.PI * 2f;

            // Only the world's own terrain counts.
            if (terrainMask == 0) terrainMask = LayerMask.GetMask("terrain");

            if (plan.Flash != null)
            {
                plan.Flash.color = FlashColor;
                // The full flash starts at its peak (Level(0) is 1); the gentle one starts dark.
                plan.Flash.intensity = plan.FlashPeak * ImpactFlash.Level(0f, plan.Gentle);
            }

            if (plan.Glow != null)
            {
                plan.Glow.color = GlowHot;
                plan.Glow.intensity = 0f;
            }

            // Update does nothing until the plan is in place.
            ready = true;
        }

        private void Update()
        {
            if (!ready) return;
            // Scaled game time, so the rig pauses with the game; the screen flash runs on unscaled
            // time.
            age += Time.deltaTime;

            // Every part is switched off after its first exception: a mistake here must never break
            // the game.
            if ((off & Part.Rise) == 0)
            {
                try { Rise(); } catch (Exception e) { SwitchOff(Part.Rise, "the fireball's rise", e); }
            }

            if ((off & Part.Lights) == 0)
            {
                try { Lights(); } catch (Exception e) { SwitchOff(Part.Lights, "the lights", e); }
            }

            if ((off & Part.Column) == 0)
            {
                try { Column(); } catch (Exception e) { SwitchOff(Part.Column, "the smoke column", e); }
            }

            if ((off & Part.Ring) == 0)
            {
                try { Ring(); } catch (Exception e) { SwitchOff(Part.Ring, "the dust ring", e); }
            }

            if ((off & Part.Shake) == 0)
            {
                try { Shake(); } catch (Exception e) { SwitchOff(Part.Shake, "the camera shake", e); }
            }

            if (age >= plan.Lifetime)
            {
                ready = false;
                // OnDestroy then destroys everything recorded with Own.
                Destroy(gameObject);
            }
        }

        private void OnDestroy()
        {
            DestroyOwned();
        }

        /// <summary>
        /// Destroy what this rig built and recorded: its lights, particle systems, materials and
        /// meshes.
        /// </summary>
        internal void DestroyOwned()
        {
            for (int i = 0; i < owned.Count; i++)
                if (owned[i] != null) UnityEngine.Object.Destroy(owned[i]);
            // Cleared so a second call does nothing more.
            owned.Clear();
        }

        private void SwitchOff(Part part, string what, Exception e)
        {
            off |= part;
            WeaponsOfMassDestructionPlugin.Log?.LogError(
                "[Impact] " + what + " stopped; the rest of the blast carries on. " + e);

            // Whatever was on does not stay on while the part checking it has stopped: a light left
            // lit or a column left feeding would sit there with nothing switching it off.
            try
            {
                if (part == Part.Lights)
                {
                    if (plan.Flash != null) plan.Flash.enabled = false;
                    if (plan.Glow != null) plan.Glow.enabled = false;
                }
                else if (part == Part.Column && plan.Column != null)
                {
                    var emission = plan.Column.emission;
                    emission.enabled = false;
                }
            }
            catch (Exception) { }
        }

        /// <summary>How high a part is by now: it rises towards its full height, held back at the
        /// start by the delay, so it leaves slowly, then slows again as it nears the top.</summary>
        internal static float Lift(float seconds, float height, float time, float delay, float tau)
        {
            // A zero, negative or NaN time, rise time or time scale means no lift at all.
            if (!(seconds > 0f) || !(time > 0f) || !(tau > 0f)) return 0f;
            float x = seconds / tau;
            // For x much smaller than the delay, q ≈ x² / (2·delay), a slow start. Well after it,
            // q ≈ x − delay, so the rise runs one delay late.
            float q = delay > 0f ? x - delay * (1f - Mathf.Exp(-x / delay)) : x;
            // For example, height 100, time 2 and q = 2 gives 100 · (1 − e^-1) ≈ 63 m.
            return height * (1f - Mathf.Exp(-q / time));
        }

        private void Rise()
        {
            if (plan.Fireball == null) return;
            // Local position: the fireball rises relative to the rig, not the world.
            plan.Fireball.localPosition = new Vector3(0f, plan.RiseFrom + Lift(age, plan.RiseHeight, plan.RiseSeconds, plan.RiseDelay, plan.Tau), 0f);
        }

        private void Lights()
        {
            var flash = plan.Flash;
            if (flash != null)
            {
                float level = plan.FlashPeak * ImpactFlash.Level(age, plan.Gentle);
                bool on = level > LightOff || age < 0.3f;
                // Intensity is only written while lit, so a light switched off keeps its last
                // value.
                if (on) flash.intensity = level;
                if (flash.enabled != on) flash.enabled = on;
            }

            var glow = plan.Glow;
            if (glow != null)
            {
                // A light on its own curve, separate from the one on screen.
                float t = Mathf.Exp(-age / Mathf.Max(0.1f, plan.GlowSeconds));
                // Ramps in over 0.05 s, then decays: at age = GlowSeconds, t ≈ 0.37. The colour
                // cools towards orange as t falls.
                float eased = plan.GlowPeak * Mathf.Clamp01(age / 0.05f) * t;
                bool on = eased > LightOff || age < 0.3f;

                if (on)
                {
                    glow.intensity = eased;
                    glow.color = Color.Lerp(GlowCool, GlowHot, t);
                }

                if (glow.enabled != on) glow.enabled = on;
            }
        }

        private void Column()
        {
            var column = plan.Column;
            // Once shut the column is never reopened.
            if (column == null || columnShut) return;

            if (!columnOpen && age >= plan.ColumnFrom)
            {
                columnOpen = true;
                var emission = column.emission;
                emission.enabled = true;
            }

            // If ColumnUntil is not after ColumnFrom, the column opens and shuts in the same
            // frame.
            if (columnOpen && age >= plan.ColumnUntil)
            {
                columnShut = true;
                var emission = column.emission;
                emission.enabled = false;
            }
        }

        private void Ring()
        {
            var ring = plan.Ring;
            if (ring == null || ringDone) return;

            // The front only ever moves out, and never past the ring's end.
            float front = Mathf.Min(plan.RingEnd, ShockFront.Radius(age, plan.Radius, plan.ShockSpeed));
            if (front > ringLast)
            {
                // The dust owed grows with the area the front has swept, thinned with distance.
                float mid = 0.5f * (front + ringLast);
                // The area of the annulus just swept. From 40 m to 50 m that is π(2500 − 1600) ≈
                // 2827 m².
                float area = Mathf.PI * (front * front - ringLast * ringLast);
                ringOwed += area * Strength(mid) * plan.RingPerSquareMetre;
                ringLast = front;
            }

            // At most 16 puffs a frame; the rest, and any fraction, stays owed for later frames.
            int puff = Mathf.Min(RingPuffsPerFrame, (int)ringOwed);
            if (puff > 0)
            {
                ringOwed -= puff;
                float alpha = 0.55f * Mathf.Sqrt(Strength(front));
                for (int i = 0; i < puff; i++) LayPuff(ring, front, alpha);
            }

            // Less than one puff still owed is dropped once the front has stopped.
            if (front >= plan.RingEnd && ringOwed < 1f) ringDone = true;
        }

        /// <summary>How much of the blast is left at a distance: 1 within the blast's radius,
        /// falling with (r0/d)^{3/2} beyond.</summary>
        private float Strength(float distance)
        {
            // A zero or negative radius means no fall-off at all.
            if (distance <= plan.Radius || plan.Radius <= 0f) return 1f;
            float atten = plan.Radius / distance;
            // For example, radius 40 at 160 m gives 0.25^1.5 = 0.125.
            return atten * Mathf.Sqrt(atten);
        }

        private void LayPuff(ParticleSystem ring, float front, float alpha)
        {
            // The golden-angle step, from the random starting turn.
            float angle = ringTurn + ringIndex * GoldenAngle;
            ringIndex++;
            var away = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            float size = plan.RingWidth * Mathf.Lerp(0.7f, 1f, UnityEngine.Random.value);

            // At or just behind the front, never beyond it.
            Vector3 pos = plan.Point + away * Mathf.Max(0f, front - UnityEngine.Random.value * 0.3f * size);
            float floor = plan.Point.y;
            // The ray starts 60 m above the impact height and reaches 60 m below it.
            if (Physics.Raycast(new Vector3(pos.x, plan.Point.y + RingProbe, pos.z), Vector3.down,
                    out var hit, 120f, terrainMask, QueryTriggerInteraction.Ignore))
            {
                floor = hit.point.y;
            }

            // A puff never lies below the water surface, and its centre is lifted a fifth of its
            // size so it does not sink into the ground.
            pos.y = Mathf.Max(floor, plan.WaterLevel) + 0.2f * size;

            // One random value sets both colour and life: the darkest puffs live 0.8 of RingLife,
            // the palest 1.05.
            float mix = UnityEngine.Random.value;
            var color = Color.Lerp(RingDark, RingLight, mix);
            color.a = alpha;

            var emit = new ParticleSystem.EmitParams
            {
                position = pos,
                velocity = away * plan.RingDrift + Vector3.up * (0.2f * plan.RingDrift),
                startSize = size,
                startLifetime = plan.RingLife * Mathf.Lerp(0.8f, 1.05f, mix),
                startColor = color,
            };
            ring.Emit(emit, 1);
        }

        /// <summary>The shake: a tremor before the shock arrives, a jolt when it does, and a rumble
        /// fading after.</summary>
        private void Shake()
        {
            if (!(plan.ShakeScale > 0f) || Time.deltaTime <= 0f) return;

            // Before the shock arrives, the tremor comes up over the first 60% of the wait.
            float split;
            if (age < plan.Arrival)
            {
                // With an arrival at 5 s the tremor is full at 3 s. The 0.05 s floor keeps an
                // arrival of 0 from dividing by zero.
                split = plan.Tremor * Mathf.Clamp01(age / Mathf.Max(0.05f, 0.6f * plan.Arrival));
            }
            else
            {
                if (!jolted)
                {
                    // The jolt itself, once, at the moment the shock arrives.
                    jolted = true;
                    // Sent once, whatever the rumble does afterwards.
                    FxLocal.ShakeTo(plan.Jolt * plan.ShakeScale, 0f, false);
                }

                // The rumble falls in a straight line. With RumbleFrom 1, a fade of 0.5 per second
                // and GroundTau 2, it reaches 0 four seconds after arrival.
                split = plan.RumbleFrom - plan.RumbleFadePerSecond * (age - plan.Arrival) / plan.GroundTau;
            }

            split *= plan.ShakeScale;
            // A value below the light cutoff, or NaN, sends no shake, so the rumble simply stops
            // once it has faded.
            if (!(split > LightOff)) return;

            FxLocal.ShakeTo(split, plan.ShakeCarrier, true);
        }
    }
}
