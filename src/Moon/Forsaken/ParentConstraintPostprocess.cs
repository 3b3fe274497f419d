using UnityEngine;

namespace Moon.Forsaken
{
    /// <summary>
    /// Runs in edit mode as well, so constraint results can be previewed without entering play
    /// mode.
    /// </summary>
    [ExecuteInEditMode]
    public class ParentConstraintPostprocess : RiggingPostprocess, IAnimationPostProcessControllable
    {
        public int OrderNumber;

        public bool disableIkHits;

        public bool constraintPosition;

        public bool constraintRotation;

        public Transform parent1;

        public Transform parent2;

        public bool maintainOffset;

        public bool viewInEditor;

        /// <summary>
        /// Each entry is one transform held by parent1 and parent2; constraintPosition and
        /// constraintRotation choose which channels are written.
        /// </summary>
        public ConstraintTransformData[] constraintedObjects;

        public Transform parent1TransformGroup;

        public Transform parent2TransformGroup;

        public void PreCalculate()
        {
        }

        public override void Process(float deltaTime)
        {
        }

        public override int Order => 0;

        /// <summary>
        /// Writes the constrained result for a single entry of constraintedObjects.
        /// </summary>
        private void UpdateConstraintTransform(ConstraintTransformData constraintTransformData)
        {
        }

        public void ApplyAnimationControlData(AnimationPostProcessControlData data)
        {
        }
    }
}
