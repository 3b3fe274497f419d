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
	}
}
