/*
 * Moves the target of a LimbIK component on this object toward ground found by a cast from an
 * anchor point, then runs that solver. Each Process measures the limb from the previous cast's end
 * point, builds an animation end point along EndPointLocalSpaceNormal, casts again to refresh the
 * end point and ground normal, and blends the two by AlignFootToGround before setting the target.
 * The gizmos draw the tuning distances as marks below the anchor, plus the plane of the last
 * ground normal.
 */
using Unity.Mathematics;
using UnityEngine;
using RootMotion.FinalIK;

namespace Moon
{
    public class IkLimbPostprocess : AnimationPostprocess
    {
        public int OrderNumber;

        [Tooltip("Skeleton root transform")]
        public Transform Root;

        [Tooltip("Foot radius")]
        public float Radius;

        [Tooltip("Use Raycast instead of Sphere cast to detect ground")]
        public bool UseRayCast;

        [Tooltip("Foot anchor")]
        public Vector3 Anchor;

        [Tooltip("Distance that foot can move up")]
        public float InnerDistance;

        [Tooltip("Distance that foot can move down")]
        public float OuterDistance;

        [Tooltip("Top distance from the ground in animation, after which animation position is used instead of IK")]
        public float GroundHigh;

        [Tooltip("Height of ground, where the foot is supposed to land")]
        public float GroundTarget;

        [Tooltip("Lower distance from the ground in animation, after which IK overrides animation")]
        public float GroundLow;

        [Tooltip("Layers to cast against")]
        public LayerMask LayerMask;

        [Tooltip("If false, Z of raycast is always 0")]
        public bool Raycast3D;

        [Tooltip("Rotate foot to ground")]
        public float AlignFootToGround;

        [Tooltip("Direction from the anchor toward the limb's end point")]
        public Vector3 EndPointLocalSpaceNormal;

        int m_layerMask;

        /// <summary>
        /// Awake only looks this up and never adds one, so Process needs a LimbIK with a solver
        /// target already on this object.
        /// </summary>
        RootMotion.FinalIK.LimbIK m_solver;

        /// <summary>
        /// Ground normal from the last Cast, or EndPointLocalSpaceNormal when nothing was hit; only
        /// the gizmos read it.
        /// </summary>
        Vector3 m_groundNormal;

        /// <summary>
        /// End point from the last Cast; Process reads it before calling Cast, so the limb length
        /// uses the previous frame's value, which is zero before the first cast.
        /// </summary>
        Vector3 m_resultEndPosition;

        public override int Order => OrderNumber;
        

        public void Awake()
        {
            m_solver = gameObject.GetComponent<RootMotion.FinalIK.LimbIK>();
        }

        public void OnDrawGizmosSelected()
        {
            Gizmos.color = Color.red;
            Vector3 anchorPosition = transform.TransformPoint(Anchor);
            Gizmos.DrawLine(anchorPosition, anchorPosition + Radius * Vector3.right);
            Gizmos.DrawLine(anchorPosition, anchorPosition - Radius * Vector3.right);

            Gizmos.color = Color.yellow;
            anchorPosition = transform.TransformPoint(Anchor - InnerDistance * Vector3.up);
            Gizmos.DrawLine(anchorPosition, anchorPosition + Radius * Vector3.right);
            Gizmos.DrawLine(anchorPosition, anchorPosition - Radius * Vector3.right);


            anchorPosition = transform.TransformPoint(Anchor - OuterDistance * Vector3.up);
            Gizmos.color = Color.cyan;
            Gizmos.DrawLine(anchorPosition, anchorPosition + Radius * Vector3.right);
            Gizmos.DrawLine(anchorPosition, anchorPosition - Radius * Vector3.right);
            
            anchorPosition = transform.TransformPoint(Anchor - GroundLow * Vector3.up);
            Gizmos.color = Color.gray;
            Gizmos.DrawLine(anchorPosition, anchorPosition + Radius * Vector3.right);
            Gizmos.DrawLine(anchorPosition, anchorPosition - Radius * Vector3.right);

            anchorPosition = transform.TransformPoint(Anchor - GroundHigh * Vector3.up);
            Gizmos.color = Color.white;
            Gizmos.DrawLine(anchorPosition, anchorPosition + Radius * Vector3.right);
            Gizmos.DrawLine(anchorPosition, anchorPosition - Radius * Vector3.right);

            anchorPosition = transform.TransformPoint(Anchor - GroundTarget * Vector3.up);
            Gizmos.color = Color.magenta;
            Gizmos.DrawLine(anchorPosition, anchorPosition + Radius * Vector3.right);
            Gizmos.DrawLine(anchorPosition, anchorPosition - Radius * Vector3.right);

            Gizmos.color = Color.green;
            // The four green lines, each Radius long from transform.position + Anchor, span the
            // plane perpendicular to the last ground normal.
            Ray ray = new Ray(transform.position + Anchor, Perpendicular3(m_groundNormal));
            Gizmos.DrawLine(ray.origin, ray.origin + Radius * ray.direction);

            ray = new Ray(transform.position + Anchor, -Perpendicular3(m_groundNormal));
            Gizmos.DrawLine(ray.origin, ray.origin + Radius * ray.direction);

            ray = new Ray(transform.position + Anchor, Vector3.Cross(m_groundNormal, Perpendicular3(m_groundNormal)));
            Gizmos.DrawLine(ray.origin, ray.origin + Radius * ray.direction);

            ray = new Ray(transform.position + Anchor, -Vector3.Cross(m_groundNormal, Perpendicular3(m_groundNormal)));
            Gizmos.DrawLine(ray.origin, ray.origin + Radius * ray.direction);
        }

        public override void Process(float deltaTime)
        {
            // Without a Root, the parent is used; up then comes from Root's parent, so a set Root
            // needs a parent, and only a null Root falls back to world up.
            if (Root == null)
                Root = transform.parent;
            // Length of limb.
            var globalUp = (Root == null) ? Vector3.up : Root.parent.up;
            // Signed distance along up from the anchor to the previous end point: an anchor at
            // height 1 and an end at 0.2, with world up, give -0.8.
            var limblength = Vector3.Dot(m_resultEndPosition - (transform.position + Anchor), globalUp);
            Debug.DrawLine(Anchor + transform.position, m_resultEndPosition, Color.white);

            // Animation endpoint relative to limb.
            Vector3 animationEndPoint = EndPointLocalSpaceNormal * limblength + transform.position + Anchor;
            Debug.DrawLine(transform.position + Anchor, animationEndPoint, Color.yellow);

            // Cast raycast
            Cast();
            Debug.DrawLine(transform.position + Anchor, m_resultEndPosition, Color.cyan);

            // What the weight of the hit is. Min if there is none.
            var groundWeight = ComputeGroundWeight(m_resultEndPosition);
            Debug.DrawLine(transform.position + Anchor, Vector3.Lerp(animationEndPoint, AlignFootToGround * m_resultEndPosition, groundWeight), Color.green);
            Debug.DrawLine(transform.position + Anchor, Vector3.Lerp(m_resultEndPosition, animationEndPoint, AlignFootToGround), Color.red);

            // AlignFootToGround 0 keeps the cast end, 1 gives the animation end point, and 0.5
            // their midpoint; the ground weight is 1, so the blend is used as it is.
            Vector3 result = Vector3.Lerp(m_resultEndPosition, animationEndPoint, AlignFootToGround) * groundWeight;
            m_solver.solver.target.position = result;

            m_solver.UpdateSolverExternal();
        }

        void Cast()
        {
            // The cast runs from the anchor along EndPointLocalSpaceNormal for InnerDistance +
            // Radius times that vector's length: with a downward unit normal, InnerDistance 0.5
            // and Radius 0.1, the no-hit point lies 0.6 below the anchor.
            var endNoHit = EndPointLocalSpaceNormal * (InnerDistance + Radius) + transform.position + Anchor;
            var end = transform.position + Anchor;
            // The cast runs from the anchor toward the no-hit point.
            var castDirection = endNoHit - end;
            if (!UseRayCast)
            {
                RaycastHit hitInfo;
                var hitSomething = Physics.SphereCast(end , Radius, castDirection, out hitInfo, castDirection.magnitude, LayerMask);
                // The distance is how far the sphere's center travelled, so the foot's center ends up
                // one radius off the surface.
                m_resultEndPosition = hitSomething ? (castDirection.normalized * hitInfo.distance + end) : endNoHit;
                // On a miss, the end point is the no-hit point and the normal falls back to
                // EndPointLocalSpaceNormal.
                m_groundNormal = hitSomething ? hitInfo.normal : EndPointLocalSpaceNormal;
             
            }
            else
            {
                RaycastHit hitInfo;
                var hitSomething = Physics.Raycast(end, castDirection, out hitInfo, castDirection.magnitude, LayerMask);
                // Same fallbacks as the sphere cast; here the hit distance puts the end point on
                // the surface itself.
                m_resultEndPosition = hitSomething ? (castDirection.normalized * hitInfo.distance + end) : endNoHit;
                m_groundNormal = hitSomething ? hitInfo.normal : EndPointLocalSpaceNormal;
            }
        }

        /// <summary>
        /// Returns 1 for any position.
        /// </summary>
        float ComputeGroundWeight(Vector3 localPosition)
        {
            return 1.0f;
        }


        /// <summary>
        /// Returns a unit vector perpendicular to v, taken from its cross product with right, or
        /// with up when mathext.apporx judges the first result's squared length to be zero: v = (1,
        /// 0, 0) gives (0, 0, -1).
        /// </summary>
        static Vector3 Perpendicular3(Vector3 v)
        {
            Vector3 d = Vector3.Cross(Vector3.right, v);
            if (mathext.apporx(d.sqrMagnitude))
                d = Vector3.Cross(Vector3.up, v);
            return d.normalized;
        }
    }
}
