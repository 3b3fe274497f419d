/*
 * Runs an animation stress test on MoonAnimator characters. Update adds up frame time and, once
 * each 1/ChangesPerSec seconds, asks every entry in Entries to play its next clip on a rotating
 * layer. UpdateGroups turns the transforms below this object into a Group tree, and InitUiElements
 * wraps that tree in toggle elements that OnGUI draws under two sliders writing ChangesPerSec and
 * m_amountOfLayers. MoonAnimationAssociation relays play, stop and parameter events from a source
 * animator to mapped animations after Init, and PlayAnimation ties one play to its component's
 * enabled state.
 */
using System.Collections.Generic;
using Moon;
using UnityEngine;
using UnityEngine.Profiling;

public partial class AnimationTester : MonoBehaviour
{
    public interface IToogleGroup
    {
        string ToogleName { get; }
        bool IsEnabled { get; }
        void Toogle();
    }

    /// <summary>
    /// InitUiElements expands only implementers of this, using GetChildren for the nodes drawn
    /// beneath them.
    /// </summary>
    public interface IToogleGroupWithChildren : IToogleGroup
    {
        IToogleGroup[] GetChildren();
    }

    /// <summary>
    /// One character under test: its MoonAnimator, the clips it cycles through, and the play handle
    /// and layer counter that PlayNextAnimation advances.
    /// </summary>
    [System.Serializable]
    public class AnimationTestEntry : IToogleGroup
    {
        /// <summary>
        /// Moves only once a clip has been started, so the first call plays this index as set,
        /// which is 0 by default.
        /// </summary>
        public int CurrentAnimationIndex { get; set; }
        public MoonAnimator Animator;
        public List<MoonAnimation> Animations;
        public Transform Transform => Animator.UnityAnimator.transform;
        /// <summary>
        /// Null until the first play, which is how the index step is skipped on that call.
        /// </summary>
        private IActiveAnimation m_activeAnimation;
        private int m_index;

        /// <summary>
        /// Plays the next of Animations (the first on the first call) on the next of the first
        /// amountOfLayers layers of the animator; a disabled entry turns its animator off instead.
        /// </summary>
        public void PlayNextAnimation(int amountOfLayers)
        {
            // A disabled entry switches its MoonAnimator off on each tick and leaves its index and
            // layer counter alone, so toggling it back on resumes the cycle.
            if (!IsEnabled)
            {
                OnDisable();
                return;
            }

            OnEnable();
            if (m_activeAnimation != null)
            {
                // Wraps to the start: with 3 animations the index runs 0, 1, 2, 0.
                CurrentAnimationIndex = (CurrentAnimationIndex + 1) % Animations.Count;
            }

            var layers = Animator.Layers;
            // Capped at the animator's real layer count: with amountOfLayers 3 and 2 layers,
            // successive calls use layers 0, 1, 0, 1, and with amountOfLayers 1 always layer 0.
            var layer = layers[m_index % Mathf.Min(amountOfLayers, layers.Count)].Definition.Name;
            m_index++;

            // The previous animation makes way, since an equal priority would queue behind it.
            m_activeAnimation?.RequestStop();
            // The layer is passed by its definition name, not by position.
            m_activeAnimation = Animator.Play(Animations[CurrentAnimationIndex], layer: layer);
        }

        public void Interrupt()
        {
            Animator.Clear();
        }

        public string ToogleName => Animator.UnityAnimator.name;
        /// <summary>
        /// Starts true, so new entries play until they are toggled off in the UI.
        /// </summary>
        public bool IsEnabled { get; private set; } = true;
        public void Toogle()
        {
            IsEnabled = !IsEnabled;
        }

        private void OnEnable()
        {
            Animator.enabled = true;
        }

        private void OnDisable()
        {
            Animator.enabled = false;
        }
    }

    /// <summary>
    /// A node built by UpdateGroups: Entries holds every entry anywhere below Transform, while
    /// SubGroups holds only child transforms that have entries below them.
    /// </summary>
    [System.Serializable]
    public class Group : IToogleGroupWithChildren
    {
        public Transform Transform;
        public string Name;
        public List<AnimationTestEntry> Entries;
        public List<Group> SubGroups;
        public string ToogleName => Name;
        /// <summary>
        /// Has no setter or initializer, so it reads false and a group's toggle shows unchecked;
        /// clicking it calls Toogle.
        /// </summary>
        public bool IsEnabled { get; }
        /// <summary>
        /// Passes the flip down through SubGroups, recursing to the bottom of the group tree.
        /// </summary>
        public void Toogle()
        {
            foreach (var scGroup in SubGroups)
            {
                scGroup.Toogle();
            }
        }

        /// <summary>
        /// Keeps only nodes sitting on direct children of Transform, matched by GameObject instance
        /// ID, because Entries also lists deeper entries that a subgroup shows instead; entries
        /// come first, then subgroups, each in list order.
        /// </summary>
        public IToogleGroup[] GetChildren()
        {
            var childGOs = new int[Transform.childCount];
            for (int i = 0; i < childGOs.Length; i++)
                childGOs[i] = Transform.GetChild(i).gameObject.GetInstanceID();

            var children = new List<IToogleGroup>();
            foreach (var entry in Entries)
            {
                var idx = System.Array.IndexOf(childGOs, entry.Transform.gameObject.GetInstanceID());
                if (idx >= 0)
                    children.Add(entry);
            }
            foreach (var entry in SubGroups)
            {
                var idx = System.Array.IndexOf(childGOs, entry.Transform.gameObject.GetInstanceID());
                if (idx >= 0)
                    children.Add(entry);
            }

            return children.ToArray();
        }

        public void PlayNext(int amountOfLayers)
        {
            foreach (var entry in Entries)
            {
                entry.PlayNextAnimation(amountOfLayers);
            }
        }

        public void Interrupt()
        {
            foreach (var entry in Entries)
            {
                entry.Interrupt();
            }
        }
    }

    /// <summary>
    /// Update drives this list; the group tree and the UI are derived from it and refresh only
    /// through UpdateGroups.
    /// </summary>
    public List<AnimationTestEntry> Entries;
    public Group RootGroup;
    public int ChangesPerSec;
    /// <summary>
    /// Number of animator layers to rotate over; Start sets it to 1 and the Layers slider edits it.
    /// </summary>
    private int m_amountOfLayers;
    protected float m_timer;
    private IHierarchyUiElement m_uiRoot;
    private IIntUiElement m_changesPerSecElement;
    private IIntUiElement m_layersElement;
    private Vector2 m_scroll;
    private bool m_show;

    /// <summary>
    /// Seconds between ticks: ChangesPerSec 4 gives 0.25 s, while ChangesPerSec 0 yields positive
    /// infinity and nothing plays.
    /// </summary>
    private float ChangeAnimationInterval => 1f / ChangesPerSec;

    // Start, so that every entry's MoonAnimator has run its Awake.
    protected void Start()
    {
        m_amountOfLayers = 1;
        UpdateGroups();
    }

    protected void Update()
    {
        m_timer += Time.deltaTime;
        if (m_timer < ChangeAnimationInterval)
            return;

        // Reset to zero rather than reduced by the interval, so surplus time is dropped and a
        // frame plays at most one tick, even after a long stall.
        m_timer = 0f;
        PlayNext(m_amountOfLayers);
    }

    private void PlayNext(int amountOfLayers)
    {
        foreach (var entry in Entries)
        {
            entry.PlayNextAnimation(amountOfLayers);
        }
    }

    [ContextMenu("PrintNumberOfBones")]
    public void PrintNumberOfBones()
    {
        var count = 0;
        foreach (var entry in Entries)
        {
            count += HierarchySize(entry.Transform);
        }

        Debug.Log($"Number of bones: {count}");
    }

    /// <summary>
    /// Counts every descendant but not the transform itself: a root with two children that each
    /// have three children gives 2 + 3 + 3 = 8.
    /// </summary>
    public int HierarchySize(Transform transform)
    {
        int count = transform.childCount;

        foreach (Transform child in transform)
        {
            count += HierarchySize(child);
        }

        return count;
    }

    /// <summary>
    /// Copies each entry's character beside it, as a new entry with the same animations.
    /// </summary>
    [ContextMenu("Duplicate")]
    public void DuplicateEntries()
    {
        // Iterates a copy because new entries are appended inside the loop, so the clones are not
        // duplicated again in the same call.
        foreach (var entry in Entries.ToArray())
        {
            // The clone shares its source's parent, so UpdateGroups puts it in the same group.
            var copy = Instantiate(entry.Animator.gameObject, entry.Animator.transform.parent);
            // The animation list is copied, so later edits to one entry's list leave the other's
            // alone; index, layer counter and enabled state start fresh.
            Entries.Add(new AnimationTestEntry { Animator = copy.GetComponent<MoonAnimator>(), Animations = new List<MoonAnimation>(entry.Animations) });
        }

        UpdateGroups();
    }

    /// <summary>
    /// Adds an entry, with the first entry's animations, for each animator below this object not
    /// listed yet.
    /// </summary>
    [ContextMenu("Populate")]
    public void PopulateEntries()
    {
        // Every new entry gets a copy of the first entry's clips, or an empty list when there are
        // no entries.
        var animations = Entries.Count > 0 ? Entries[0].Animations : new List<MoonAnimation>();
        // Called without includeInactive, so animators on inactive objects are not picked up, and
        // matching by animator reference below keeps repeated calls from adding a character twice.
        foreach (var animator in GetComponentsInChildren<MoonAnimator>())
        {
            if (!Entries.Exists(entry => entry.Animator == animator))
            {
                Entries.Add(new AnimationTestEntry { Animator = animator, Animations = new List<MoonAnimation>(animations) });
            }
        }

        UpdateGroups();
    }

    /// <summary>
    /// Rebuilds RootGroup after the hierarchy below this object: each group holds the entries
    /// below its transform, and a subgroup for each child with entries below it.
    /// </summary>
    [ContextMenu("Update groups")]
    public void UpdateGroups()
    {
        Group Build(Transform t)
        {
            // Includes inactive transforms; t itself comes first here, so the filter needs an
            // index above 0, and an entry sitting on t counts only for groups above t.
            var below = t.GetComponentsInChildren<Transform>(true);
            var group = new Group
            {
                Transform = t,
                Name = t.name,
                Entries = Entries.FindAll(e => System.Array.IndexOf(below, e.Transform) > 0),
                SubGroups = new List<Group>(),
            };

            foreach (Transform child in t)
            {
                var subGroup = Build(child);
                // Children without entries below them are dropped, although their subtree has
                // already been searched.
                if (subGroup.Entries.Count > 0)
                {
                    group.SubGroups.Add(subGroup);
                }
            }

            return group;
        }

        RootGroup = Build(transform);
        // Rebuilding replaces every UI element, so all expanded nodes collapse.
        InitUiElements();
    }

    private void InitUiElements()
    {
        // Entries become leaves; a group gets one child element per node from GetChildren, and one
        // with no such nodes gets no expand button.
        IHierarchyUiElement Create(IToogleGroup group)
        {
            var element = new ToggleElementButton(group);
            if (group is IToogleGroupWithChildren withChildren)
            {
                foreach (var child in withChildren.GetChildren())
                {
                    element.AddChildren(Create(child));
                }
            }

            return element;
        }

        m_uiRoot = Create(RootGroup);
        m_changesPerSecElement = new IntElement("Changes per sec", value => ChangesPerSec = value, () => ChangesPerSec);
        m_layersElement = new IntElement("Layers", value => m_amountOfLayers = value, () => m_amountOfLayers);
    }

    protected void OnGUI()
    {
        // The show toggle is always drawn; the sliders and the tree only while it is on.
        m_show = GUILayout.Toggle(m_show, "Animation tester");
        if (!m_show)
            return;

        m_scroll = GUILayout.BeginScrollView(m_scroll);
        m_changesPerSecElement.Draw();
        m_layersElement.Draw();
        m_uiRoot.Draw();
        GUILayout.EndScrollView();
    }
}

/// <summary>
/// Once Init has run, playing, stopping or setting a vector or float parameter on a mapped source
/// animation is forwarded to its associated animation; unmapped animations are ignored.
/// </summary>
[System.Serializable]
public class MoonAnimationAssociation
{
    /// <summary>
    /// Source-to-associated pairs; when a Source appears twice, the later pair wins in the lookup.
    /// </summary>
    public List<AnimationAssociationEntry> Entries;

    [System.Serializable]
    public class AnimationAssociationEntry
    {
        public MoonAnimation Source;
        public MoonAnimation Associated;
    }

    public bool IsInitialized { get; private set; }

    private void OnAnimationPlayedOnSource(IAnimation animation, IActiveAnimation activeAnimation, int priority,
        System.Func<bool> continueCondition)
    {
        if
        (animation is MoonAnimation casted
         && m_entriesDictionary.TryGetValue(casted, out var associatedMoonAnimation))
        {
            // The callback gets the associated animation with the source's priority and continue
            // condition, but null in place of an active animation.
            m_associatedAnimationReturned(associatedMoonAnimation, null, priority, continueCondition);
        }
    }

    private void OnAnimationStoppedOnSource(IAnimation animation, IActiveAnimation activeAnimation)
    {
        if
        (animation is MoonAnimation casted
         && m_entriesDictionary.TryGetValue(casted, out var associatedMoonAnimation))
        {
            m_associatedAnimationStopped(associatedMoonAnimation, null);
        }
    }

    private void OnVectorSet(VectorAnimationParameter parameter, Vector3 value)
    {
        if
        (parameter.IAnimation is MoonAnimation casted
         && m_entriesDictionary.TryGetValue(casted, out var associatedMoonAnimation))
        {
            associatedMoonAnimation.Vector = value;
        }
    }

    private void OnFloatSet(FloatAnimationParameter parameter, float value)
    {
        if
        (parameter.IAnimation is MoonAnimation casted
         && m_entriesDictionary.TryGetValue(casted, out var associatedMoonAnimation))
        {
            associatedMoonAnimation.Float = value;
        }
    }

    public void Init(MoonAnimator sourceAnimator,
        System.Action<MoonAnimation, IActiveAnimation, int, System.Func<bool>> associatedAnimationReturned,
        MoonAnimator matchingAnimator, [System.Runtime.InteropServices.Optional] System.Action<MoonAnimation, IActiveAnimation> associatedAnimationStopped)
    {
        // Runs once: later calls return at once even with other animators or callbacks, and the
        // lookup keeps Entries as it was at the first call.
        if (IsInitialized)
            return;
        IsInitialized = true;
        m_sourceAnimator = sourceAnimator;
        m_matchingAnimator = matchingAnimator;
        // Missing callbacks become no-ops, so the handlers can call them unchecked.
        m_associatedAnimationReturned = associatedAnimationReturned ?? ((a, b, i, t) => { });
        m_associatedAnimationStopped = associatedAnimationStopped ?? ((a, b) => { });

        sourceAnimator.OnPlayAnimation += OnAnimationPlayedOnSource;
        sourceAnimator.OnStopAnimation += OnAnimationStoppedOnSource;

        foreach (var entry in Entries)
        {
            entry.Source.SetOnVectorSet(OnVectorSet);
            entry.Source.SetOnFloatSet(OnFloatSet);
        }

        CreateDictionary();
    }

    /// <summary>
    /// Detaches only the play and stop handlers; IsInitialized stays true, so a later Init does
    /// nothing.
    /// </summary>
    public void Reset()
    {
        if (m_sourceAnimator == null)
            return;
        m_sourceAnimator.OnPlayAnimation -= OnAnimationPlayedOnSource;
        m_sourceAnimator.OnStopAnimation -= OnAnimationStoppedOnSource;
    }

    private void CreateDictionary()
    {
        m_entriesDictionary.Clear();
        foreach (var entry in Entries)
            m_entriesDictionary[entry.Source] = entry.Associated;
    }

    private readonly Dictionary<MoonAnimation, MoonAnimation> m_entriesDictionary = new Dictionary<MoonAnimation, MoonAnimation>();
    private MoonAnimator m_sourceAnimator;
    private MoonAnimator m_matchingAnimator;
    private System.Action<MoonAnimation, IActiveAnimation, int, System.Func<bool>> m_associatedAnimationReturned;
    private System.Action<MoonAnimation, IActiveAnimation> m_associatedAnimationStopped;

    /// <summary>
    /// Copies time, normalized time, speed and priority from source to slave. Two continuous
    /// animations sync directly, and two blended ones sync container by container when both lists
    /// are ILists of equal length. Any other pairing is left untouched.
    /// </summary>
    public static void SyncAnimations(IActiveAnimation source, IActiveAnimation slave)
    {
        void Sync(IActiveAnimation s, IActiveAnimation sl)
        {
            sl.Time = s.Time;
            sl.NormalizedTime = s.NormalizedTime;
            sl.Speed = s.Speed;
            sl.Priority = s.Priority;
        }

        if (source is ActiveContinuousAnimation sourceCasted &&
            slave is ActiveContinuousAnimation slaveCasted)
        {
            Sync(sourceCasted, slaveCasted);
            return;
        }

        if (source is ActiveBlendedAnimation sourceBlended &&
            slave is ActiveBlendedAnimation slaveBlended &&
            sourceBlended.ActiveAnimations is IList<MoonAnimator.ActiveBlendedAnimation.ActiveAnimationContainer>
                sourceList &&
            slaveBlended.ActiveAnimations is IList<MoonAnimator.ActiveBlendedAnimation.ActiveAnimationContainer>
                slaveList
            && sourceList.Count == slaveList.Count)
        {
            for (int i = 0; i < sourceList.Count; i++)
            {
                Sync(sourceList[i], slaveList[i]);
            }
        }
    }
}

/// <summary>
/// Each enable starts a new play of Animation at Priority, and each disable requests a stop of the
/// play started last.
/// </summary>
public class PlayAnimation : MonoBehaviour {
    public MoonAnimator Animator;
    public MoonAnimation Animation;
    public int Priority;
    IActiveAnimation m_activeAnimation;

    protected void OnEnable()
    {
        m_activeAnimation = Animator.Play(Animation, Priority);
    }

    protected void OnDisable()
    {
        m_activeAnimation.RequestStop();
    }
}
