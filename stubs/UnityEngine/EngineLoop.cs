// Stand-in for Unity's player loop: runs frames on a game clock, sending script messages, Invoke calls and deferred Destroys.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// The frame driver. Each Step advances the game clock and runs, in order: Start for scripts
    /// not yet started, FixedUpdate, Physics.Simulate, Update, due Invoke calls, LateUpdate,
    /// OnGUI, then the Destroys that are due. Scripts run in [DefaultExecutionOrder] order, then
    /// in the order they were made; an exception in one script is printed and the loop goes on.
    /// </summary>
    public static class EngineLoop
    {
        private sealed class Invocation
        {
            public MonoBehaviour Target;
            public string Method;
            public double Due;
            public float Rate;
            public bool Repeat;
        }

        private static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        private static MonoBehaviour[] s_sorted = Array.Empty<MonoBehaviour>();
        private static bool s_dirty;
        private static readonly List<Invocation> s_invokes = new List<Invocation>();
        private static readonly List<(Object target, double due)> s_doomed = new List<(Object, double)>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();
        private static readonly Dictionary<Type, int> s_orders = new Dictionary<Type, int>();
        private static double s_time;
        private static double s_unscaled;
        private static Event s_repaint;

        /// <summary>Runs one frame of deltaTime game seconds.</summary>
        public static void Step(float deltaTime)
        {
            float scaled = deltaTime * Time.timeScale;
            s_time += scaled;
            s_unscaled += deltaTime;
            Time.frameCount++;
            Time.deltaTime = scaled;
            Time.fixedDeltaTime = scaled;
            Time.unscaledDeltaTime = deltaTime;
            Time.time = (float)s_time;
            Time.timeAsDouble = s_time;
            Time.fixedTimeAsDouble = s_time;
            Time.unscaledTime = (float)s_unscaled;
            Time.realtimeSinceStartup = (float)s_unscaled;

            MonoBehaviour[] all = Sorted();
            foreach (MonoBehaviour b in all)
            {
                if (!b.m_started && b.m_awoken && Runs(b))
                {
                    b.m_started = true;
                    Send(b, "Start");
                }
            }
            Phase(all, "FixedUpdate");
            Physics.Simulate(scaled);
            Phase(all, "Update");
            RunInvokes();
            Phase(all, "LateUpdate");
            s_repaint ??= new Event { type = EventType.Repaint };
            Event.current = s_repaint;
            Phase(all, "OnGUI");
            RunDestroys();
        }

        /// <summary>Runs frames of at most frame seconds until seconds of game time have passed.</summary>
        public static void Run(float seconds, float frame = 0.05f)
        {
            float left = seconds;
            while (left > 1e-5f)
            {
                float dt = Math.Min(frame, left);
                Step(dt);
                left -= dt;
            }
        }

        /// <summary>Destroys every live object at once and sets the clock back to zero, for a fresh world.</summary>
        public static void Reset()
        {
            s_doomed.Clear();
            s_invokes.Clear();
            foreach (Object o in Object.s_live.ToArray())
            {
                if (o is GameObject g && g.transform.m_parent is null) Object.DestroyNow(g);
            }
            foreach (Object o in Object.s_live.ToArray()) Object.DestroyNow(o);
            Object.s_live.Clear();
            s_behaviours.Clear();
            s_sorted = Array.Empty<MonoBehaviour>();
            s_doomed.Clear();
            s_invokes.Clear();
            s_time = s_unscaled = 0;
            Time.frameCount = 0;
            Time.deltaTime = Time.unscaledDeltaTime = Time.time = Time.unscaledTime = Time.realtimeSinceStartup = 0f;
            Time.timeAsDouble = Time.fixedTimeAsDouble = 0;
            Time.fixedDeltaTime = 0.02f;
            Time.timeScale = 1f;
        }

        /// <summary>
        /// Sends a message (such as OnCollisionEnter with its Collision) to every awoken script on
        /// the object, enabled or not, as Unity sends collision messages.
        /// </summary>
        public static void Send(GameObject target, string message, object argument = null)
        {
            foreach (Component c in target.m_components.ToArray())
            {
                if (c is MonoBehaviour mb && mb.m_awoken && !mb.m_destroyed) Send(mb, message, argument);
            }
        }

        /// <summary>Calls a message on one script if its class (or a base) declares it; the most derived one only.</summary>
        internal static void Send(MonoBehaviour target, string message, object argument = null)
        {
            MethodInfo method = Find(target.GetType(), message);
            if (method != null) Call(target, method, argument);
        }

        internal static void Awake(MonoBehaviour target)
        {
            target.m_awoken = true;
            Send(target, "Awake");
        }

        internal static void Register(MonoBehaviour target)
        {
            s_behaviours.Add(target);
            s_dirty = true;
        }

        internal static void Forget(MonoBehaviour target)
        {
            s_dirty = true;
            CancelInvokes(target, null);
        }

        internal static void Doom(Object target, float delay) => s_doomed.Add((target, Time.timeAsDouble + Math.Max(0f, delay)));

        internal static void AddInvoke(MonoBehaviour target, string method, float time, float rate, bool repeat)
        {
            s_invokes.Add(new Invocation { Target = target, Method = method, Due = Time.timeAsDouble + time, Rate = rate, Repeat = repeat });
        }

        internal static void CancelInvokes(MonoBehaviour target, string method)
        {
            s_invokes.RemoveAll(i => ReferenceEquals(i.Target, target) && (method == null || i.Method == method));
        }

        private static bool Runs(MonoBehaviour b) => !b.m_destroyed && b.enabled && b.m_gameObject.InWorld;

        private static void Phase(MonoBehaviour[] all, string message)
        {
            foreach (MonoBehaviour b in all)
            {
                if (!b.m_started) continue;
                MethodInfo method = Find(b.GetType(), message);
                if (method != null && Runs(b)) Call(b, method, null);
            }
        }

        private static void Call(MonoBehaviour target, MethodInfo method, object argument)
        {
            try
            {
                object[] args = method.GetParameters().Length == 0 ? null : new[] { argument };
                method.Invoke(target, BindingFlags.DoNotWrapExceptions, null, args, null);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        /// <summary>The most derived method of that name (any visibility, at most one parameter) below MonoBehaviour, or null.</summary>
        private static MethodInfo Find(Type type, string name)
        {
            if (s_methods.TryGetValue((type, name), out MethodInfo found)) return found;
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; found == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                found = t.GetMethods(flags).FirstOrDefault(m => m.Name == name && m.GetParameters().Length <= 1 && !m.ContainsGenericParameters);
            }
            return s_methods[(type, name)] = found;
        }

        private static MonoBehaviour[] Sorted()
        {
            if (!s_dirty) return s_sorted;
            s_behaviours.RemoveAll(b => b.m_destroyed);
            s_sorted = s_behaviours.OrderBy(b => Order(b.GetType())).ToArray();
            s_dirty = false;
            return s_sorted;
        }

        private static int Order(Type type)
        {
            if (!s_orders.TryGetValue(type, out int order))
            {
                order = s_orders[type] = type.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            }
            return order;
        }

        private static void RunInvokes()
        {
            double now = Time.timeAsDouble + 1e-6;
            foreach (Invocation i in s_invokes.Where(i => i.Due <= now).OrderBy(i => i.Due).ToList())
            {
                if (!s_invokes.Contains(i)) continue;
                if (i.Repeat) i.Due += Math.Max(i.Rate, 0f);
                else s_invokes.Remove(i);
                if (i.Target.m_destroyed) continue;
                MethodInfo method = Find(i.Target.GetType(), i.Method);
                if (method == null) System.Console.WriteLine("Trying to Invoke method: " + i.Target.GetType().Name + "." + i.Method + " couldn't be called.");
                else Call(i.Target, method, null);
            }
        }

        private static void RunDestroys()
        {
            double now = Time.timeAsDouble + 1e-6;
            for (int pass = 0; pass < 8; pass++)
            {
                var due = s_doomed.FindAll(d => d.due <= now);
                if (due.Count == 0) return;
                s_doomed.RemoveAll(d => d.due <= now);
                foreach ((Object target, double _) in due) Object.DestroyNow(target);
            }
        }
    }
}
