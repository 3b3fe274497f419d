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

        /// <summary>
        /// With maintainOffset, keeps each entry's current position and rotation relative to each
        /// parent as its offsets; otherwise the offsets are none and the entry follows the parents'
        /// own pose.
        /// </summary>
        public void PreCalculate()
        {
            foreach (var data in constraintedObjects)
            {
                data.Parent1OffsetVector = Vector3.zero;
                data.Parent2OffsetVector = Vector3.zero;
                data.Parent1RotationOffset = Quaternion.identity;
                data.Parent2RotationOffset = Quaternion.identity;

                if (!maintainOffset)
                    continue;

                data.Parent1OffsetVector = parent1.InverseTransformPoint(data.ConstrainedObject.position);
                data.Parent1RotationOffset = Quaternion.Inverse(parent1.rotation) * data.ConstrainedObject.rotation;

                if (parent2 != null)
                {
                    data.Parent2OffsetVector = parent2.InverseTransformPoint(data.ConstrainedObject.position);
                    data.Parent2RotationOffset = Quaternion.Inverse(parent2.rotation) * data.ConstrainedObject.rotation;
                }
            }
        }

        public override void OnAddedToAnimator(MoonAnimator animator)
        {
            PreCalculate();
        }

        public override void Process(float deltaTime)
        {
            foreach (var data in constraintedObjects)
                UpdateConstraintTransform(data);
        }

        public override int Order => OrderNumber;

        /// <summary>
        /// Writes the constrained result for a single entry of constraintedObjects.
        /// </summary>
        /// <remarks>
        /// Each parent gives a pose (its pose with the entry's offset), the two are blended by
        /// BlendWeight (0 is parent1, 1 is parent2; parent1 alone without parent2), and the entry
        /// moves there by TotalWeight in the channels constraintPosition and constraintRotation
        /// select.
        /// </remarks>
        private void UpdateConstraintTransform(ConstraintTransformData constraintTransformData)
        {
            var data = constraintTransformData;
            var target = data.ConstrainedObject;

            var position = parent1.TransformPoint(data.Parent1OffsetVector);
            var rotation = parent1.rotation * data.Parent1RotationOffset;
            if (parent2 != null)
            {
                position = Vector3.Lerp(position, parent2.TransformPoint(data.Parent2OffsetVector), data.BlendWeight);
                rotation = Quaternion.Slerp(rotation, parent2.rotation * data.Parent2RotationOffset, data.BlendWeight);
            }

            var weight = TotalWeight;
            if (constraintPosition)
                target.position = Vector3.Lerp(target.position, position, weight);
            if (constraintRotation)
                target.rotation = Quaternion.Slerp(target.rotation, rotation, weight);
        }

        /// <summary>
        /// Params0.x becomes the BlendWeight of every entry.
        /// </summary>
        public void ApplyAnimationControlData(AnimationPostProcessControlData data)
        {
            foreach (var entry in constraintedObjects)
                entry.BlendWeight = data.Params0.x;
        }
    }
}
