namespace Moon
{
    using System;
    using System.Collections.Generic;
    using Unity.Collections.LowLevel.Unsafe;
    using UnityEngine;
    using UnityEngine.Animations;
    using UnityEngine.Playables;
    
    public class MoonAnimatorSystem : MonoBehaviour
    {
        /// <summary>
        /// Previews are kept in a static list separate from animators registered through the
        /// RegisterAnimator hook.
        /// </summary>
        private static List<MoonAnimator> m_previewMoonAnimators;
        public static bool EnablePostprocessUpdate;
        public static bool EnablePostAnimationCullingOptimization;
        public static bool LogAnimatorsUpdate;
        /// <summary>
        /// Registration is routed through these static delegates, so they must be assigned before
        /// any animator registers.
        /// </summary>
        public static Func<MoonAnimator, InstanceRef<MoonAnimatorInstance>> RegisterAnimator;
        public static Action<InstanceRef<MoonAnimatorInstance>> UnregisterAnimator;
        /// <summary>
        /// Supplies the playable graph on demand rather than this system holding one itself.
        /// </summary>
        public static Func<PlayableGraph> PlayableGraph;
        
        public static void RegisterAnimatorForPreview(MoonAnimator animator) {
        }
        
        public static void UnregisterAnimatorForPreview(MoonAnimator animator) {
        }
        
        public static void UpdateMoonAnimatorPreviews(float currentTime) {
        }
        
        /// <summary>
        /// Static state outlives a scene, so it must be reset explicitly when statics are
        /// reinitialised.
        /// </summary>
        public static void ResetStatics() {
        }
        
        public void OnUpdate(float deltaTime) {
        }
        
        static MoonAnimatorSystem() {
        }
    }
}
