using System;
using UnityEngine;

namespace Moon
{
	/// <summary>
	/// Serializable so the target can be assigned in data.
	/// </summary>
	[Serializable]
	public class AnimationPostProcessControlData
	{
		public Transform Target;
		/// <summary>
		/// The first set of control values; a postprocess reads the components it needs.
		/// </summary>
		public Vector4 Params0;
	}
}
