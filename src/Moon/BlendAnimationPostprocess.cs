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

	/// <summary>
	/// The blend-in and blend-out factor of the current frame, used by ProcessRecursive.
	/// </summary>
	private float m_blendWeight;

	public override int Order => OrderNumber;

	/// <summary>
	/// True once the animation played on the copy has finished.
	/// </summary>
	public override bool HasFinished => m_activeAnimation != null && m_activeAnimation.IsFinished;

	/// <summary>
	/// Copies the hierarchy under transform and attaches the copy to parent, limited by
	/// maskTransform.
	/// </summary>
	/// <remarks>
	/// Each copy keeps its original's name and local pose. With a mask, a child is copied only
	/// when the mask transform has a child of the same name, and the copy gets an
	/// AnimationMaskNode with the mask node's Included and Weight. Without a mask (null) the whole
	/// hierarchy is copied.
	/// </remarks>
	public static Transform DuplicateHierarchy(Transform transform, Transform maskTransform, Transform parent)
	{
		var copy = new GameObject(transform.name).transform;
		copy.parent = parent;
		copy.localPosition = transform.localPosition;
		copy.localRotation = transform.localRotation;
		copy.localScale = transform.localScale;

		if (maskTransform != null)
		{
			var maskNode = maskTransform.GetComponent<AnimationMaskNode>();
			if (maskNode != null)
			{
				var copyNode = copy.gameObject.AddComponent<AnimationMaskNode>();
				copyNode.Included = maskNode.Included;
				copyNode.Weight = maskNode.Weight;
			}
		}

		for (var i = 0; i < transform.childCount; ++i)
		{
			var child = transform.GetChild(i);
			Transform childMask = null;
			if (maskTransform != null)
			{
				childMask = maskTransform.Find(child.name);
				if (childMask == null)
					continue;
			}

			DuplicateHierarchy(child, childMask, copy);
		}

		return copy;
	}

	/// <summary>
	/// Copies the animated object's hierarchy under Mask and gives the copy its own Animator and
	/// MoonAnimator, with the animator's Definition, playing Animation.
	/// </summary>
	public override void OnAddedToAnimator(MoonAnimator animator)
	{
		var animatedObject = animator.EffectiveAnimatedObject;
		m_animatedObjectCopy = DuplicateHierarchy(animatedObject.transform, Mask != null ? Mask.transform : null, null).gameObject;
		m_animatedObjectCopy.name = animatedObject.name + " (BlendAnimationPostprocess copy)";

		// Inactive while the animator is added, so that it awakes with its Definition set.
		m_animatedObjectCopy.SetActive(false);
		m_animatedObjectCopy.AddComponent<Animator>();
		var copyAnimator = m_animatedObjectCopy.AddComponent<MoonAnimator>();
		copyAnimator.Definition = animator.Definition;
		copyAnimator.AnimatedObject = m_animatedObjectCopy;
		m_animatedObjectCopy.SetActive(true);

		m_activeAnimation = copyAnimator.Play(Animation);
	}

	/// <summary>
	/// Destroys the copy, and its animator with it.
	/// </summary>
	public override void OnRemovedFromAnimator(MoonAnimator animator)
	{
		m_activeAnimation = null;
		Destroy(m_animatedObjectCopy);
		m_animatedObjectCopy = null;
	}

	/// <summary>
	/// Copies the copy's pose onto the animated object's bones by TotalWeight, with BlendInOut
	/// scaled by the blend in over the first BlendInNormalizedDuration and the blend out over the
	/// last BlendOutNormalizedDuration of the animation's normalized time. With AutoRemoveOnFinish
	/// it removes itself from the animator once the animation has finished.
	/// </summary>
	public override void Process(float deltaTime)
	{
		if (AutoRemoveOnFinish && HasFinished)
		{
			m_moonAnimator.RemovePostprocess(this);
			return;
		}

		m_blendWeight = 1f;
		if (BlendInOut)
		{
			var normalizedTime = m_activeAnimation.NormalizedTime;
			if (BlendInNormalizedDuration > 0f)
				m_blendWeight = Mathf.Min(m_blendWeight, normalizedTime / BlendInNormalizedDuration);
			if (BlendOutNormalizedDuration > 0f)
				m_blendWeight = Mathf.Min(m_blendWeight, (1f - normalizedTime) / BlendOutNormalizedDuration);
			m_blendWeight = Mathf.Clamp(m_blendWeight, 0f, 1f);
		}
		m_blendWeight *= TotalWeight;

		ProcessRecursive(AnimatedObject.transform, m_animatedObjectCopy.transform);
	}

	/// <summary>
	/// Walks the target and source hierarchies together, copying poses from one to the other.
	/// </summary>
	/// <remarks>
	/// A transform of the source that carries an AnimationMaskNode is copied only when the node is
	/// Included, by the node's Weight times the blend weight; one without a node is copied by the
	/// blend weight. Children are paired by name; a target child missing from the source is left
	/// as it is. The animated object's root keeps the position and rotation the game gave it.
	/// </remarks>
	private void ProcessRecursive(Transform targetTransform, Transform sourceTransform)
	{
		var weight = m_blendWeight;
		var maskNode = sourceTransform.GetComponent<AnimationMaskNode>();
		if (maskNode != null)
			weight = maskNode.Included ? weight * maskNode.Weight : 0f;

		if (weight > 0f && targetTransform != AnimatedObject.transform)
		{
			targetTransform.localPosition = Vector3.Lerp(targetTransform.localPosition, sourceTransform.localPosition, weight);
			targetTransform.localRotation = Quaternion.Slerp(targetTransform.localRotation, sourceTransform.localRotation, weight);
		}

		for (var i = 0; i < targetTransform.childCount; ++i)
		{
			var targetChild = targetTransform.GetChild(i);
			var sourceChild = sourceTransform.Find(targetChild.name);
			if (sourceChild != null)
				ProcessRecursive(targetChild, sourceChild);
		}
	}
}
