using System;
using BepInEx.Logging;
using UnityEngine;

namespace WeaponsOfMassDestruction {
	/// <summary>
	/// The rocket's exhaust: the flame jet taken from the fader's fire breath and recoloured, the
	/// nozzle glow, a light, the smoke trail, and the engine, dive roar and whistle sounds - all
	/// driven by the throttle and the flight phase the rocket reports.
	/// </summary>
	public sealed class Plume : MonoBehaviour {
		const float NozzleRadiusPerLength = 0.08F;
		const float FlameLengthPerLength = 1.5F;
		const float FlameWidthInNozzles = 2.3F;

		const float IdleLength = 0.25F;
		const float IdleWidth = 0.4F;

		const float JetLife = 0.34F;
		const float JetRate = 90F;
		const float JetStretch = 1.6F;
		const int JetCap = 240;

		const float BallInNozzles = 1.5F;
		const float BallRate = 30F;
		const int BallCap = 60;

		const float CoreMidwayAt = 0.48F;
		const float FlameBrightness = 0.7F;

		const float GasGreenAt = 0.25F;
		const float GasGreenUntil = 0.42F;
		const float GasOrangeFrom = 0.6F;

		const float GlowIntensity = 2.6F;
		const float GlowRangePerLength = 3.5F;
		const float GlowClear = 0.6F;

		const float RoarFullWithin = 30F;
		const float RoarCarries = 900F;
		const float RoarOverlap = 0.35F;
		const float RoarPitchLow = 0.78F;
		const float RoarPitchHigh = 0.84F;
		const float RoarGainAtFull = 0.667F;
		const float DiveRoarFadeIn = 0.25F;

		const float EngineRumbleGain = 0.9F;
		const float EngineRumblePitchLow = 0.9F;
		const float EngineRumblePitchHigh = 1.25F;
		const float EngineRushGain = 0.55F;
		const float EngineRushPitchLow = 0.5F;
		const float EngineRushPitchHigh = 0.75F;
		const float EngineFadeIn = 0.3F;

		const float ProbeEvery = 0.1F;
		const float ProbeBack = 1.5F;
		const float ReleaseLimit = 2.5F;

		const int CutPuffs = 12;
		const float CutPuffWidth = 1F;
		const int RelightPuffs = 8;
		const float RelightPuffWidth = 0.8F;
		const int FlashFlames = 16;
		const float FlashWidthInFlames = 2.2F;
		const float FlashSeconds = 0.45F;
		const float FlashLight = 3F;

		const float WhistleFromSpeed = 20F;
		const float WhistleFullSpeed = 90F;
		const float WhistleGainLow = 0.12F;
		const float WhistlePitchLow = 0.85F;
		const float WhistlePitchHigh = 1.9F;
		const float WhistleFadeIn = 0.25F;
		const float WhistleFullWithin = 40F;
		const float WhistleCarries = 900F;

		static readonly Color CoreAtNozzle = new Color(2.67F, 2.19F, 1.42F);
		static readonly Color CoreMidway = new Color(1.68F, 1.03F, 0F);
		static readonly Color CoreAtTip = new Color(0.25F, 0.16F, 0F);

		static readonly Color RimAtNozzle = new Color(2F, 0F, 0F);
		static readonly Color RimAtTip = new Color(1F, 0.3F, 0F);

		static readonly Color GlowColor = new Color(1F, 0.62F, 0.26F);

		static readonly Color GasCoreAtNozzle = new Color(1.1F, 2.6F, 0.7F);
		static readonly Color GasCoreGreen = new Color(0.4F, 1.9F, 0.3F);
		static readonly Color GasCoreLastGreen = new Color(0.4F, 1.8F, 0.25F);
		static readonly Color GasCoreOrange = new Color(2.5F, 1.6F, 0.1F);
		static readonly Color GasCoreAtTip = new Color(0.6F, 0.28F, 0F);

		static readonly Color GasRimAtNozzle = new Color(0.15F, 1.2F, 0.08F);
		static readonly Color GasRimLastGreen = new Color(0.15F, 1F, 0.05F);
		static readonly Color GasRimOrange = new Color(2.2F, 1F, 0F);
		static readonly Color GasRimAtTip = new Color(0.9F, 0.28F, 0F);

		static readonly Color GasGlowCoreYoung = new Color(1.1F, 2.6F, 0.7F);
		static readonly Color GasGlowCoreOld = new Color(0.3F, 1.2F, 0.2F);
		static readonly Color GasGlowRimYoung = new Color(0.15F, 1.3F, 0.08F);
		static readonly Color GasGlowRimOld = new Color(0.1F, 0.6F, 0.05F);
		static readonly Color GasLightColor = new Color(0.55F, 1F, 0.35F);

		static readonly Color CutPuffDark = new Color(0.5F, 0.49F, 0.48F, 0.9F);
		static readonly Color CutPuffLight = new Color(0.68F, 0.67F, 0.66F, 0.92F);
		static readonly Color RelightPuffDark = new Color(0.86F, 0.84F, 0.8F, 0.85F);
		static readonly Color RelightPuffLight = new Color(1F, 0.98F, 0.94F, 0.9F);

		/// <summary>Below this throttle a pending engine cut counts as done, and a descent begun
		/// below it relights the engine.</summary>
		const float EngineTurnedDown = 0.9F;

		static int groundMask;

		PlumeLook look;
		float padClearance;
		float throttle;
		bool failed;
		bool released;
		float killTime;
		float releasedAt;

		ParticleSystem jet;
		ParticleSystem ball;
		float jetSpeedMax;
		float jetSizeMax;
		float ballSizeMax;
		float flameLength;
		float nozzleRadius;

		Light glow;
		Transform glowTransform;
		float glowRest;

		PlumeTrail trail;
		float trailTimes = 1F;
		/// <summary>A stack's own hang time for the trail; negative when the setting decides it.</summary>
		float trailSeconds = -1F;
		/// <summary>Where the trail is measured from, when that is not where the plume was attached.</summary>
		Vector3? trailFrom;

		/// <summary>Keeps the full trail of the climb through the coast over the top of the arc,
		/// rather than the thin coast trail: a barrel of a stack leaves one.</summary>
		public bool FullTrailOverTheTop { get; set; }

		GameObject roarPrefab;
		Sound roar;
		float nextRoarCheck;
		int roarsPlayed;
		bool wasDive;
		float diveFrom;
		bool diveRoarHeard;

		GameObject rumblePrefab;
		Sound engineRumble;
		Sound engineRush;
		bool rumbleTried;
		bool rushTried;
		int engineLoops;

		float nextProbe;
		bool hasGround;
		Vector3 groundPoint;
		bool ignited;
		float ignitedAt;
		bool washSeen;
		float peakThrottle;
		bool hasPhase;
		FlightPhase phase;
		float speed;
		bool cutSeen;
		bool relightSeen;
		bool cutPending;

		/// <summary>
		/// -1 never matches a real throttle, so the first Tick always applies the emitters.
		/// </summary>
		float applied = -1F;

		struct Sound {
			public GameObject Object;
			public ZSFX Sfx;
			public AudioSource Source;
			public float Born;
			public float FadeFrom;
			public float DieAt;
			public float Gain;
		}

		readonly Sound[] fading = new Sound[6];
		float groundDistance = float.PositiveInfinity;
		Vector3 groundNormal = Vector3.up;
		int drivenFrame = -1;
		float flashFrom = float.NegativeInfinity;
		float washReach = 10F;

		// --- the whistle that marks the descent -------------------------------------------------

		GameObject whistlePrefab;
		Sound whistle;
		bool whistleTried;
		int whistlesPlayed;

		/// <summary>Attach the plume to the rocket's nozzle.  <paramref name="nozzle"/> is the body's top
		/// centre transform; the plume parents itself to it and resets its own scale (the body is scaled,
		/// and a child of a scaled body would otherwise be scaled twice).  The smoke trail hangs
		/// <paramref name="trailTimes"/> times the TrailSeconds setting; at 0 there is no trail.</summary>
		public static Plume Attach(Transform nozzle, float rocketLength, float trailTimes) {
			return Attach(nozzle, rocketLength, trailTimes, -1F, null, 0F, null);
		}

		/// <summary>Attach the plume of a barrel of a stack, whose smoke trail hangs
		/// <paramref name="trailSeconds"/> s whatever the TrailSeconds setting.</summary>
		public static Plume AttachStack(Transform nozzle, float rocketLength, float trailSeconds) {
			return Attach(nozzle, rocketLength, 1F, trailSeconds, null, 0F, null);
		}

		/// <summary>Attach the plume to a nozzle that is no bench-built rocket's: the flame's colours and
		/// the nozzle's height above the ground it lands on are given, and the trail's puffs grow with
		/// the distance from <paramref name="spot"/>, where it is watched from, rather than from where
		/// the plume was attached.</summary>
		public static Plume AttachWith(Transform nozzle, float rocketLength, float trailTimes, PlumeLook look,
			float padClearance, Vector3 spot) {
			return Attach(nozzle, rocketLength, trailTimes, -1F, look, padClearance, spot);
		}

		static Plume Attach(Transform nozzle, float rocketLength, float trailTimes, float trailSeconds,
			PlumeLook? look, float padClearance, Vector3? spot) {
			var go = new GameObject("WMD_Plume");
			var plume = go.AddComponent<Plume>();
			plume.trailTimes = trailTimes;
			plume.trailSeconds = trailSeconds;
			plume.trailFrom = spot;
			try {
				if (nozzle != null) {
					// Parented without keeping world position, so the plume sits exactly at the
					// nozzle.
					go.transform.SetParent(nozzle, false);
					// the body's uniform scale, divided back out, so `go` sits at the nozzle at world
					// scale 1 whatever the rocket's own diameter and length were
					var s = nozzle.lossyScale;
					// A near-zero scale axis is skipped to avoid dividing by it; the plume then
					// keeps the inherited scale.
					if (Mathf.Abs(s.x) > 0.0001F && Mathf.Abs(s.y) > 0.0001F && Mathf.Abs(s.z) > 0.0001F) {
						go.transform.localScale = new Vector3(1F / s.x, 1F / s.y, 1F / s.z);
					}
					// which bench built it decides the flame's colours, and how far above the pad the
					// nozzle stands
					var model = nozzle.parent != null ? nozzle.parent.GetComponent<RocketModel>() : null;
					if (model != null) {
						plume.look = model.Flame;
						plume.padClearance = model.NozzleAbovePad;
					}
				}
				if (look.HasValue) {
					plume.look = look.Value;
					plume.padClearance = padClearance;
				}
				plume.Build(nozzle != null, rocketLength);
			} catch (Exception e) {
				// A failure while building still returns the plume, switched off, so the caller
				// can drive and release it as normal.
				plume.Fail("building it", e);
			}
			return plume;
		}

		public void SetThrottle(float throttle) {
			// NaN is taken as off; anything else is clamped to 0..1.
			this.throttle = float.IsNaN(throttle) ? 0F : Mathf.Clamp01(throttle);
		}

		/// <summary>Drive the flame: <paramref name="throttle"/> from 0 (off) to 1 (full burn), the
		/// phase the rocket is in, and its speed in m/s.  A change of phase marks an engine cut
		/// (into the coast) or a relight (into the descent).</summary>
		public void Drive(float throttle, FlightPhase phase, float speed) {
			// `this == null` catches a destroyed component that a caller still holds; Unity's
			// overloaded equality makes it true after Destroy.
			if (released || failed || this == null) {
				return;
			}
			try {
				var was = this.throttle;
				SetThrottle(throttle);
				this.speed = FxLocal.IsFinite(speed) && speed > 0F ? speed : 0F;
				var prev = this.phase;
				// The first phase ever reported only sets the baseline; it never counts as a cut
				// or a relight.
				var changed = hasPhase && phase != prev;
				hasPhase = true;
				this.phase = phase;
				drivenFrame = Time.frameCount;
				var now = Time.time;
				Tick(now);
				if (changed) {
					// Phases are compared by order, so this relies on the enum listing the burning
					// phases before Coast and Coast before Descent.
					if (phase == FlightPhase.Coast && prev < FlightPhase.Coast) {
						cutPending = true;
					} else if (phase == FlightPhase.Descent && prev < FlightPhase.Descent) {
						cutPending = false;
						// A descent straight from a burning phase, or one entered with the
						// throttle already down, is a relight; a coast left at high throttle is
						// not, since the engine never went out.
						if (prev < FlightPhase.Coast || was < EngineTurnedDown) {
							Relight(now);
						}
					}
				}
				// the cut is marked when the coast begins and reported once the throttle has
				// actually come down
				if (cutPending && phase == FlightPhase.Coast && this.throttle < EngineTurnedDown) {
					cutPending = false;
					EngineCut();
				}
			} catch (Exception e) {
				Fail("its per-frame update", e);
			}
		}

		/// <summary>Let go of the effect: the flame cuts out, the emitters are unparented from the rocket
		/// so their particles finish where they are, the trail is finished and the sounds fade out.
		/// Safe to call more than once.</summary>
		public void Release() {
			if (released) {
				return;
			}
			released = true;
			throttle = 0F;
			if (this == null) {
				return;
			}
			try {
				releasedAt = Time.time;
				// Whatever is still alive is destroyed 2.5 s after release at the latest.
				killTime = releasedAt + ReleaseLimit;
				ApplyThrottle(0F);
				// Unparenting with world position kept leaves the local-space particles where the
				// rocket let go of them.
				transform.SetParent(null, true);
				if (trail != null) {
					trail.Finish();
				}
				Retire(ref roar, IdleWidth, IdleWidth, releasedAt);
				Retire(ref whistle, WhistleFadeIn, WhistleFadeIn, releasedAt);
				Retire(ref engineRumble, IdleWidth, IdleWidth, releasedAt);
				Retire(ref engineRush, IdleWidth, IdleWidth, releasedAt);
				WeaponsOfMassDestructionPlugin.Log?.LogInfo("[Plume] released" + (ignited
					? " " + FxLocal.Num(releasedAt - ignitedAt, 1) + " s after ignition"
					: " before ignition") + ": peak throttle " + FxLocal.Num(peakThrottle, 2)
					+ ", engine loops started " + engineLoops
					+ ", dragon roar in the dive " + (diveRoarHeard ? "heard" : "not heard")
					+ " (" + roarsPlayed + " clip(s) run), ground wash " + (washSeen ? "seen" : "not seen")
					+ ", engine cut " + (cutSeen ? "seen" : "not seen")
					+ ", relight " + (relightSeen ? "seen" : "not seen")
					+ ", whistle " + (whistlesPlayed > 0 ? "played" : "not played")
					+ (trail != null
						? ", trail " + trail.PeakAlive + " of at most " + PlumeTrail.SmokeCap
							+ " puffs + " + trail.PuffsThrown
							+ " in the cut and relight balls, hangs " + FxLocal.Num(trail.Life, 1) + " s"
						: ", no trail")
					+ (hasPhase ? "" : " (never driven with a phase: no cut, relight or whistle)"));
			} catch (Exception e) {
				Fail(nameof(Release), e);
			}
		}

		// --- building ----------------------------------------------------------------------------

		void Build(bool hasNozzle, float rocketLength) {
			var plumeScale = Settings.PlumeScale != null ? Settings.PlumeScale.Value : 1F;
			if (!FxLocal.IsFinite(plumeScale) || plumeScale <= 0F) {
				plumeScale = 1F;
			}
			// Lengths outside 1..60 m are clamped, and a missing, non-finite or tiny length falls
			// back to 6 m.
			var length = FxLocal.IsFinite(rocketLength) && rocketLength > 0.1F
				? Mathf.Clamp(rocketLength, 1F, 60F)
				: 6F;
			var size = length * plumeScale;

			// For a 6 m rocket at scale 1: nozzle radius 0.48 m, flame 9 m, wash reach 13.7 m, jet
			// particles up to 2.2 m wide, launched at 26.5 m/s so the longest-lived ones reach the
			// flame's length.
			nozzleRadius = NozzleRadiusPerLength * size;
			flameLength = FlameLengthPerLength * size;
			washReach = flameLength * 1.3F + 2F;

			jetSizeMax = FlameWidthInNozzles * 2F * nozzleRadius;
			jetSpeedMax = flameLength / JetLife;
			ballSizeMax = BallInNozzles * 2F * nozzleRadius;

			if (groundMask == 0) {
				// The mask is built once and shared by every plume, since it is static.
				groundMask = LayerMask.GetMask(new[] { "terrain", "Default", "static_solid", "piece" });
			}

			var source = BuildFlame();

			// the smoke rides the jet, so it is built after that is
			var smoke = "smoke=none, ground wash=none";
			try {
				// no trail at all for a plume whose trail hangs for no time
				trail = trailTimes > 0F
					? PlumeTrail.Create(this, FlameSource.Smoke(), jet, size, nozzleRadius, trailTimes, trailSeconds,
						trailFrom ?? transform.position)
					: null;
				if (trail != null) {
					smoke = trail.Describe();
				}
			} catch (Exception e) {
				WeaponsOfMassDestructionPlugin.Log?.LogWarning("[Plume] the smoke trail could not be built: "
					+ e.GetType().Name + ": " + e.Message);
			}

			BuildGlow(size);

			roarPrefab = FlameSource.Roar();
			whistlePrefab = FlameSource.Whistle();
			rumblePrefab = FlameSource.Rumble();

			WeaponsOfMassDestructionPlugin.Log?.LogInfo("[Plume] ready: source=" + source
							  + ", colours=" + (look == PlumeLook.TrollGas
								  ? "the troll's (green, burning out orange)"
								  : "engine fire")
							  + ", " + smoke
							  + ", light=" + (glow != null ? "on" : "none")
							  + ", engine=" + (rumblePrefab != null
								  ? FlameSource.RumbleName
								  : "no rumble")
								+ " + "
								+ (whistlePrefab != null ? "rush" : "no rush")
							  + ", dive roar=" + (roarPrefab != null ? "sfx_fader_firebreath_out" : "none")
							  + ", whistle=" + (whistlePrefab != null ? FlameSource.WhistleName : "none")
							  + ", flame " + FxLocal.Num(flameLength, 1) + " m long x "
							  + FxLocal.Num(jetSizeMax, 1) + " m wide for a "
							  + FxLocal.Num(length, 1) + " m rocket, scale=" + FxLocal.Num(plumeScale, 2)
							  + (hasNozzle ? "" : " (NO NOZZLE was given: the plume is not attached to anything)"));
		}

		string BuildFlame() {
			var prefab = FlameSource.Flame(out var where);
			if (prefab == null) {
				return "none (" + where + ")";
			}

			GameObject holder = null;
			try {
				holder = FxLocal.SpawnLocal(prefab, transform.position, transform.rotation, transform);
				if (holder == null) {
					return "none (it could not be cloned)";
				}
				holder.name = "WMD_PlumeFlame";

				FxLocal.Strip(holder, FxLocal.Keep.Nothing);

				var systems = holder.GetComponentsInChildren<ParticleSystem>(true);
				ParticleSystem jetBurst = null;
				ParticleSystem ballBurst = null;
				float bestLaunch = -1F;
				for (var i = 0; i < systems.Length; i++) {
					var ps = systems[i];
					if (ps == null) {
						continue;
					}
					ps.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
					var main = ps.main;
					main.playOnAwake = false;
					var custom = ps.customData;
					// coloured streams are what makes an emitter ours - the fader's own jets carry
					// none, and are silenced whole by being left unused
					if (!custom.enabled || custom.GetMode(ParticleSystemCustomData.Custom1) != ParticleSystemCustomDataMode.Color) {
						continue;
					}
					var shape = ps.shape;
					if (shape.enabled && IsCone(shape.shapeType)) {
						// Of several cone emitters, the one that throws its particles furthest,
						// speed times lifetime, is taken as the jet.
						var launch = ParticleScale.Max(main.startSpeed) * ParticleScale.Max(main.startLifetime);
						if (launch > bestLaunch) {
							bestLaunch = launch;
							jetBurst = ps;
						}
					} else if (ballBurst == null) {
						ballBurst = ps;
					}
				}

				if (jetBurst == null) {
					Destroy(holder);
					WeaponsOfMassDestructionPlugin.Log?.LogWarning("[Plume] 'fx_fader_firebreath' was found but holds no flame jet ("
					                       + systems.Length + " particle systems, none a cone with colour streams)"
					                       + ": the rocket flies without its flame");
					return "none (no jet inside the effect)";
				}

				// anything else that can emit would add its own plume to the jet, so it is cut off
				// whole and left where it spawned
				for (var i = 0; i < systems.Length; i++) {
					if (systems[i] != null && systems[i] != jetBurst && systems[i] != ballBurst) {
						Silence(systems[i]);
					}
				}

				// aim the flame the emitter points along: the emit direction is the shape's forward in
				// world space, turned into the holder's space, so the cone comes out along the rocket's
				// axis whatever the prefab's own orientation was
				var direction = jetBurst.transform.rotation * (Quaternion.Euler(jetBurst.shape.rotation) * Vector3.forward);
				var local = holder.transform.InverseTransformDirection(direction);
				if (local.sqrMagnitude > 0.0001F) {
					holder.transform.localRotation = Quaternion.FromToRotation(local.normalized, Vector3.forward);
				}

				var core = new Gradient();
				core.SetKeys(
					new[] {
						new GradientColorKey(CoreAtNozzle, 0F),
						new GradientColorKey(CoreMidway, CoreMidwayAt),
						new GradientColorKey(CoreAtTip, 1F)
					},
					new[] { new GradientAlphaKey(1F, 0F), new GradientAlphaKey(1F, 1F) });
				var rim = new Gradient();
				rim.SetKeys(
					new[] {
						new GradientColorKey(RimAtNozzle, 0F),
						new GradientColorKey(RimAtTip, 1F)
					},
					new[] { new GradientAlphaKey(1F, 0F), new GradientAlphaKey(1F, 1F) });
				var glowCore = core;
				var glowRim = rim;

				if (look == PlumeLook.TrollGas) {
					// the troll's gas: green at the nozzle, holding green up to a fixed point of the
					// particle's life, then orange cooling towards the tip; the rim burns out the same
					// way, and the nozzle glow is green
					var alphas = new[] { new GradientAlphaKey(1F, 0F), new GradientAlphaKey(1F, 1F) };
					core = new Gradient();
					core.SetKeys(
						new[] {
							new GradientColorKey(GasCoreAtNozzle, 0F),
							new GradientColorKey(GasCoreGreen, GasGreenAt),
							new GradientColorKey(GasCoreLastGreen, GasGreenUntil),
							new GradientColorKey(GasCoreOrange, GasOrangeFrom),
							new GradientColorKey(GasCoreAtTip, 1F)
						},
						alphas);
					rim = new Gradient();
					rim.SetKeys(
						new[] {
							new GradientColorKey(GasRimAtNozzle, 0F),
							new GradientColorKey(GasRimLastGreen, GasGreenUntil),
							new GradientColorKey(GasRimOrange, GasOrangeFrom),
							new GradientColorKey(GasRimAtTip, 1F)
						},
						alphas);
					glowCore = new Gradient();
					glowCore.SetKeys(
						new[] { new GradientColorKey(GasGlowCoreYoung, 0F), new GradientColorKey(GasGlowCoreOld, 1F) },
						alphas);
					glowRim = new Gradient();
					glowRim.SetKeys(
						new[] { new GradientColorKey(GasGlowRimYoung, 0F), new GradientColorKey(GasGlowRimOld, 1F) },
						alphas);
				}

				ConfigureJet(jetBurst, core, rim);
				jet = jetBurst;

				if (ballBurst != null) {
					ConfigureBall(ballBurst, glowCore, glowRim);
					ball = ballBurst;
				}

				jet.Play(false);
				if (ball != null) {
					ball.Play(false);
				}

				return "fx_fader_firebreath (via " + where + "), " + systems.Length + " particle systems, jet"
				       + (ball != null ? " + nozzle glow" : "") + " in use";
			} catch (Exception e) {
				if (holder != null) {
					Destroy(holder);
				}
				jet = null;
				ball = null;
				WeaponsOfMassDestructionPlugin.Log?.LogWarning("[Plume] the flame could not be set up, the rocket flies without it: "
				                       + e.GetType().Name + ": " + e.Message);
				return "none (setting it up failed)";
			}
		}

		void ConfigureJet(ParticleSystem system, Gradient core, Gradient rim) {
			var nozzleWidth = 2F * nozzleRadius;

			var main = system.main;
			main.simulationSpace = ParticleSystemSimulationSpace.Local;
			main.loop = true;
			main.prewarm = false;
			main.startDelay = 0F;
			main.stopAction = ParticleSystemStopAction.None;
			main.simulationSpeed = 1F;
			main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
			main.startLifetime = new ParticleSystem.MinMaxCurve(JetLife * 0.75F, JetLife);
			main.gravityModifier = 0F;
			main.startColor = new Color(FlameBrightness, FlameBrightness, FlameBrightness, 1F);
			main.maxParticles = JetCap;

			var emission = system.emission;
			emission.burstCount = 0;
			emission.rateOverTime = JetRate;
			emission.rateOverDistance = 0F;
			// Emission stays off until ApplyThrottle sees a burning throttle.
			emission.enabled = false;

			// a narrow cone with its base inside the nozzle
			var shape = system.shape;
			shape.angle = 3F;
			shape.radius = nozzleRadius * 0.3F;

			var stretch = system.limitVelocityOverLifetime;
			stretch.enabled = false;

			// every particle starts at the nozzle's width, opens out to full size and narrows a
			// little towards the tip
			var shrink = Mathf.Clamp(nozzleWidth / Mathf.Max(0.01F, jetSizeMax), 0.05F, 1F);
			var opening = new AnimationCurve(
				new Keyframe(0F, shrink),
				new Keyframe(0.35F, 1F),
				new Keyframe(1F, FlameBrightness)
			);
			for (var i = 0; i < opening.length; i++) {
				opening.SmoothTangents(i, 0F);
			}
			var size = system.sizeOverLifetime;
			size.enabled = true;
			size.separateAxes = false;
			size.size = new ParticleSystem.MinMaxCurve(1F, opening);

			// a particle fades in over the first stretch of its life, about the nozzle's width of
			// travel, and fades out towards the tip
			var grow = Mathf.Clamp(0.8F * nozzleWidth / Mathf.Max(0.1F, flameLength), 0.02F, 0.2F);
			var fade = new Gradient();
			fade.SetKeys(
				new[] { new GradientColorKey(Color.white, 0F), new GradientColorKey(Color.white, 1F) },
				new[] {
					new GradientAlphaKey(0F, 0F),
					new GradientAlphaKey(1F, grow),
					new GradientAlphaKey(0.85F, 0.6F),
					new GradientAlphaKey(0F, 1F)
				});
			var colour = system.colorOverLifetime;
			colour.enabled = true;
			colour.color = new ParticleSystem.MinMaxGradient(fade);

			// stretched particles get a fixed length rather than one that follows their speed
			var renderer = system.GetComponent<ParticleSystemRenderer>();
			if (renderer != null && renderer.renderMode == ParticleSystemRenderMode.Stretch) {
				renderer.velocityScale = 0F;
				renderer.lengthScale = JetStretch;
			}

			ApplyColors(system, core, rim);
		}

		void ConfigureBall(ParticleSystem system, Gradient core, Gradient rim) {
			var main = system.main;
			main.simulationSpace = ParticleSystemSimulationSpace.Local;
			main.loop = true;
			main.prewarm = false;
			main.startDelay = 0F;
			main.stopAction = ParticleSystemStopAction.None;
			main.simulationSpeed = 1F;
			main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
			// The glow's lifetime is cut to 0.4 of the prefab's own.
			main.startLifetime = ParticleScale.Times(main.startLifetime, IdleWidth);
			main.startColor = new Color(FlameBrightness, FlameBrightness, FlameBrightness, 1F);
			main.maxParticles = BallCap;

			var emission = system.emission;
			emission.burstCount = 0;
			emission.rateOverTime = BallRate;
			emission.rateOverDistance = 0F;
			emission.enabled = false;

			// it sits at the nozzle rather than out along the flame, however short the flame is
			var shape = system.shape;
			if (shape.enabled) {
				shape.radius = nozzleRadius * 0.5F;
				// The offset is along the plume's forward in the glow emitter's own space, so it
				// sits one nozzle radius down the flame whatever that emitter's rotation.
				shape.position = system.transform.InverseTransformDirection(transform.forward) * nozzleRadius;
			}

			ApplyColors(system, core, rim);
		}

		static void ApplyColors(ParticleSystem system, Gradient core, Gradient rim) {
			var custom = system.customData;
			custom.SetColor(ParticleSystemCustomData.Custom1, new ParticleSystem.MinMaxGradient(core));
			// The rim colour is set only where the emitter already carries a colour stream in
			// Custom2.
			if (custom.GetMode(ParticleSystemCustomData.Custom2) == ParticleSystemCustomDataMode.Color) {
				custom.SetColor(ParticleSystemCustomData.Custom2, new ParticleSystem.MinMaxGradient(rim));
			}
		}

		void BuildGlow(float size) {
			try {
				var go = new GameObject("WMD_PlumeGlow");
				glowTransform = go.transform;
				glowTransform.SetParent(transform, false);
				// the light rests a fifth of the flame's length out from the nozzle, and is pulled
				// back when the ground is nearer than that
				glowRest = 0.2F * flameLength;
				glowTransform.localPosition = new Vector3(0F, 0F, glowRest);

				glow = go.AddComponent<Light>();
				glow.type = LightType.Point;
				glow.color = look == PlumeLook.TrollGas ? GasLightColor : GlowColor;
				glow.shadows = LightShadows.None;
				glow.range = Mathf.Clamp(GlowRangePerLength * size, 12F, 60F);
				glow.intensity = 0F;
				glow.enabled = false;
			} catch (Exception e) {
				glow = null;
				WeaponsOfMassDestructionPlugin.Log?.LogWarning("[Plume] the light could not be made: "
				                       + e.GetType().Name + ": " + e.Message);
			}
		}

		/// <summary>An emitter cut off: its emission and its renderer are both switched off, so
		/// neither new nor already emitted particles show.</summary>
		static void Silence(ParticleSystem system) {
			var emission = system.emission;
			emission.enabled = false;
			var r = system.GetComponent<ParticleSystemRenderer>();
			if (r != null) {
				r.enabled = false;
			}
		}

		static bool IsCone(ParticleSystemShapeType type) {
			switch (type) {
				case ParticleSystemShapeType.Cone:
				case ParticleSystemShapeType.ConeVolume:
				case ParticleSystemShapeType.ConeVolumeShell:
				case ParticleSystemShapeType.ConeShell:
					return true;
				default:
					return false;
			}
		}

		// --- frame -------------------------------------------------------------------------------

		void LateUpdate() {
			if (failed) {
				// A failed plume is destroyed only once it has also been released and the release
				// limit has passed.
				if (released && Time.time >= killTime) {
					Destroy(gameObject);
				}
				return;
			}
			try {
				if (released) {
					TickReleased(Time.time);
				} else if (drivenFrame != Time.frameCount) {
					// no phase from the rocket this frame: the flame keeps the throttle it was last
					// driven at
					Tick(Time.time);
				}
			} catch (Exception e) {
				Fail("its per-frame update", e);
			}
		}

		void Tick(float now) {
			var t = throttle;
			var burning = t > 0.001F;

			if (t > peakThrottle) {
				peakThrottle = t;
			}

			if (burning && !ignited) {
				ignited = true;
				ignitedAt = now;
				nextProbe = now + ProbeEvery;
				Probe();
				WeaponsOfMassDestructionPlugin.Log?.LogInfo("[Plume] ignition: "
				                    + (hasGround
					                    ? "ground " + FxLocal.Num(groundDistance, 1) + " m under the nozzle, ground wash on"
					                    : "no ground within " + FxLocal.Num(washReach, 1) + " m under the nozzle, no ground wash"));
			}

			// the emitters are set again only when the throttle has moved since they were last set
			if (Mathf.Abs(t - applied) > 0.01F || burning != (applied > 0.001F) || (t >= 1F && applied < 1F)) {
				ApplyThrottle(t);
			}

			if (burning && now >= nextProbe) {
				nextProbe = now + ProbeEvery;
				Probe();
				// once a tenth of a second, rather than every frame
				EnsurePlaying();
			}

			// the wash: 0 with the nozzle down at the pad, 1 at the wash's reach or with no ground
			// under the flame
			var wash = hasGround ? Mathf.Clamp01((groundDistance - padClearance) / washReach) : 1F;
			if (burning && hasGround && wash < 0.98F) {
				washSeen = true;
			}

			if (glow != null) {
				var flash = Mathf.Clamp01(1F - (now - flashFrom) / FlashSeconds);
				if (burning || flash > 0F) {
					// a flame is never steady: the light wobbles with Perlin noise over time
					var flicker = WhistlePitchLow + EngineFadeIn * Mathf.PerlinNoise(now * 14F, 0.37F);
					// Light scales with the square root of the throttle, so a quarter throttle
					// already gives half the light; the flash term adds up to three times the full
					// glow and falls off with the square of the time left, 0.45 s after a relight.
					glow.intensity = GlowIntensity * (Mathf.Sqrt(t) * flicker + FlashLight * flash * flash);
					glow.enabled = true;
					// The light never sits further out than its rest, and never more than
					// GlowClear behind the nozzle; with the ground 1 m away it rests at 0.4 m, so
					// it stays on the near side of the surface it lights.
					var rest = Mathf.Clamp(Mathf.Min(glowRest, groundDistance - GlowClear), -GlowClear, glowRest);
					glowTransform.localPosition = new Vector3(0F, 0F, rest);
				} else if (glow.enabled) {
					glow.enabled = false;
				}
			}

			if (trail != null) {
				// the smoke is fed from a point out along the flame, short of the ground, together
				// with the wash, the ground and the phase the rocket is in
				var spill = Mathf.Max(0F,
					Mathf.Min(FlashSeconds * flameLength * Mathf.Lerp(0.25F, 1F, t),
						groundDistance - 0.5F));
				// Trail mode: 0 before any phase and in the burning phases, 1 in the coast (0 with
				// FullTrailOverTheTop), 2 in the descent.
				var trailMode = !hasPhase
					? 0
					: phase == FlightPhase.Coast
						? (FullTrailOverTheTop ? 0 : 1)
						: phase == FlightPhase.Descent ? 2 : 0;
				trail.Drive(transform.position + transform.forward * spill, transform.rotation, t, wash, hasGround,
					groundPoint, groundNormal, trailMode);
			}

			UpdateEngine(t, now);
			UpdateRoar(t, now);
			UpdateWhistle(now);
		}

		/// <summary>
		/// After release: the light fades out, the retired sounds finish, and the object is destroyed
		/// once its particles are gone or <see cref="ReleaseLimit"/> s have passed.
		/// </summary>
		void TickReleased(float now) {
			if (glow != null && glow.enabled) {
				// The light drops from full intensity to zero in a quarter second after release.
				glow.intensity = Mathf.MoveTowards(glow.intensity, 0F, GlowIntensity * Time.deltaTime / 0.25F);
				if (glow.intensity <= 0.001F) {
					glow.enabled = false;
				}
			}
			UpdateFading(now);
			var left = (jet != null ? jet.particleCount : 0) + (ball != null ? ball.particleCount : 0);
			// Destruction waits at least 0.6 s even with no particles, so particles just emitted
			// at release can still register.
			if (now >= killTime || (left == 0 && now - releasedAt > 0.6F)) {
				Destroy(gameObject);
			}
		}

		void ApplyThrottle(float t) {
			applied = t;
			var burning = t > 0.001F;
			if (jet != null) {
				// a low throttle is a thin, slow flame; full burn is full width and full speed
				var speed = Mathf.Lerp(0.25F, 1F, t);
				var width = Mathf.Lerp(IdleWidth, 1F, t);
				var main = jet.main;
				main.startSpeed = new ParticleSystem.MinMaxCurve(
					jetSpeedMax * FlameBrightness * speed, jetSpeedMax * speed);
				main.startSize = new ParticleSystem.MinMaxCurve(
					jetSizeMax * RelightPuffWidth * width, jetSizeMax * width);

				var emission = jet.emission;
				emission.enabled = burning;
			}
			if (ball != null) {
				// The glow keeps half its size at idle and reaches full size at full burn.
				var scale = 0.5F + 0.5F * t;
				var main = ball.main;
				main.startSize = new ParticleSystem.MinMaxCurve(ballSizeMax * (0.5F * scale), ballSizeMax * scale);
				var emission = ball.emission;
				emission.enabled = burning;
			}
		}

		/// <summary>
		/// Starts the jet and the nozzle glow again if they have stopped playing.
		/// </summary>
		void EnsurePlaying() {
			if (jet != null && !jet.isPlaying) {
				jet.Play(false);
			}
			if (ball != null && !ball.isPlaying) {
				ball.Play(false);
			}
		}

		/// <summary>
		/// The ground, as the flame meets it: one cast along the flame's own axis, starting a little
		/// behind the nozzle and reaching as far as the wash does.
		/// </summary>
		void Probe() {
			var origin = transform.position;
			var direction = transform.forward;
			if (Physics.Raycast(origin - direction * ProbeBack, direction, out var hit,
				    washReach + ProbeBack, groundMask, QueryTriggerInteraction.Ignore)) {
				hasGround = true;
				// The cast starts 1.5 m behind the nozzle so ground the nozzle already touches or
				// sits in is still hit; the distance is then measured from the nozzle and floored
				// at zero.
				groundDistance = Mathf.Max(0F, hit.distance - ProbeBack);
				groundPoint = hit.point;
				// A degenerate hit normal falls back to straight up.
				groundNormal = hit.normal.sqrMagnitude > 0.5F ? hit.normal : Vector3.up;
			} else {
				hasGround = false;
				groundDistance = float.PositiveInfinity;
			}
		}

		/// <summary>The engine cut: the ball of smoke it leaves in the air, and a note of where and how
		/// fast.</summary>
		void EngineCut() {
			cutSeen = true;
			if (trail != null) {
				trail.Puff(transform.position, CutPuffs, CutPuffWidth, CutPuffDark, CutPuffLight);
			}
			WeaponsOfMassDestructionPlugin.Log?.LogInfo("[Plume] engine cut at " + FxLocal.Vec(transform.position)
			                    + ", " + FxLocal.Num(speed, 1) + " m/s: "
			                    + (trail != null
				                    ? "a ball of " + CutPuffs + " puffs left behind"
				                    : "no smoke to mark it")
			                    + ", flame and roar follow the throttle down");
		}

		/// <summary>The relight: a flash of flame out of the nozzle glow, sized by the trail's distance
		/// factor, a flash of the light, and a ball of pale smoke.</summary>
		void Relight(float now) {
			relightSeen = true;
			flashFrom = now;
			var lit = false;
			// The flash is scaled by the trail's distance factor, or 1 when there is no trail.
			var far = trail != null ? trail.FarAt(transform.position) : 1F;
			if (ball != null) {
				var burst = new ParticleSystem.EmitParams();
				burst.startSize = FlashWidthInFlames * jetSizeMax * far;
				burst.startLifetime = FlashSeconds;
				burst.startColor = new Color32(byte.MaxValue, byte.MaxValue, byte.MaxValue, byte.MaxValue);
				ball.Emit(burst, FlashFlames);
				lit = true;
			}
			if (trail != null) {
				trail.Puff(transform.position, RelightPuffs, RelightPuffWidth, RelightPuffDark, RelightPuffLight);
			}
			WeaponsOfMassDestructionPlugin.Log?.LogInfo("[Plume] relight at " + FxLocal.Vec(transform.position) + ", " + FxLocal.Num(speed, 1) + " m/s: flash="
				+ (lit
					? FlashFlames + " flames " + FxLocal.Num(FlashWidthInFlames * jetSizeMax * far, 1) + " m wide (x"
						+ FxLocal.Num(far, 2) + " for the distance from the pad)"
					: "none (no nozzle glow)")
				+ (glow != null ? " + light" : "")
				+ ", whistle=" + (whistlePrefab != null ? FlameSource.WhistleName : "none"));
		}

		// --- the whistle -------------------------------------------------------------------------

		/// <summary>The whistle: a loop, on while the rocket is in the descent, faint and low until
		/// speed passes <see cref="WhistleFromSpeed"/> and full with its pitch climbing from there to
		/// <see cref="WhistleFullSpeed"/>; faded out as soon as the descent ends.</summary>
		void UpdateWhistle(float now) {
			if (!(hasPhase && phase == FlightPhase.Descent)) {
				if (whistle.Object != null) {
					Retire(ref whistle, EngineFadeIn, EngineFadeIn, now);
				}
				// the next descent gets its own go at whatever could not be spawned now, rather than
				// this one's single attempt
				whistleTried = false;
				return;
			}
			if (whistle.Object == null) {
				if (whistleTried) {
					return;
				}
				whistleTried = true;
				whistle = SpawnWhistle(now);
				if (whistle.Object == null) {
					return;
				}
			}
			if (whistle.Sfx != null) {
				// Below 20 m/s the whistle plays at 0.12 gain and lowest pitch; at 55 m/s it is
				// halfway, gain 0.56 and pitch 1.375; from 90 m/s it is full.
				var layer = Mathf.InverseLerp(WhistleFromSpeed, WhistleFullSpeed, speed);
				whistle.Gain = Mathf.Lerp(WhistleGainLow, 1F, layer)
				               * Mathf.Clamp01((now - whistle.Born) / WhistleFadeIn);
				whistle.Sfx.SetVolumeModifier(whistle.Gain);
				whistle.Sfx.SetPitchModifier(Mathf.Lerp(WhistlePitchLow, WhistlePitchHigh, layer));
			}
		}

		/// <summary>The whistle loop, parented to the nozzle; full within the first
		/// <see cref="WhistleFullWithin"/> m, rolling off fully by <see cref="WhistleCarries"/> m;
		/// <c>playOnAwake</c> with a zero gain at birth, faded in from there.</summary>
		Sound SpawnWhistle(float now) {
			var result = new Sound();
			if (whistlePrefab == null || AudioMan.instance == null) {
				return result;
			}
			var holder = FxLocal.SpawnLocal(whistlePrefab, transform.position, Quaternion.identity, transform);
			if (holder == null) {
				return result;
			}
			holder.name = "WMD_PlumeWhistle";
			FxLocal.Strip(holder, FxLocal.Keep.Sound);
			var sfx = holder.GetComponentInChildren<ZSFX>(true);
			var source = sfx != null ? sfx.GetComponent<AudioSource>() : null;
			if (sfx == null || source == null) {
				Destroy(holder);
				// Dropping the prefab stops every later descent and the engine rush from trying a
				// clip known to hold no sound.
				whistlePrefab = null;
				WeaponsOfMassDestructionPlugin.Log?.LogWarning("[Plume] '" + FlameSource.WhistleName
				                       + "' has no sound on it: the dive is without its whistle");
				return result;
			}
			sfx.m_playOnAwake = true;
			sfx.m_closedCaptionToken = "";
			sfx.m_secondaryCaptionToken = "";
			sfx.m_maxConcurrentSources = -1;
			sfx.m_minPitch = 1F;
			sfx.m_maxPitch = 1F;
			sfx.m_minVol = 1F;
			sfx.m_maxVol = 1F;
			sfx.m_fadeInDuration = 0F;
			sfx.m_fadeOutOnAwake = false;
			sfx.SetVolumeModifier(0F);
			sfx.SetPitchModifier(WhistlePitchLow);
			source.loop = true;
			source.spatialBlend = 1F;
			source.rolloffMode = AudioRolloffMode.Linear;
			source.minDistance = WhistleFullWithin;
			source.maxDistance = WhistleCarries;
			source.dopplerLevel = 0F;
			whistlesPlayed++;
			return new Sound { Object = holder, Sfx = sfx, Source = source, Born = now, Gain = 0F };
		}

		// --- the roar ----------------------------------------------------------------------------

		/// <summary>
		/// The dive roar: a clip kept running while the engine burns and heard only in the descent,
		/// faded in over <see cref="DiveRoarFadeIn"/> s.  A fresh clip is started
		/// <see cref="RoarOverlap"/> s before the running one ends, and the old one fades out across
		/// the hand-off.
		/// </summary>
		void UpdateRoar(float t, float now) {
			// Even at the lowest burning throttle the roar keeps WhistleGainLow of its gain; at t
			// = 0.5 that is 0.667 x (0.12 + 0.88 x 0.5) = 0.37.
			var want = t > 0.001F ? RoarGainAtFull * (WhistleGainLow + (1F - WhistleGainLow) * t) : 0F;
			var dive = hasPhase && phase == FlightPhase.Descent;
			if (dive && !wasDive) {
				diveFrom = now;
			}
			wasDive = dive;
			// Outside the descent the roar still spawns and runs while burning, only at zero gain,
			// so the clip is already going when the dive begins and fades in over 0.25 s.
			var gain = dive ? want * Mathf.Clamp01((now - diveFrom) / DiveRoarFadeIn) : 0F;
			if (gain > 0.01F) {
				diveRoarHeard = true;
			}

			if (want <= 0F) {
				if (roar.Object != null) {
					Retire(ref roar, RoarOverlap, RoarOverlap, now);
				}
			} else if (now >= nextRoarCheck) {
				nextRoarCheck = now + ProbeEvery;
				if (roar.Object == null) {
					roar = SpawnRoar(gain, now);
				} else if (now - roar.Born > 0.5F) {
					// the clip has stopped or is about to end: hand over to a fresh one
					var source = roar.Source;
					// A roar is only replaced after it has played 0.5 s, so a clip that starts
					// slowly is not swapped out at once; the new clip starts while the old one
					// still fades over RoarOverlap.
					if (source == null || !source.isPlaying
						|| (source.clip != null && source.time >= source.clip.length - RoarOverlap)) {
						// The old roar lingers 0.5 s and fades over its last 0.35 s, overlapping
						// the fresh clip's fade-in.
						Retire(ref roar, 0.5F, RoarOverlap, now);
						roar = SpawnRoar(gain, now);
					}
				}
			}

			if (roar.Sfx != null) {
				roar.Gain = gain;
				roar.Sfx.SetVolumeModifier(gain);
			}
			UpdateFading(now);
		}

		/// <summary>The engine's two loops: the rumble plays whenever the engine burns; the rush, taken
		/// from the whistle's clip, plays while the engine burns outside the descent, where the
		/// whistle takes over.</summary>
		void UpdateEngine(float t, float now) {
			var burning = t > 0.001F;
			// Sound layers rise from 0.12 at the lowest throttle to 1 at full burn.
			var layer = WhistleGainLow + (1F - WhistleGainLow) * t;
			DriveLoop(ref engineRumble, ref rumbleTried, rumblePrefab, "WMD_PlumeEngineRumble",
				burning, now, EngineRumbleGain * layer, Mathf.Lerp(EngineRumblePitchLow, EngineRumblePitchHigh, t));
			// The rush shares the whistle's clip, so it stops in the descent where the whistle
			// itself plays, and the two never sound together.
			var rushing = burning && (!hasPhase || phase != FlightPhase.Descent);
			DriveLoop(ref engineRush, ref rushTried, whistlePrefab, "WMD_PlumeEngineRush",
				rushing, now, EngineRushGain * layer, Mathf.Lerp(EngineRushPitchLow, EngineRushPitchHigh, t));
		}

		void DriveLoop(ref Sound loop, ref bool tried, GameObject prefab, string objectName,
			bool wanted, float now, float gain, float pitch) {
			if (!wanted) {
				if (loop.Object != null) {
					Retire(ref loop, IdleWidth, IdleWidth, now);
				}
				// Clearing the flag gives the next burn a fresh spawn attempt; while wanted, a
				// failed spawn is tried only once.
				tried = false;
				return;
			}
			if (loop.Object == null) {
				if (tried) {
					return;
				}
				tried = true;
				loop = SpawnLoop(prefab, objectName, pitch, now);
				if (loop.Object == null) {
					return;
				}
			}
			if (loop.Sfx != null) {
				loop.Gain = gain * Mathf.Clamp01((now - loop.Born) / EngineFadeIn);
				loop.Sfx.SetVolumeModifier(loop.Gain);
				loop.Sfx.SetPitchModifier(pitch);
			}
		}

		/// <summary>An engine loop, parented to the nozzle; full within <see cref="RoarFullWithin"/> m,
		/// rolling off fully by <see cref="RoarCarries"/> m; <c>playOnAwake</c> with a zero gain at
		/// birth, the same as <see cref="SpawnWhistle"/>.</summary>
		Sound SpawnLoop(GameObject prefab, string objectName, float pitch, float now) {
			var result = new Sound();
			if (prefab == null || AudioMan.instance == null) {
				return result;
			}
			var holder = FxLocal.SpawnLocal(prefab, transform.position, Quaternion.identity, transform);
			if (holder == null) {
				return result;
			}
			holder.name = objectName;
			FxLocal.Strip(holder, FxLocal.Keep.Sound);
			var sfx = holder.GetComponentInChildren<ZSFX>(true);
			var source = sfx != null ? sfx.GetComponent<AudioSource>() : null;
			if (sfx == null || source == null) {
				Destroy(holder);
				return result;
			}
			sfx.m_playOnAwake = true;
			sfx.m_closedCaptionToken = "";
			sfx.m_secondaryCaptionToken = "";
			sfx.m_maxConcurrentSources = -1;
			sfx.m_minPitch = 1F;
			sfx.m_maxPitch = 1F;
			sfx.m_minVol = 1F;
			sfx.m_maxVol = 1F;
			sfx.m_fadeInDuration = 0F;
			sfx.m_fadeOutOnAwake = false;
			sfx.m_minDelay = 0F;
			sfx.m_maxDelay = 0F;
			sfx.SetVolumeModifier(0F);
			sfx.SetPitchModifier(pitch);
			source.loop = true;
			source.spatialBlend = 1F;
			source.rolloffMode = AudioRolloffMode.Linear;
			source.minDistance = RoarFullWithin;
			source.maxDistance = RoarCarries;
			source.dopplerLevel = 0F;
			// toggled once while its gain is still zero, so the loop starts with the settings above
			// and is faded in by DriveLoop
			if (sfx.gameObject.activeSelf) {
				sfx.gameObject.SetActive(false);
				sfx.gameObject.SetActive(true);
			}
			engineLoops++;
			return new Sound { Object = holder, Sfx = sfx, Source = source, Born = now, Gain = 0F };
		}

		Sound SpawnRoar(float gain, float now) {
			var result = new Sound();
			if (roarPrefab == null || AudioMan.instance == null) {
				return result;
			}
			var holder = FxLocal.SpawnLocal(roarPrefab, transform.position, Quaternion.identity, transform);
			if (holder == null) {
				return result;
			}
			// The roar keeps its self-destruct, unlike the loops, because each roar clip is a
			// one-shot that is replaced before it ends.
			FxLocal.Strip(holder, FxLocal.Keep.Sound | FxLocal.Keep.SelfDestruct);
			var sfx = holder.GetComponentInChildren<ZSFX>(true);
			var source = sfx != null ? sfx.GetComponent<AudioSource>() : null;
			if (sfx == null || source == null) {
				Destroy(holder);
				roarPrefab = null;
				WeaponsOfMassDestructionPlugin.Log?.LogWarning("[Plume] 'sfx_fader_firebreath_out' has no sound on it: the dive is without its dragon roar");
				return result;
			}
			sfx.m_closedCaptionToken = "";
			sfx.m_secondaryCaptionToken = "";
			// Zero concurrent sources here, against -1 on the loops, is kept as set for this clip.
			sfx.m_maxConcurrentSources = 0;
			sfx.m_minPitch = RoarPitchLow;
			sfx.m_maxPitch = RoarPitchHigh;
			// The first roar gets a short 0.15 s fade-in; every later one fades in across the
			// hand-off overlap instead.
			sfx.m_fadeInDuration = roarsPlayed > 0 ? RoarOverlap : 0.15F;
			sfx.SetVolumeModifier(gain);
			source.spatialBlend = 1F;
			source.rolloffMode = AudioRolloffMode.Linear;
			source.minDistance = RoarFullWithin;
			source.maxDistance = RoarCarries;
			source.dopplerLevel = 0F;
			roarsPlayed++;
			return new Sound { Object = holder, Sfx = sfx, Source = source, Born = now, Gain = gain };
		}

		void Retire(ref Sound sound, float linger, float fade, float now) {
			if (sound.Object != null) {
				sound.DieAt = now + linger;
				// The fade covers the last `fade` seconds of the linger, never more than the
				// linger itself; with linger 0.5 and fade 0.35 the volume holds for 0.15 s, then
				// falls to zero.
				sound.FadeFrom = sound.DieAt - Mathf.Clamp(fade, 0F, linger);
				// At most six sounds fade at once; a seventh is destroyed at once, cutting it off
				// mid-sound.
				for (var i = 0; i < fading.Length; i++) {
					if (fading[i].Object == null) {
						fading[i] = sound;
						sound = new Sound();
						return;
					}
				}
				Destroy(sound.Object);
			}
			sound = new Sound();
		}

		void UpdateFading(float now) {
			for (var i = 0; i < fading.Length; i++) {
				if (fading[i].Object == null) {
					continue;
				}
				if (now >= fading[i].DieAt) {
					Destroy(fading[i].Object);
					fading[i] = new Sound();
				} else if (now > fading[i].FadeFrom && fading[i].Sfx != null) {
					// The span floor of 0.01 s keeps the division finite when fade is zero.
					var span = Mathf.Max(0.01F, fading[i].DieAt - fading[i].FadeFrom);
					fading[i].Sfx.SetVolumeModifier(fading[i].Gain * Mathf.Clamp01((fading[i].DieAt - now) / span));
				}
			}
		}

		void Fail(string during, Exception e) {
			if (failed) {
				return;
			}
			failed = true;
			WeaponsOfMassDestructionPlugin.Log?.LogError("[Plume] " + during + " failed; the plume is switched off for this rocket. " + e);
			try {
				// The component may already be destroyed when a failure is reported.
				if (this == null) {
					return;
				}
				if (jet != null) {
					var emission = jet.emission;
					emission.enabled = false;
				}
				if (ball != null) {
					var e2 = ball.emission;
					e2.enabled = false;
				}
				if (glow != null) {
					glow.enabled = false;
				}
				if (trail != null) {
					trail.Finish();
				}
				if (roar.Object != null) {
					Destroy(roar.Object);
				}
				roar = new Sound();
				if (whistle.Object != null) {
					Destroy(whistle.Object);
				}
				whistle = new Sound();
				if (engineRumble.Object != null) {
					Destroy(engineRumble.Object);
				}
				engineRumble = new Sound();
				if (engineRush.Object != null) {
					Destroy(engineRush.Object);
				}
				engineRush = new Sound();
				for (var i = 0; i < fading.Length; i++) {
					if (fading[i].Object != null) {
						Destroy(fading[i].Object);
					}
					fading[i] = new Sound();
				}
			} catch (Exception) {
				// the cleanup is best effort
			}
		}

		void OnDestroy() {
			// the trail is let finish on its own
			if (trail != null) {
				trail.Finish();
			}
		}
	}
}
