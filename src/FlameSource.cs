using System;
using UnityEngine;

namespace WeaponsOfMassDestruction
{
	/// <summary>
	/// Finds the prefabs a rocket borrows its flame, smoke, roar, whistle and rumble from, caching
	/// each for the current world and retrying a failed lookup after a pause.
	/// </summary>
	public static class FlameSource
	{
		public const string FlameName = "fx_fader_firebreath";
		public const string RoarName = "sfx_fader_firebreath_out";
		private const string FlameOwnerName = "Fader";
		private const string SmokeOwnerName = "fx_CinderFire_Burn";
		private const string SmokeChildName = "Big Smoke";
		private const string ClearSmokeOwnerName = "Ghost";
		private const string WhistleChildPath = "misc/sfx_expl";
		private const string RumbleChildPath = "SFX_rumble";
		private const float RetryAfter = 10f;

		// Prefabs whose child at WhistleChildPath may carry the whistle, first choice first.
		private static readonly string[] WhistleOwnerNames = { "vfx_frozenking_death", "vfx_frozenking_final_death" };

		// Prefabs whose child at RumbleChildPath may carry the rumble, first choice first.
		private static readonly string[] RumbleOwnerNames = { "fx_leviathan_reaction", "fx_leviathan_leave" };

		private static ZNetScene session;
		private static GameObject flame;
		private static float nextFlameLookup;
		private static bool resourcesScanned;
		private static bool flameMissLogged;
		private static bool noWorldLogged;
		private static GameObject smoke;
		private static float nextSmokeLookup;
		private static bool smokeMissLogged;
		private static GameObject clearSmoke;
		private static float nextClearSmokeLookup;
		private static GameObject whistle;
		private static float nextWhistleLookup;
		private static bool whistleMissLogged;
		private static GameObject rumble;
		private static float nextRumbleLookup;
		private static bool rumbleMissLogged;

		/// <summary>How the flame prefab was found, and which whistle and rumble sources are in use.</summary>
		private static string flameRoute = "not looked up";
		private static string whistleName = "none";
		private static string rumbleName = "none";
		public static string WhistleName { get { return whistleName; } }
		public static string RumbleName { get { return rumbleName; } }

		/// <summary>
		/// The breath prefab the rocket's flame is copied from, or <c>null</c> before it is known.
		/// It is looked up in <c>ZNetScene</c>, then in the Fader prefab's animation events, and
		/// once a session in a scan of loaded assets. <paramref name="route"/> tells which of them
		/// found it.
		/// </summary>
		public static GameObject Flame(out string route)
		{
			route = "no world is loaded";
			try
			{
				// SameSession also clears every cache when the world has changed, so it must run
				// before any cached value is read.
				if (!SameSession())
				{
					if (!noWorldLogged)
					{
						noWorldLogged = true;
						WeaponsOfMassDestructionPlugin.Log?.LogWarning("[Plume] flame prefab '" + FlameName + "' cannot be looked up: no world is loaded (ZNetScene is not there)");
					}
					return null;
				}
				if (flame != null)
				{
					route = flameRoute;
					return flame;
				}
				// Within the retry pause a failed lookup returns null without rescanning.
				if (Time.unscaledTime < nextFlameLookup)
				{
					route = flameRoute;
					return null;
				}

				GameObject found = FxLocal.FindPrefab(FlameName);
				string where = "ZNetScene";
				string animationState = "not needed";
				string resourcesState = "not needed";
				if (found == null)
				{
					// An AnimationEvent on Fader's clips may reference the flame's prefab.
					found = FindViaAnimationEvents(out animationState);
					where = "the Fader prefab's animation event";
				}
				if (found == null)
				{
					// The scan below visits every loaded object, so it is done at most once a session.
					if (!resourcesScanned)
					{
						resourcesScanned = true;
						found = FindViaResources(out resourcesState);
						where = "a scan of loaded assets";
					}
					else
					{
						// Later retries in the same session try only ZNetScene and the animation
						// events.
						resourcesState = "skipped, an earlier scan this session found nothing";
					}
				}

				if (found != null)
				{
					flame = found;
					flameRoute = where;
					route = where;
					return found;
				}

				// The retry pause is on unscaled time, so it keeps running while the game is
				// paused.
				nextFlameLookup = Time.unscaledTime + RetryAfter;
				flameRoute = "not found";
				route = flameRoute;
				// The miss is logged once per session, not once every ten seconds.
				if (!flameMissLogged)
				{
					flameMissLogged = true;
					WeaponsOfMassDestructionPlugin.Log?.LogWarning("[Plume] flame prefab '" + FlameName + "' NOT found: the rocket flies without its flame. ZNetScene: not registered. Fader animation events: " + animationState + ". Asset scan: " + resourcesState + ".");
				}
				return null;
			}
			catch (Exception e)
			{
				route = "lookup threw " + e.GetType().Name;
				WeaponsOfMassDestructionPlugin.Log?.LogWarning("[Plume] flame lookup failed: " + e.GetType().Name + ": " + e.Message);
				return null;
			}
		}

		/// <summary>
		/// The particle system the smoke is copied from - the "Big Smoke" system of
		/// <c>fx_CinderFire_Burn</c> - or <c>null</c> before it is known.
		/// </summary>
		public static GameObject Smoke()
		{
			try
			{
				if (!SameSession())
				{
					return null;
				}
				if (smoke != null)
				{
					return smoke;
				}
				if (Time.unscaledTime < nextSmokeLookup)
				{
					return null;
				}

				string where = "'" + SmokeOwnerName + "' is not in ZNetScene";
				GameObject owner = FxLocal.FindPrefab(SmokeOwnerName);
				if (owner != null)
				{
					where = "'" + SmokeOwnerName + "' has no particle system named '" + SmokeChildName + "'";
					ParticleSystem[] systems = owner.GetComponentsInChildren<ParticleSystem>(true);
					for (int i = 0; i < systems.Length; i++)
					{
						// The first system with this name at any depth is taken, including
						// inactive ones.
						if (systems[i] != null && systems[i].gameObject.name == SmokeChildName)
						{
							smoke = systems[i].gameObject;
							return smoke;
						}
					}
				}

				nextSmokeLookup = Time.unscaledTime + RetryAfter;
				if (!smokeMissLogged)
				{
					smokeMissLogged = true;
					WeaponsOfMassDestructionPlugin.Log?.LogWarning("[Plume] smoke source NOT found (" + where + "): the rocket leaves no smoke trail");
				}
				return null;
			}
			catch (Exception e)
			{
				WeaponsOfMassDestructionPlugin.Log?.LogWarning("[Plume] smoke lookup failed: " + e.GetType().Name + ": " + e.Message);
				return null;
			}
		}

		/// <summary>
		/// The smoke without fog that the beam's smoke, the mushroom cloud and the titan's lift-off
		/// copy their puffs from: the first particle system of the <c>Ghost</c> prefab with "smoke"
		/// in its name, or <c>null</c> before it is known. The callers say when it is missing.
		/// </summary>
		public static GameObject ClearSmoke()
		{
			try
			{
				if (!SameSession())
				{
					return null;
				}
				if (clearSmoke != null || Time.unscaledTime < nextClearSmokeLookup)
				{
					return clearSmoke;
				}
				GameObject owner = FxLocal.FindPrefab(ClearSmokeOwnerName);
				ParticleSystem[] systems = owner != null ? owner.GetComponentsInChildren<ParticleSystem>(true) : new ParticleSystem[0];
				for (int i = 0; i < systems.Length; i++)
				{
					if (systems[i] != null && systems[i].gameObject.name.IndexOf("smoke", StringComparison.OrdinalIgnoreCase) >= 0)
					{
						clearSmoke = systems[i].gameObject;
						return clearSmoke;
					}
				}
				nextClearSmokeLookup = Time.unscaledTime + RetryAfter;
				return null;
			}
			catch (Exception e)
			{
				WeaponsOfMassDestructionPlugin.Log?.LogWarning("[Plume] smoke without fog lookup failed: " + e.GetType().Name + ": " + e.Message);
				return null;
			}
		}

		/// <summary>Fader's breath sound prefab, or <c>null</c> when <c>ZNetScene</c> does not have it.</summary>
		public static GameObject Roar()
		{
			return FxLocal.FindPrefab(RoarName);
		}

		/// <summary>
		/// The whistle sound: the first of the owner prefabs whose child at the whistle path has a
		/// <c>ZSFX</c> with clips and an <c>AudioSource</c>, or <c>null</c> before one is found.
		/// </summary>
		public static GameObject Whistle()
		{
			try
			{
				if (!SameSession())
				{
					return null;
				}
				if (whistle != null)
				{
					return whistle;
				}
				if (Time.unscaledTime < nextWhistleLookup)
				{
					return null;
				}

				for (int i = 0; i < WhistleOwnerNames.Length; i++)
				{
					GameObject source = FxLocal.FindChild(WhistleOwnerNames[i], WhistleChildPath);
					if (source == null)
					{
						continue;
					}
					ZSFX sound = source.GetComponent<ZSFX>();
					// A source with no clips or no AudioSource would play nothing, so the next
					// owner is tried.
					if (sound != null && source.GetComponent<AudioSource>() != null && sound.m_audioClips != null && sound.m_audioClips.Length > 0)
					{
						whistle = source;
						whistleName = WhistleOwnerNames[i] + "/" + WhistleChildPath;
						return whistle;
					}
				}

				nextWhistleLookup = Time.unscaledTime + RetryAfter;
				whistleName = "none";
				if (!whistleMissLogged)
				{
					whistleMissLogged = true;
					WeaponsOfMassDestructionPlugin.Log?.LogWarning("[Plume] whistle source NOT found ('" + WhistleOwnerNames[0] + "/" + WhistleChildPath + "' and its second choice hold no sound): the rocket dives without its whistle");
				}
				return null;
			}
			catch (Exception e)
			{
				WeaponsOfMassDestructionPlugin.Log?.LogWarning("[Plume] whistle lookup failed: " + e.GetType().Name + ": " + e.Message);
				return null;
			}
		}

		/// <summary>
		/// The engine rumble sound: the first of the owner prefabs whose child at the rumble path has
		/// a <c>ZSFX</c> with clips and an <c>AudioSource</c>, or <c>null</c> before one is found.
		/// </summary>
		public static GameObject Rumble()
		{
			try
			{
				if (!SameSession())
				{
					return null;
				}
				if (rumble != null)
				{
					return rumble;
				}
				if (Time.unscaledTime < nextRumbleLookup)
				{
					return null;
				}

				for (int i = 0; i < RumbleOwnerNames.Length; i++)
				{
					GameObject source = FxLocal.FindChild(RumbleOwnerNames[i], RumbleChildPath);
					if (source == null)
					{
						continue;
					}
					ZSFX sound = source.GetComponent<ZSFX>();
					if (sound != null && source.GetComponent<AudioSource>() != null && sound.m_audioClips != null && sound.m_audioClips.Length > 0)
					{
						rumble = source;
						rumbleName = RumbleOwnerNames[i] + "/" + RumbleChildPath;
						return rumble;
					}
				}

				nextRumbleLookup = Time.unscaledTime + RetryAfter;
				rumbleName = "none";
				if (!rumbleMissLogged)
				{
					rumbleMissLogged = true;
					WeaponsOfMassDestructionPlugin.Log?.LogWarning("[Plume] engine rumble source NOT found ('" + RumbleOwnerNames[0] + "/" + RumbleChildPath + "' and its second choice hold no sound): the engine has no rumble on the way up");
				}
				return null;
			}
			catch (Exception e)
			{
				WeaponsOfMassDestructionPlugin.Log?.LogWarning("[Plume] engine rumble lookup failed: " + e.GetType().Name + ": " + e.Message);
				return null;
			}
		}

		/// <summary>
		/// Drops everything found here once <c>ZNetScene</c> has been replaced by another world, and
		/// says whether there is one to look in at all.
		/// </summary>
		private static bool SameSession()
		{
			ZNetScene scene = ZNetScene.instance;
			if (scene == null)
			{
				return false;
			}
			// The scene object itself is compared, so a reloaded world with the same prefabs still
			// resets every cache and log flag.
			if (scene != session)
			{
				session = scene;
				flame = null;
				flameRoute = "not looked up";
				nextFlameLookup = 0f;
				resourcesScanned = false;
				flameMissLogged = false;
				noWorldLogged = false;
				smoke = null;
				nextSmokeLookup = 0f;
				smokeMissLogged = false;
				clearSmoke = null;
				nextClearSmokeLookup = 0f;
				whistle = null;
				whistleName = "none";
				nextWhistleLookup = 0f;
				whistleMissLogged = false;
				rumble = null;
				rumbleName = "none";
				nextRumbleLookup = 0f;
				rumbleMissLogged = false;
			}
			return true;
		}

		/// <summary>
		/// Walks the animation clips of every animator controller on the Fader prefab for an event
		/// whose <c>objectReferenceParameter</c> is the flame prefab. <paramref name="detail"/> says
		/// what was read when nothing matched.
		/// </summary>
		private static GameObject FindViaAnimationEvents(out string detail)
		{
			detail = "the Fader prefab is not in ZNetScene";
			try
			{
				GameObject owner = FxLocal.FindPrefab(FlameOwnerName);
				if (owner == null)
				{
					return null;
				}
				int controllers = 0;
				int clips = 0;
				int events = 0;
				Animator[] animators = owner.GetComponentsInChildren<Animator>(true);
				for (int i = 0; i < animators.Length; i++)
				{
					RuntimeAnimatorController controller = animators[i] != null ? animators[i].runtimeAnimatorController : null;
					if (controller == null)
					{
						continue;
					}
					controllers++;
					AnimationClip[] all = controller.animationClips;
					for (int c = 0; c < all.Length; c++)
					{
						if (all[c] == null)
						{
							continue;
						}
						clips++;
						AnimationEvent[] hits = all[c].events;
						for (int e = 0; e < hits.Length; e++)
						{
							events++;
							// Events whose reference is not a GameObject come out null from 'as'
							// and are skipped.
							GameObject found = hits[e].objectReferenceParameter as GameObject;
							if (found != null && found.name == FlameName)
							{
								return found;
							}
						}
					}
				}
				detail = "no event refers to it (" + controllers + " animator controller(s), " + clips + " clips, " + events + " events read)";
			}
			catch (Exception e)
			{
				detail = "threw " + e.GetType().Name + ": " + e.Message;
			}
			return null;
		}

		/// <summary>
		/// Every loaded game object, searched for one with the flame's name that belongs to no
		/// scene - a prefab rather than an instance.
		/// </summary>
		private static GameObject FindViaResources(out string detail)
		{
			detail = "no match";
			try
			{
				// Prefabs live in no scene, so objects with a valid scene are skipped.
				GameObject[] all = Resources.FindObjectsOfTypeAll<GameObject>();
				for (int i = 0; i < all.Length; i++)
				{
					GameObject candidate = all[i];
					// An object in no scene has an invalid scene handle, and this is how live
					// instances with the same name are left out.
					if (candidate != null && candidate.name == FlameName && !candidate.scene.IsValid())
					{
						return candidate;
					}
				}
				detail = all.Length + " objects read, none is a prefab of that name";
			}
			catch (Exception e)
			{
				detail = "threw " + e.GetType().Name + ": " + e.Message;
			}
			return null;
		}
	}

}
