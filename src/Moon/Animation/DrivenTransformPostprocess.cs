using Moon.Forsaken;

using UnityEngine;

namespace Moon.Animation
{
    [ExecuteInEditMode]
    public class DrivenTransformPostprocess : RiggingPostprocess, IAnimationPostProcessControllable
    {
        /// <summary>
        /// Lets another component supply the driver value in place of DriverObject.
        /// </summary>
        public interface IDrivenTransformSetupProgressProvider
        {
            float ProvideProgress();
        }

        public int OrderNumber;

        [Header("Driver")]
        public Transform DriverObject;

        /// <summary>
        /// Picks which channel of DriverObject is read as the driving scalar.
        /// </summary>
        public DriveAttribute DriveAttr;

        [Header("Driven")]
        public Transform DrivenObject;

        public bool AffectPosition;

        [ConditionalField("AffectPosition", true)]
        public Vector3 PositionMultiplier;

        public bool AffectRotation;

        [ConditionalField("AffectRotation", true)]
        public Vector3 RotationMultiplier;

        public bool AffectScale;

        [ConditionalField("AffectScale", true)]
        public Vector3 ScaleMultiplier;

        /// <summary>
        /// Last driver value, kept so DrivenObject is only updated when the value changes.
        /// </summary>
        private float m_previousValue;

        private IDrivenTransformSetupProgressProvider m_progressProvider;

        /// <summary>
        /// Previous driver, remembered so OnValidate can react when DriverObject is reassigned.
        /// </summary>
        private Transform m_driverObjectPrev;

        public override int Order => 0;

        private float GetSelectedValue()
        {
            return default;
        }

        private void DriveObject()
        {
        }

        /// <summary>
        /// Linear remap per axis from one range to another; for example 5 in 0..10 maps to 50 in
        /// 0..100.
        /// </summary>
        private Vector3 Remap(Vector3 value, Vector3 from1, Vector3 to1, Vector3 from2, Vector3 to2)
        {
            return default;
        }

        private float GetProgressProviderValue()
        {
            return default;
        }

        /// <summary>
        /// Runs after inspector edits, so DrivenObject stays consistent with the changed settings.
        /// </summary>
        public void OnValidate()
        {
        }

        public override void Process(float deltaTime)
        {
        }

        public void ApplyAnimationControlData(AnimationPostProcessControlData data)
        {
        }
    }
}
