using UnityEngine;

namespace Moon
{
    /// <summary>
    /// Parameters every animator reads.
    /// </summary>
    public static class MoonAnimatorParameterDefinition
    {
        /// <summary>
        /// The weight an animation starts playing with, from 0 to 1; 1 unless set.
        /// </summary>
        public static class Weight
        {
            private static FloatAnimationParameter s_instance;

            public static FloatAnimationParameter Instance
            {
                get
                {
                    if (s_instance == null)
                    {
                        s_instance = ScriptableObject.CreateInstance<FloatAnimationParameter>();
                        s_instance.Name = "Weight";
                        s_instance.MaxValue = 1f;
                        s_instance.DefaultValue = 1f;
                    }

                    return s_instance;
                }
            }
        }
    }
}
