using UnityEngine;

namespace Moon;

/// <summary>
/// Blends an extra animation onto the part of a rig selected by Mask, working from a copy of the
/// animated object.
/// </summary>
public class BlendAnimationPostprocess : AnimationPostprocess
{
	public MoonAnimation Animation;

	public AnimationMaskNode Mask;

	public int OrderNumber;

	public bool AutoRemoveOnFinish;

	public bool BlendInOut;

	public float BlendInNormalizedDuration;

	public float BlendOutNormalizedDuration;

	private GameObject m_animatedObjectCopy;

	private IActiveAnimation m_activeAnimation;

	public override int Order => 0;

	public override bool HasFinished => false;

	/// <summary>
	/// Copies the hierarchy under transform and attaches the copy to parent, limited by
	/// maskTransform.
	/// </summary>
	public static Transform DuplicateHierarchy(Transform transform, Transform maskTransform, Transform parent)
	{
		return null;
	}

	public override void OnAddedToAnimator(MoonAnimator animator)
	{
	}

	public override void OnRemovedFromAnimator(MoonAnimator animator)
	{
	}

	public override void Process(float deltaTime)
	{
	}

	/// <summary>
	/// Walks the target and source hierarchies together, copying poses from one to the other.
	/// </summary>
	private void ProcessRecursive(Transform targetTransform, Transform sourceTransform)
	{
	}
}
