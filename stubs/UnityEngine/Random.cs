// Stand-in for UnityEngine.Random: random numbers from one generator with a fixed seed, so runs repeat.
using System;

namespace UnityEngine
{
    public static partial class Random
    {
        private static System.Random s_random = new System.Random(12345);

        /// <summary>Starts the sequence again from the given seed.</summary>
        public static void InitState(int seed)
        {
            s_random = new System.Random(seed);
        }

        /// <summary>A number from 0 to 1.</summary>
        public static float value => (float)s_random.NextDouble();

        /// <summary>A number from min to max.</summary>
        public static float Range(float min, float max) => min + (max - min) * value;

        /// <summary>A point inside the sphere of radius 1.</summary>
        public static Vector3 insideUnitSphere
        {
            get
            {
                while (true)
                {
                    Vector3 p = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                    if (p.sqrMagnitude <= 1f)
                    {
                        return p;
                    }
                }
            }
        }
    }
}
