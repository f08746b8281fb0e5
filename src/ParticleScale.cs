using UnityEngine;

namespace WeaponsOfMassDestruction
{
	/// <summary>
	/// Scales a particle system together with everything Unity would otherwise
	/// leave behind when only the transform is scaled: emitter size, velocities,
	/// sizes and gravity.
	///
	/// Unity particles are authored at a fixed world size. Scaling the emitter
	/// transform alone shrinks or grows the *emitter*, but the sprites, shards
	/// and rings it spawns keep their full size because they are world space
	/// simulations.
	/// </summary>
	public static class ParticleScale
	{
		/// <summary>Multiplies positions and sizes; returns the number of particle systems found.</summary>
		public static int ApplyAll(GameObject root, float size, float slow = 1f)
		{
			if (root == null) return 0;
			// Zero, negative, NaN and infinite sizes become 1 so that nothing is scaled; NaN fails
			// the > test.
			if (!(size > 0f) || float.IsInfinity(size)) size = 1f;

			// Child objects sit at local offsets from the emitter, so they are
			// moved too; otherwise a shrunken effect would still spread out
			// over the original distances.
			var origin = root.transform;
			// The true argument includes inactive children, so objects enabled later are already
			// scaled.
			foreach (var t in root.GetComponentsInChildren<Transform>(true))
			{
				// The root keeps its own position, so the effect stays where it was placed and
				// only its children move relative to it.
				if (t != null && t != origin) t.localPosition *= size;
			}

			var systems = root.GetComponentsInChildren<ParticleSystem>(true);
			foreach (var s in systems)
			{
				if (s != null) Apply(s, size, slow);
			}

			var lights = root.GetComponentsInChildren<Light>(true);
			foreach (var l in lights)
			{
				if (l != null) l.range *= size;
			}

			return systems.Length;
		}

		/// <summary>
		/// Scales one system. <paramref name="slow"/> divides the simulation
		/// speed, so slomo lingers as well as looking wider.
		/// </summary>
		public static void Apply(ParticleSystem system, float size, float slow = 1f)
		{
			// Unlike ApplyAll, an invalid size leaves the system untouched instead of falling back
			// to 1.
			if (system == null || !(size > 0f) || float.IsInfinity(size)) return;
			var main = system.main;

			// Start speed and gravity are scaled by the same factor as the size, so particles
			// cover distances in proportion to their size.
			ScaleSize(system, size);
			main.startSpeed = Times(main.startSpeed, size);
			main.gravityModifier = Times(main.gravityModifier, size);
			// A slow of 1 is skipped, and so are non-positive and infinite values, so that
			// simulationSpeed is never divided by them.
			if (slow > 0f && !float.IsInfinity(slow) && !Mathf.Approximately(slow, 1f))
			{
				main.simulationSpeed /= slow;
			}

			var shape = system.shape;
			if (shape.enabled)
			{
				shape.scale *= size;
				// The shape offset is scaled along with its extent so the emitting volume keeps
				// its place relative to the emitter.
				shape.position *= size;
			}

			var emission = system.emission;
			// Particles per metre travelled: a quarter-size body moving at the
			// same speed crosses the same distance in a quarter of the time, so
			// without compensation it emits a quarter as much as an object the
			// same size as the original body.
			emission.rateOverDistance = Times(emission.rateOverDistance, 1f / size);

			var velocity = system.velocityOverLifetime;
			if (velocity.enabled)
			{
				velocity.x = Times(velocity.x, size);
				velocity.y = Times(velocity.y, size);
				velocity.z = Times(velocity.z, size);
				velocity.radial = Times(velocity.radial, size);
				velocity.orbitalOffsetX = Times(velocity.orbitalOffsetX, size);
				velocity.orbitalOffsetY = Times(velocity.orbitalOffsetY, size);
				velocity.orbitalOffsetZ = Times(velocity.orbitalOffsetZ, size);
			}

			var force = system.forceOverLifetime;
			if (force.enabled)
			{
				force.x = Times(force.x, size);
				force.y = Times(force.y, size);
				force.z = Times(force.z, size);
			}

			var limit = system.limitVelocityOverLifetime;
			if (limit.enabled)
			{
				if (limit.separateAxes)
				{
					limit.limitX = Times(limit.limitX, size);
					limit.limitY = Times(limit.limitY, size);
					limit.limitZ = Times(limit.limitZ, size);
				}
				else limit.limit = Times(limit.limit, size);
				// Drag takes the scaled value from DragFactor, which depends on what it is
				// multiplied by.
				limit.drag = Times(limit.drag, DragFactor(limit.multiplyDragByParticleSize, limit.multiplyDragByParticleVelocity, size));
			}

			var noise = system.noise;
			if (noise.enabled)
			{
				if (noise.separateAxes)
				{
					noise.strengthX = Times(noise.strengthX, size);
					noise.strengthY = Times(noise.strengthY, size);
					noise.strengthZ = Times(noise.strengthZ, size);
				}
				else noise.strength = Times(noise.strength, size);
				// A shard the same size as the original body should undulate at
				// the same rate, not once for every few millimetres of travel.
				noise.frequency /= size;
			}

			var sizeBySpeed = system.sizeBySpeed;
			// Speed ranges are in world units per second, so they follow the scaled velocities or
			// these modules would trigger at different points.
			if (sizeBySpeed.enabled) sizeBySpeed.range *= size;

			var colorBySpeed = system.colorBySpeed;
			if (colorBySpeed.enabled) colorBySpeed.range *= size;

			var rotationBySpeed = system.rotationBySpeed;
			if (rotationBySpeed.enabled) rotationBySpeed.range *= size;

			var trails = system.trails;
			if (trails.enabled)
			{
				// Trail vertex spacing follows size so a smaller trail keeps the same number of
				// segments along its length.
				trails.minVertexDistance *= size;
				// When sizeAffectsWidth is on, the width already follows the scaled particle size,
				// so it is not multiplied again.
				if (!trails.sizeAffectsWidth) trails.widthOverTrail = Times(trails.widthOverTrail, size);
			}

			var lights = system.lights;
			if (lights.enabled) lights.rangeMultiplier *= size;
		}

		/// <summary>
		/// Size × <paramref name="factor"/>, matching layout when Start Size Separate is on.
		/// </summary>
		public static void ScaleSize(ParticleSystem system, float factor)
		{
			if (system == null) return;
			var main = system.main;
			if (main.startSize3D)
			{
				main.startSizeX = Times(main.startSizeX, factor);
				main.startSizeY = Times(main.startSizeY, factor);
				main.startSizeZ = Times(main.startSizeZ, factor);
			}
			else
			{
				main.startSize = Times(main.startSize, factor);
			}
		}

		/// <summary>
		/// Largest possible start size; for 3D start sizes this is the largest axis.
		/// </summary>
		public static float MaxStartSize(ParticleSystem system)
		{
			if (system == null) return 0f;
			var main = system.main;
			// Each axis is taken on its own, so a system with 3D start size reports its widest
			// axis.
			if (!main.startSize3D) return Max(main.startSize);
			return Mathf.Max(Max(main.startSizeX), Mathf.Max(Max(main.startSizeY), Max(main.startSizeZ)));
		}

		/// <summary>
		/// Upper bound on particles alive at an instant: everything every emission
		/// burst can produce while it is firing at once, plus the steady rate over
		/// the longest life a particle can have.
		///
		/// This is a ceiling rather than a measurement, which is what a capacity
		/// needs. Measuring the running count instead would oscillate - it falls
		/// to near zero between emissions and every strike near the ceiling would
		/// then recycle across the rest of the effect's life. The ceiling is
		/// reached whenever an emission repeats faster than a particle lives,
		/// which is the case that clips in practice.
		///
		/// Subemitters are not counted because they are authored at fractions of
		/// the parent; a caller that needs them should grow the result.
		/// </summary>
		public static int PeakCount(ParticleSystem system)
		{
			if (system == null) return 0;
			var main = system.main;
			var emission = system.emission;
			// A disabled emission module spawns nothing, so its bursts are not counted.
			if (!emission.enabled) return 0;

			float life = Mathf.Max(0f, Max(main.startLifetime));
			float count = 0f;

			int bursts = emission.burstCount;
			for (int i = 0; i < bursts; i++)
			{
				var burst = emission.GetBurst(i);
				// While a burst is still repeating it contributes every one of its
				// cycles at once, up to the longest life.
				float cycles = 1f;
				// A near-zero interval is treated as a single firing so the division stays finite.
				if (burst.cycleCount != 1 && burst.repeatInterval > 0.0001f)
				{
					// Counts the repeats that fire within one particle life, or within one
					// duration if that is shorter; for life 2, duration 5 and interval 0.5 this
					// gives floor(2 / 0.5) + 1 = 5 cycles.
					float fits = Mathf.Floor(Mathf.Min(life, main.duration) / burst.repeatInterval) + 1f;
					// A cycleCount above 1 caps the result; any other value takes the fitted
					// count.
					cycles = burst.cycleCount > 1 ? Mathf.Min(burst.cycleCount, fits) : fits;
				}
				count += Max(burst.count) * cycles;
			}

			// A looping system keeps emitting for the whole life; a one-shot stops after its
			// duration.
			count += Max(emission.rateOverTime) * (main.loop ? life : Mathf.Min(life, main.duration));

			// The module's own ceiling still applies to what the renderer holds.
			if (main.maxParticles > 0) count = Mathf.Min(count, main.maxParticles);

			return Mathf.CeilToInt(count);
		}

		public static ParticleSystem.MinMaxCurve Times(ParticleSystem.MinMaxCurve curve, float factor)
		{
			switch (curve.mode)
			{
				case ParticleSystemCurveMode.Constant:
					curve.constant *= factor;
					break;
				case ParticleSystemCurveMode.TwoConstants:
					curve.constantMin *= factor;
					curve.constantMax *= factor;
					break;
				default:
					// Curves are scaled through their multiplier, so their shape
					// over the particle's life is kept.
					curve.curveMultiplier *= factor;
					break;
			}
			// MinMaxCurve is a struct, so the caller must assign the returned value back to the
			// module.
			return curve;
		}

		public static float Max(ParticleSystem.MinMaxCurve curve)
		{
			switch (curve.mode)
			{
				case ParticleSystemCurveMode.Constant: return curve.constant;
				case ParticleSystemCurveMode.TwoConstants: return Mathf.Max(curve.constantMin, curve.constantMax);
				// For curve modes this takes the magnitude of the multiplier, while the constant
				// modes return signed values.
				default: return Mathf.Abs(curve.curveMultiplier);
			}
		}

		/// <summary>
		/// Factor for the drag, depending on whether it is multiplied by the
		/// particle's size and/or velocity.
		/// </summary>
		private static float DragFactor(bool bySize, bool bySpeed, float size)
		{
			// With both flags set, drag grows with size and with velocity, and both scale with the
			// effect, so the factor is the inverse cube; for size 0.5 that is 8.
			if (bySize && bySpeed) return 1f / (size * size * size);
			if (!bySize && !bySpeed) return size;
			// One flag alone cancels one power of size: for size 0.5 the factor is 2. With neither
			// flag set, drag scales with size like the other accelerations.
			return 1f / size;
		}
	}
}
