/*
 * Keeps a MoonAnimation looping on an animator. Enabling the component plays it and registers with
 * MoonUpdater; each update sees when the handle has gone inactive and plays it again. Any previous
 * handle is asked to stop before a new one starts, and destroying the component unregisters and
 * stops it.
 */
using Moon;
using UnityEngine;

public class PlayLoopAnimation : MonoBehaviour, ISuspendable, IUpdateHandler {
    public MoonAnimator Animator;
    public MoonAnimation Animation;
    public int Priority;

    private IActiveAnimation m_anim;

    private bool m_isSuspended;
    private SuspendableMask m_suspensionMask;
    private UpdateType m_updateType;


    public bool IsSuspended {
        get => m_isSuspended;
        set => m_isSuspended = value;
    }

    public SuspendableMask Mask {
        get => m_suspensionMask;
        set => m_suspensionMask = value;
    }

    public UpdateType UpdateType {
        get => m_updateType;
        set => m_updateType = value;
    }

    protected void Awake() {
        if (!Animator) {
            Animator = GetComponent<MoonAnimator>();
        }
    }

    protected void OnDestroy() {
        MoonUpdater.Instance.RemoveIfExists(this);

        if (m_anim != null) {
            m_anim.RequestStop();
            m_anim = null;
        }
    }

    protected void OnEnable() {
        PlayAnimation();
    }

    public void PlayAnimation() {
        if (Animation) {
            // Removing first means the later Add registers this component once, even when
            // PlayAnimation is called repeatedly.
            MoonUpdater.Instance.RemoveIfExists(this);

            if (m_anim != null) {
                m_anim.RequestStop();
                m_anim = null;
            }

            m_anim = Animator.PlayAnimation(Animation, 0.25f, 0, Priority);

            if (m_anim != null) {
                m_anim.SetContextData("PlayLoopAnimation");
                // Through Unity's implicit object-to-bool conversion, this is false once Animation
                // is unassigned or destroyed.
                m_anim.ContinueCondition = () => Animation;
                MoonUpdater.Instance.Add(this);
            }
        }
    }

    public void OnUpdate(float delta) {
        if (m_anim != null) {
            // Replays after the handle ends; PlayAnimation removes and re-adds this to the
            // updater.
            if (!m_anim.IsActive) {
                m_anim = null;
                PlayAnimation();
            }
        }
    }
}
