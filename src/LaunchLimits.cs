/*
 * Groups launch limit values as plain public fields; only Held is computed.
 */
using UnityEngine;

namespace WeaponsOfMassDestruction
{
	public struct LaunchLimits
	{
		public bool Far;
		public string FarWhy;
		public float Wanted;
		public float Blast;
		public float Loaded;
		public int Near;
		public float SafeFactor;
		/// <summary>
		/// Equal Blast and Wanted give false.
		/// </summary>
		public bool Held => Blast < Wanted;
	}
}
