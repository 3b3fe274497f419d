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

        public override int Order => OrderNumber;

        /// <summary>
        /// The DriveAttr channel of DriverObject's local pose (rotations as signed Euler angles in
        /// degrees), or the progress provider's value.
        /// </summary>
        private float GetSelectedValue()
        {
            switch (DriveAttr)
            {
                case DriveAttribute.rotateX:
                    return SignedAngle(DriverObject.localEulerAngles.x);
                case DriveAttribute.rotateY:
                    return SignedAngle(DriverObject.localEulerAngles.y);
                case DriveAttribute.rotateZ:
                    return SignedAngle(DriverObject.localEulerAngles.z);
                case DriveAttribute.positionX:
                    return DriverObject.localPosition.x;
                case DriveAttribute.positionY:
                    return DriverObject.localPosition.y;
                case DriveAttribute.positionZ:
                    return DriverObject.localPosition.z;
                case DriveAttribute.scaleX:
                    return DriverObject.localScale.x;
                case DriveAttribute.scaleY:
                    return DriverObject.localScale.y;
                case DriveAttribute.scaleZ:
                    return DriverObject.localScale.z;
                case DriveAttribute.progressProvider:
                    return GetProgressProviderValue();
                default:
                    return 0f;
            }
        }

        private static float SignedAngle(float angle)
        {
            return angle > 180f ? angle - 360f : angle;
        }

        /// <summary>
        /// When the driver value or the weight changed, each affected channel of DrivenObject's
        /// local pose becomes its rest value (taken when added to the animator) plus the driver
        /// value mapped from 0..1 onto 0..multiplier and scaled by TotalWeight: added to position
        /// and scale, and turned by as Euler angles in degrees after the rest rotation.
        /// </summary>
        private void DriveObject()
        {
            var value = GetSelectedValue();
            var weight = TotalWeight;
            if (value == m_previousValue && weight == m_previousWeight)
                return;
            m_previousValue = value;
            m_previousWeight = weight;

            var driver = new Vector3(value, value, value);

            if (AffectPosition)
                DrivenObject.localPosition = m_restLocalPosition + Remap(driver, Vector3.zero, Vector3.one, Vector3.zero, PositionMultiplier) * weight;
            if (AffectRotation)
                DrivenObject.localRotation = m_restLocalRotation * Quaternion.Euler(Remap(driver, Vector3.zero, Vector3.one, Vector3.zero, RotationMultiplier) * weight);
            if (AffectScale)
                DrivenObject.localScale = m_restLocalScale + Remap(driver, Vector3.zero, Vector3.one, Vector3.zero, ScaleMultiplier) * weight;
        }

        private float m_previousWeight;

        private Vector3 m_restLocalPosition;

        private Quaternion m_restLocalRotation = Quaternion.identity;

        private Vector3 m_restLocalScale = Vector3.one;

        /// <summary>
        /// Linear remap per axis from one range to another; for example 5 in 0..10 maps to 50 in
        /// 0..100.
        /// </summary>
        private Vector3 Remap(Vector3 value, Vector3 from1, Vector3 to1, Vector3 from2, Vector3 to2)
        {
            return new Vector3(
                (value.x - from1.x) / (to1.x - from1.x) * (to2.x - from2.x) + from2.x,
                (value.y - from1.y) / (to1.y - from1.y) * (to2.y - from2.y) + from2.y,
                (value.z - from1.z) / (to1.z - from1.z) * (to2.z - from2.z) + from2.z);
        }

        /// <summary>
        /// The value of the IDrivenTransformSetupProgressProvider on DriverObject (on this object
        /// without a DriverObject); 0 without one.
        /// </summary>
        private float GetProgressProviderValue()
        {
            if (m_progressProvider == null)
                m_progressProvider = DriverObject != null ? DriverObject.GetComponent<IDrivenTransformSetupProgressProvider>() : GetComponent<IDrivenTransformSetupProgressProvider>();

            return m_progressProvider != null ? m_progressProvider.ProvideProgress() : 0f;
        }

        /// <summary>
        /// Runs after inspector edits, so DrivenObject stays consistent with the changed settings.
        /// </summary>
        public void OnValidate()
        {
            if (DriverObject != m_driverObjectPrev)
            {
                m_driverObjectPrev = DriverObject;
                m_progressProvider = null;
            }

            // NaN equals no value, so the next Process drives the object again.
            m_previousValue = float.NaN;
        }

        /// <summary>
        /// Takes DrivenObject's current local pose as its rest pose.
        /// </summary>
        public override void OnAddedToAnimator(MoonAnimator animator)
        {
            m_previousValue = float.NaN;
            if (DrivenObject == null)
                return;

            m_restLocalPosition = DrivenObject.localPosition;
            m_restLocalRotation = DrivenObject.localRotation;
            m_restLocalScale = DrivenObject.localScale;
        }

        public override void Process(float deltaTime)
        {
            if (DrivenObject == null || (DriverObject == null && DriveAttr != DriveAttribute.progressProvider))
                return;

            DriveObject();
        }

        /// <summary>
        /// The data's Target, when set, becomes DriverObject; Params0.x (clamped to 0..1) becomes
        /// the Weight.
        /// </summary>
        public void ApplyAnimationControlData(AnimationPostProcessControlData data)
        {
            if (data.Target != null)
                DriverObject = data.Target;
            Weight = Mathf.Clamp(data.Params0.x, 0f, 1f);
        }
    }
}
