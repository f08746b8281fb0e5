using System;
using System.Globalization;
using UnityEngine;

namespace WeaponsOfMassDestruction
{
    /// <summary>
    /// Helpers for props a rocket borrows from other prefabs, and for turning them into what
    /// they should be: harmless, local, one copy each.
    /// </summary>
    public static class FxLocal
    {
        [Flags]
        public enum Keep
        {
            Nothing = 0,
            Sound = 1,
            Lights = 2,
            SelfDestruct = 4,
            Colliders = 8,
        }

        /// <summary>
        /// Copies a prefab without letting it connect: <see cref="ZNetView.m_forceDisableInit"/> is
        /// raised over the copy so its network view does not initialise.
        /// </summary>
        public static GameObject SpawnLocal(GameObject prefab, Vector3 position, Quaternion rotation, Transform parent = null)
        {
            if (prefab == null)
            {
                return null;
            }
            // The previous value is restored in finally rather than set to false, so a call made
            // while the flag is already raised leaves it raised.
            bool saved = ZNetView.m_forceDisableInit;
            ZNetView.m_forceDisableInit = true;
            try
            {
                // Instantiate runs Awake on an active prefab's copy, which is why the flag has to
                // be up across this call.
                return parent != null
                    ? UnityEngine.Object.Instantiate(prefab, position, rotation, parent)
                    : UnityEngine.Object.Instantiate(prefab, position, rotation);
            }
            catch (Exception e)
            {
                WeaponsOfMassDestructionPlugin.Log?.LogError("[Fx] could not clone '" + prefab.name + "': " + e.GetType().Name + ": " + e.Message);
                return null;
            }
            finally
            {
                // Restored even when Instantiate throws; a flag left raised would stop every later
                // ZNetView in the game from initialising.
                ZNetView.m_forceDisableInit = saved;
            }
        }

        /// <summary>The prefab of that name in <c>ZNetScene</c>, or <c>null</c>.</summary>
        public static GameObject FindPrefab(string name)
        {
            if (string.IsNullOrEmpty(name) || ZNetScene.instance == null)
            {
                return null;
            }
            return ZNetScene.instance.GetPrefab(name);
        }

        /// <summary>
        /// A child of a prefab, looked up by the path it has inside that prefab. The path is matched
        /// first, then - when it does not resolve - the first child at any depth whose name is the
        /// path's last segment.
        /// </summary>
        public static GameObject FindChild(string prefabName, string childPath)
        {
            GameObject prefab = FindPrefab(prefabName);
            if (prefab == null || string.IsNullOrEmpty(childPath))
            {
                return null;
            }
            Transform root = prefab.transform;
            Transform found = root.Find(childPath);
            if (found == null)
            {
                // With no '/' LastIndexOf gives -1, so the whole path is the leaf; a trailing '/'
                // gives an empty leaf that matches no named child.
                string leaf = childPath.Substring(childPath.LastIndexOf('/') + 1);
                // Inactive children are included, since prefab children are often dormant; the
                // root itself is skipped so a prefab named like the leaf is not returned.
                Transform[] all = prefab.GetComponentsInChildren<Transform>(true);
                for (int i = 0; i < all.Length; i++)
                {
                    if (all[i] != null && all[i] != root && all[i].name == leaf)
                    {
                        found = all[i];
                        break;
                    }
                }
            }
            return found != null ? found.gameObject : null;
        }

        /// <summary>
        /// The smallest far fade distance a copied smoke material gets in <c>_CamFadeDistance</c>.
        /// </summary>
        private const float FarFadeEnd = 4000f;

        /// <summary>
        /// The smallest fade range a copied smoke material gets in <c>_CamFadeDistance</c>.
        /// </summary>
        private const float FarFadeRange = 500f;

        /// <summary>
        /// A copy of a shared smoke material with the fade-out pushed far away. The shared material
        /// is never touched. <paramref name="nearFade"/> replaces the near fade distance when it is
        /// zero or more; <paramref name="softness"/> replaces <c>_InvFade</c> when it is above zero.
        /// </summary>
        public static Material FarSmoke(Material source, float nearFade = -1f, float softness = -1f)
        {
            if (source == null)
            {
                return null;
            }
            // Works on a copy, because writing to the shared material would change every fire in
            // the world that uses it.
            Material material = new Material(source);
            if (material.HasProperty("_CamFadeDistance"))
            {
                Vector4 fade = material.GetVector("_CamFadeDistance");
                if (nearFade >= 0f)
                {
                    fade.x = nearFade;
                }
                // Max only ever pushes the fade further out; a material that already fades farther
                // keeps its own values.
                fade.y = Mathf.Max(fade.y, FarFadeEnd);
                fade.z = Mathf.Max(fade.z, FarFadeRange);
                material.SetVector("_CamFadeDistance", fade);
            }
            if (softness > 0f && material.HasProperty("_InvFade"))
            {
                material.SetFloat("_InvFade", softness);
            }
            return material;
        }

        /// <summary>
        /// Gives an audio source a custom rolloff curve: full volume within
        /// <paramref name="fullWithin"/>, then falling as the inverse of the distance in steps of
        /// 1.3, and down to silence at the end of the range (at least two and a half times
        /// <paramref name="fullWithin"/>, or <paramref name="silentBeyond"/> when that is larger).
        /// </summary>
        public static void SetRolloff(AudioSource source, float fullWithin, float silentBeyond)
        {
            if (source == null)
            {
                return;
            }
            // A NaN or infinite input falls back to 1, and anything under 1 is raised to 1, so the
            // curve always has a nonzero span.
            float range = IsFinite(fullWithin) ? Mathf.Max(1f, fullWithin) : 1f;
            // Example: fullWithin 40 and silentBeyond 50 give range 40 and span 100, because 2.5 x
            // 40 outweighs 50.
            float span = Mathf.Max(range * 2.5f, IsFinite(silentBeyond) ? silentBeyond : 0f);
            // The inverse-distance tail ends at 80% of the span, which leaves the last fifth for
            // the drop to zero.
            float silence = 0.8f * span;

            // Each step keeps the level at the inverse of its distance; the last two tail off to
            // nothing at the end of the range.
            int n = 0;
            // There are 24 slots: two head keys, up to 19 loop keys (the loop stops at n 21), then
            // two tail keys.
            float[] dist = new float[24];
            float[] value = new float[24];
            dist[n] = 0f; value[n++] = 1f;
            // Curve times are fractions of maxDistance, so every distance is divided by span.
            dist[n] = range / span; value[n++] = 1f;
            // Example: range 40 and span 100 put silence at 80 and the loop stops below 76, giving
            // keys at 52 and 67.6 with levels of about 0.77 and 0.59.
            for (float d = range * 1.3f; d < silence * 0.95f && n < 21; d *= 1.3f)
            {
                dist[n] = d / span;
                value[n++] = range / d;
            }
            dist[n] = silence / span; value[n++] = range / silence;
            dist[n] = 1f; value[n++] = 0f;

            Keyframe[] keys = new Keyframe[n];
            for (int i = 0; i < n; i++)
            {
                // Tangents are the slopes of the straight segments on each side; the 0.0001 floor
                // prevents a divide by zero when two keys share a distance.
                float dIn = i > 0
                    ? (value[i] - value[i - 1]) / Mathf.Max(0.0001f, dist[i] - dist[i - 1])
                    : 0f;
                float dOut = i < n - 1
                    ? (value[i + 1] - value[i]) / Mathf.Max(0.0001f, dist[i + 1] - dist[i])
                    : 0f;
                keys[i] = new Keyframe(dist[i], value[i], dIn, dOut);
            }

            source.rolloffMode = AudioRolloffMode.Custom;
            // Setting minDistance to 1 leaves the full-volume zone to the curve's flat head rather
            // than to minDistance.
            source.minDistance = 1f;
            // maxDistance is span, so the curve time of 1 falls at the end of the range.
            source.maxDistance = span;
            source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, new AnimationCurve(keys));
        }

        /// <summary>
        /// Activates a clone while <see cref="ZNetView.m_forceDisableInit"/> is raised, so no
        /// <see cref="ZNetView"/> in it initialises on activation.
        /// </summary>
        public static void Activate(GameObject root)
        {
            if (root == null)
            {
                return;
            }
            bool saved = ZNetView.m_forceDisableInit;
            ZNetView.m_forceDisableInit = true;
            try
            {
                // SetActive runs Awake and OnEnable on a dormant clone, so the flag has to be
                // raised for this call just as it is for Instantiate.
                root.SetActive(true);
            }
            finally
            {
                ZNetView.m_forceDisableInit = saved;
            }
        }

        /// <summary>
        /// Makes a clone harmless: removes its scripts (a <c>ParticleDecal</c>'s decal system has
        /// its emission switched off first), joints, colliders and rigidbodies, and its sounds and
        /// lights unless <paramref name="keep"/> says otherwise. On a dormant clone any script still
        /// left afterwards is disabled and reported.
        /// </summary>
        /// <returns>How many components it got rid of.</returns>
        public static int Strip(GameObject root, Keep keep = Keep.Nothing)
        {
            if (root == null)
            {
                return 0;
            }
            // DestroyImmediate is used only on an inactive hierarchy; on a live one, destroy is
            // deferred to frame end.
            bool dormant = !root.activeInHierarchy;
            int removed = 0;

            // Other scripts go in the first pass, ZNetView in the second.
            MonoBehaviour[] scripts = root.GetComponentsInChildren<MonoBehaviour>(true);
            // ZNetView goes last, because other scripts on the same object may rely on it while
            // they are being switched off and removed.
            for (int pass = 0; pass < 2; pass++)
            {
                bool wantViews = pass == 1;
                for (int i = 0; i < scripts.Length; i++)
                {
                    MonoBehaviour script = scripts[i];
                    if (script == null || (script is ZNetView) != wantViews || Kept(script, keep))
                    {
                        continue;
                    }

                    // The decal's particle system is a separate component, so its emission is
                    // stopped here or it would keep spawning decals.
                    if (script is ParticleDecal decal && decal.m_decalSystem != null)
                    {
                        ParticleSystem.EmissionModule emission = decal.m_decalSystem.emission;
                        emission.enabled = false;
                    }
                    Remove(script, dormant);
                    removed++;
                }
            }

            // Joints go before colliders and rigidbodies because a joint requires a Rigidbody, and
            // Unity refuses to destroy a component another one depends on.
            removed += RemoveAll<Joint>(root, dormant);
            if ((keep & Keep.Colliders) == 0)
            {
                removed += RemoveAll<Collider>(root, dormant);
            }
            removed += RemoveAll<Rigidbody>(root, dormant);

            if ((keep & Keep.Sound) == 0)
            {
                removed += RemoveAll<AudioSource>(root, dormant);
            }
            if ((keep & Keep.Lights) == 0)
            {
                removed += RemoveAll<Light>(root, dormant);
            }

            // Only on a dormant clone does the immediate destroy show at once what could not be
            // removed, such as a script another component requires.
            if (dormant)
            {
                // Whatever script survived the immediate destroy is disabled instead.
                MonoBehaviour[] remaining = root.GetComponentsInChildren<MonoBehaviour>(true);
                int benign = 0;
                for (int i = 0; i < remaining.Length; i++)
                {
                    if (remaining[i] != null && !Kept(remaining[i], keep))
                    {
                        (remaining[i] as Behaviour).enabled = false;
                        benign++;
                    }
                }
                if (benign > 0)
                {
                    WeaponsOfMassDestructionPlugin.Log?.LogWarning("[Fx] " + benign + " script(s) on '" + root.name + "' could not be removed and were disabled instead");
                }
            }
            return removed;
        }

        /// <summary>
        /// How many scripts on a clone go beyond what <paramref name="keep"/> leaves on it.
        /// </summary>
        public static int ScriptsLeft(GameObject root, Keep keep = Keep.Nothing)
        {
            if (root == null)
            {
                return 0;
            }
            MonoBehaviour[] scripts = root.GetComponentsInChildren<MonoBehaviour>(true);
            int left = 0;
            for (int i = 0; i < scripts.Length; i++)
            {
                if (scripts[i] != null && !Kept(scripts[i], keep))
                {
                    left++;
                }
            }
            return left;
        }

        /// <summary>
        /// Whether a script is one <paramref name="keep"/> asks to leave on the clone.
        /// </summary>
        private static bool Kept(MonoBehaviour script, Keep keep)
        {
            // Only these three script types can ever be kept; every other script is always counted
            // as removable.
            if (script is ZSFX)
            {
                return (keep & Keep.Sound) != 0;
            }
            if (script is LightFlicker)
            {
                return (keep & Keep.Lights) != 0;
            }
            // TimedDestruction is kept only with SelfDestruct, so a clone can still remove itself
            // once its time is up.
            return script is TimedDestruction && (keep & Keep.SelfDestruct) != 0;
        }

        private static int RemoveAll<T>(GameObject root, bool dormant) where T : Component
        {
            T[] all = root.GetComponentsInChildren<T>(true);
            int removed = 0;
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i] != null)
                {
                    Remove(all[i], dormant);
                    removed++;
                }
            }
            return removed;
        }

        /// <summary>
        /// Switches a component off and then destroys it - at once on a dormant clone, deferred
        /// otherwise - so it does nothing before a deferred destroy lands.
        /// </summary>
        private static void Remove(Component component, bool dormant)
        {
            if (component is MonoBehaviour script)
            {
                // Invokes and coroutines are cancelled because, after a deferred Destroy, they
                // could otherwise still run until the frame ends.
                script.CancelInvoke();
                script.StopAllCoroutines();
                script.enabled = false;
            }
            else if (component is Collider collider)
            {
                collider.enabled = false;
            }
            else if (component is Rigidbody body)
            {
                // A rigidbody has no enabled flag, so it is made kinematic and stops colliding
                // instead.
                body.detectCollisions = false;
                body.isKinematic = true;
            }
            else if (component is AudioSource audio)
            {
                audio.playOnAwake = false;
                audio.enabled = false;
            }
            else if (component is Light light)
            {
                light.enabled = false;
            }

            if (dormant)
            {
                UnityEngine.Object.DestroyImmediate(component);
            }
            else
            {
                UnityEngine.Object.Destroy(component);
            }
        }

        /// <summary>
        /// Removes every LODGroup from a clone, switching off the renderers that only the lower
        /// levels use, so the first level is what stays visible.
        /// </summary>
        public static int DropLevelsOfDetail(GameObject root)
        {
            if (root == null)
            {
                return 0;
            }
            bool dormant = !root.activeInHierarchy;
            LODGroup[] groups = root.GetComponentsInChildren<LODGroup>(true);
            int dropped = 0;
            for (int i = 0; i < groups.Length; i++)
            {
                LODGroup group = groups[i];
                if (group == null)
                {
                    continue;
                }
                // Renderers of the lower levels that the first level does not share are switched off.
                try
                {
                    LOD[] levels = group.GetLODs();
                    Renderer[] best = levels != null && levels.Length > 0 ? levels[0].renderers : null;
                    for (int level = 1; levels != null && level < levels.Length; level++)
                    {
                        Renderer[] rear = levels[level].renderers;
                        for (int r = 0; rear != null && r < rear.Length; r++)
                        {
                            // A renderer shared with level 0 stays on; without levels, or when
                            // level 0 is null, every lower-level renderer is switched off.
                            if (rear[r] != null && (best == null || Array.IndexOf(best, rear[r]) < 0))
                            {
                                rear[r].enabled = false;
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // An unreadable group is dropped regardless.
                }
                // Disabled first, so the group stops switching renderers before a deferred destroy
                // lands.
                group.enabled = false;
                Remove(group, dormant);
                dropped++;
            }
            return dropped;
        }

        /// <summary>
        /// Shakes the local camera the way an explosion sized it should: strongest at <paramref name="point"/>,
        /// <paramref name="range"/> being where it has died out entirely, scaled by the camera shake setting.
        /// Returns how hard it shook this listener just now.
        /// </summary>
        public static float Shake(Vector3 point, float range, float strength)
        {
            // With no setting loaded the full strength is used.
            float setting = Settings.CameraShake != null ? Settings.CameraShake.Value : 1f;
            var gameCamera = GameCamera.instance;
            // The negated comparisons also reject NaN, which fails every comparison.
            if (gameCamera == null || !(setting > 0.001f) || !(strength > 0f) || !(range > 1f))
            {
                return 0f;
            }

            // The setting is applied through its cube root.
            float level = strength * Mathf.Pow(setting, 1f / 3f);
            // A floor of 1 keeps a camera sitting on the point from dividing out to a full
            // reading.
            float distance = Mathf.Max(1f, Vector3.Distance(point, gameCamera.transform.position));
            if (distance > range)
            {
                return 0f;
            }

            gameCamera.AddShake(point, range, level, false);
            // This is a linear estimate of what reaches the listener, returned for the caller;
            // AddShake does its own falloff.
            return level * (1f - distance / range);
        }

        /// <summary>
        /// Adds a shake centred above the camera with a falloff of a thousand units, at the larger of
        /// <paramref name="intensity"/> and <paramref name="carrier"/> and at a height picked so the
        /// linear falloff brings it down to about <paramref name="intensity"/> at the camera.
        /// Returns the shake level that reaches the camera.
        /// </summary>
        public static float ShakeTo(float intensity, float carrier, bool steady)
        {
            var gameCamera = GameCamera.instance;
            if (gameCamera == null || !(intensity > 0f) || float.IsInfinity(intensity))
            {
                return 0f;
            }
            float level = Mathf.Max(intensity, carrier);
            // Example: intensity 2 with carrier 5 gives level 5 and a height of 600, where 5 x (1
            // - 0.6) = 2 reaches the camera.
            float distance = Mathf.Max(1f, 1000f * (1f - intensity / level));
            Vector3 point = gameCamera.transform.position + Vector3.up * distance;
            // A larger carrier lets a stronger shake be passed while the camera still gets about
            // the intensity.
            gameCamera.AddShake(point, 1000f, level, steady);
            return level * (1f - distance / 1000f);
        }

        /// <summary>
        /// Where a rocket is seen from and which way it faces: the game camera when one exists,
        /// falling back to the main camera; <c>false</c> when there is neither.
        /// </summary>
        public static bool TryGetView(out Vector3 position, out Vector3 forward)
        {
            Transform view = null;
            if (GameCamera.instance != null)
            {
                view = GameCamera.instance.transform;
            }
            else if (Camera.main != null)
            {
                view = Camera.main.transform;
            }

            if (view == null)
            {
                position = Vector3.zero;
                forward = Vector3.forward;
                return false;
            }

            position = view.position;
            forward = view.forward;
            return true;
        }

        /// <summary>
        /// Where whatever is listening to the game's sounds is standing: the game camera when one
        /// exists, the main camera otherwise, and failing both the local player.
        /// </summary>
        public static bool TryGetListener(out Vector3 position)
        {
            if (GameCamera.instance != null)
            {
                position = GameCamera.instance.transform.position;
                return true;
            }
            if (Camera.main != null)
            {
                position = Camera.main.transform.position;
                return true;
            }
            if (Player.m_localPlayer != null)
            {
                position = Player.m_localPlayer.transform.position;
                return true;
            }
            position = Vector3.zero;
            return false;
        }

        /// <summary>Whether a number is neither NaN nor an infinity.</summary>
        internal static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>A vector is usable only when every one of its components is.</summary>
        internal static bool IsFinite(Vector3 v)
        {
            return IsFinite(v.x) && IsFinite(v.y) && IsFinite(v.z);
        }

        /// <summary>A number to <paramref name="digits"/> places, in the invariant culture, for log lines.</summary>
        internal static string Num(float value, int digits = 1)
        {
            return value.ToString("F" + digits, CultureInfo.InvariantCulture);
        }

        internal static string Vec(Vector3 v)
        {
            return "(" + Num(v.x) + ", " + Num(v.y) + ", " + Num(v.z) + ")";
        }
    }
}
