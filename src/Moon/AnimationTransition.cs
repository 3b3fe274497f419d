namespace Moon
{
    [System.Serializable]
    public class AnimationTransition : System.ICloneable
    {
        public MoonAnimation TargetAnimation;
        public MoonAnimation TransitionAnimation;

        public float Duration;
        public float CrossfadeFromSourceDuration;
        public float CrossfadeToTargetDuration;
        /// <summary>
        /// FormerlySerializedAs keeps data saved under the old field name, so assets written before
        /// the rename still load into this field. Removing the attribute drops those stored values.
        /// </summary>
        [UnityEngine.Serialization.FormerlySerializedAs("HasExitTime")]
        public bool HasExitRange;

        /// <summary>
        /// Assets saved with the old ExitNormalizedTime field load their value here as the start of
        /// the range.
        /// </summary>
        [UnityEngine.Serialization.FormerlySerializedAs("ExitNormalizedTime")]
        public float ExitRangeBegin;
        public float ExitRangeEnd;

        public float TargetNormalizedStartTime;

        /// <summary>
        /// Where the transition animation is placed relative to its end when the crossfade starts.
        /// </summary>
        public float TransitionEndOffsetTime;

        /// <summary>
        /// Only a transition with an animation of its own needs the animated crossfade.
        /// </summary>
        public bool IsAnimatedTransitonRequired()
        {
            return TransitionAnimation != null;
        }

        /// <summary>
        /// NonSerialized keeps this fold state out of saved assets, so every load starts it as
        /// false.
        /// </summary>
        [System.NonSerialized]
        [UnityEngine.HideInInspector]
        public bool IsFolded;

        public object Clone()
        {
            return MemberwiseClone();
        }

        public static class AnimationTransitionClipBoard
        {
            private static AnimationTransition m_resgisteredTransition;

            /// <summary>
            /// Keeps a copy, and hands out a fresh copy on each get, so neither side's later edits
            /// reach the other.
            /// </summary>
            public static void SaveTransition(AnimationTransition transition)
            {
                m_resgisteredTransition = (AnimationTransition)transition.Clone();
            }

            public static AnimationTransition GetTransition()
            {
                return (AnimationTransition)m_resgisteredTransition?.Clone();
            }

            public static bool ContainsTransition
            {
                get
                {
                    return m_resgisteredTransition != null;
                }
            }

            public static void Clear()
            {
                m_resgisteredTransition = null;
            }
        }
    }
}
