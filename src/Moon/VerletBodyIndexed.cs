using System.Runtime.InteropServices;
using UnityEngine;

namespace Moon
{
    public partial class VerletBodyIndexed
    {
        /// <summary>
        /// Point integrated by position Verlet; velocity is implied by Position minus PrevPosition.
        /// </summary>
        public struct Point
        {
            public const float ImovableMass = float.PositiveInfinity;

            public Vector3 PrevPosition;
            public Vector3 Position;
            public Vector3 Acceleration;
            public float Damping;
            public float InverseMass;

            public float Mass
            {
                // Zero inverse mass marks a fixed point and reads back as infinite mass; setting
                // Mass to infinity gives InverseMass 0.
                get => InverseMass == 0f ? ImovableMass : 1f / InverseMass;
                set => InverseMass = 1f / value;
            }

            public void AddForce(Vector3 force)
            {
                // Force is scaled by inverse mass, so a fixed point gains no acceleration from it.
                Acceleration += InverseMass * force;
            }

            public void AddAcceleration(Vector3 acceleration)
            {
                Acceleration += acceleration;
            }
        }

        public struct Link
        {
            public const int Equality = 0;
            public const int InEqualityLessThan = 1;
            public const int InEqualityGreaterThan = 2;

            public int IndexP0;
            public int IndexP1;
            public float RestDistance;
            public float Stiffness;
            public float VelocityScale;
            public int Type;
        }

        public struct RotationLink
        {
            public int Index;
            public float Stiffness;
            public float VelocityScale;
        }

        public struct AngularConstraint
        {
            public int IndexL0;
            public int IndexL1;
            public float MaxAngle;
            /// <summary>
            /// Defaults to 180 in AddAngularConstraint.
            /// </summary>
            public float MaxAngle2;
            public Vector3 up;
        }

        public struct CollisionConstraint
        {
            public int idx;
            public Vector3 normal;
            public Vector3 qs;
        }

        private const float KindaSmallNumber = 1e-4f;


        public Link[] Links;
        public RotationLink[] RotationLinks;
        public AngularConstraint[] AngularConstraints;
        public CollisionConstraint[] CollisionConstraints;
        public int CollisionConstraintsCount;

        public float RotationCenterRatio;
        public bool RotationLocalSpaceExp;

        public Point[] Points;
        public int RigPositionsIndex;
        public Vector3 RootWsPosition;

        public int LinksAccuracy;
        public Vector3 Gravity;
        public float DistanceTolerance;
        public float AngleTolerance;
        public float SpringDampingFactor;

        public bool UseCollisionPlane;
        public Vector3 CollisionPlanePoint; 
        public Vector3 CollisionPlaneNormal;

        public int AddPoint(Vector3 position, float mass = 1.0f, float damping = 0.9f)
        {
            Point point = new Point();
            point.Position = position;
            point.PrevPosition = position;
            point.Mass = mass;
            point.Damping = damping;

            return HelperEx.AddElementToEnd(ref Points, point);
        }

        public int AddLink(int indexP0, int indexP1, float restDistance, float stiffness, int type = 0, float velScale = 1.0f)
        {
            Link link = new Link();

            link.IndexP0 = indexP0;
            link.IndexP1 = indexP1;
            link.RestDistance = restDistance;
            link.Stiffness = stiffness;
            link.VelocityScale = velScale;
            link.Type = type;

            return HelperEx.AddElementToEnd(ref Links, link);
        }

        public int AddRotationLink(int index, float stiffness, float velScale)
        {
            RotationLink link = new RotationLink();

            link.Index = index;
            link.Stiffness = stiffness;
            link.VelocityScale = velScale;

            return HelperEx.AddElementToEnd(ref RotationLinks, link);
        }

        public int AddAngularConstraint(int indexL0, int indexL1, float maxAngle, float maxAngle2 = 180)
        {
            AngularConstraint constraint = new AngularConstraint();

            constraint.IndexL0 = indexL0;
            constraint.IndexL1 = indexL1;
            constraint.MaxAngle = maxAngle;
            constraint.MaxAngle2 = maxAngle2;

            return HelperEx.AddElementToEnd(ref AngularConstraints, constraint);
        }

        /// <summary>
        /// Keeps the array allocated so the next frame reuses it.
        /// </summary>
        public void ClearCollisionConstraints()
        {
            CollisionConstraintsCount = 0;
        }

        public int AddCollisionConstraint(int idx, in Vector3 normal, in Vector3 qs)
        {
            var constraint = new CollisionConstraint
            {
                idx = idx,
                normal = normal,
                qs = qs,
            };

            // Grows to at least 4 and then doubles; entries past CollisionConstraintsCount are
            // stale and ignored.
            if (CollisionConstraints == null || CollisionConstraintsCount >= CollisionConstraints.Length)
                System.Array.Resize(ref CollisionConstraints, Mathf.Max(4, CollisionConstraintsCount * 2));

            CollisionConstraints[CollisionConstraintsCount] = constraint;
            return CollisionConstraintsCount++;
        }

        /// <summary>
        /// Order per step is integrate, links, angles, plane, colliders; later stages override
        /// earlier corrections.
        /// </summary>
        public void Update(float dt, [Optional] Transform[] colliders, int colliderCount = 0)
        {
            if (dt <= 0f)
                return;

            // Zero means unset and falls back to 4 iterations.
            if (LinksAccuracy == 0)
                LinksAccuracy = 4;

            for (int i = 0; i < Points.Length; ++i)
            {
                Point point = Points[i];

                Vector3 displacement = point.Position - point.PrevPosition;
                // Gravity is skipped along with forces for fixed points, so they stay put unless
                // moved directly.
                Vector3 accSquare = (point.Acceleration + Gravity) * (point.InverseMass > 0f ? dt * dt : 0f);

                // Damping scales the implied velocity each step: 0.9 keeps 90% of last step's
                // displacement, 1 keeps all of it.
                Vector3 newPosition = point.Position + point.Damping * displacement + accSquare;
                point.PrevPosition = point.Position;
                point.Position = newPosition;

                // Accumulated forces apply to one step only and must be re-added before every
                // Update.
                point.Acceleration = Vector3.zero; // all forces are resetting every loop !!
                Points[i] = point;
            }

            ComputeLinksConstraints(dt);
            ComputeAngularConstraints();

            if (UseCollisionPlane)
            {
                ComputePlaneCollisions(CollisionPlaneNormal, CollisionPlanePoint);
            }

            if (colliderCount > 0)
            {
                ComputeColliders(colliders, colliderCount);
            }
        }

        /// <summary>
        /// Only points and links are released; rotation links, angular and collision constraints
        /// stay.
        /// </summary>
        public void Clear()
        {
            Points = null;
            Links = null;
        }

        public void MoveSimulationToOrigin()
        {
            // Shifts everything so the point at RigPositionsIndex lands at the origin.
            MoveSimulationToBy(-Points[RigPositionsIndex].Position);
        }

        public void SetCollisionPlace(in Vector3 normal, in Vector3 position)
        {
            CollisionPlaneNormal = normal;
            CollisionPlanePoint = position;
        }

        public Vector3 GetPointPosition(int index)
        {
            return Points[index].Position;
        }

        /// <summary>
        /// Setting both positions teleports the point without giving it velocity.
        /// </summary>
        public void SetPointCurrentAndPrevPositions(int index, Vector3 position)
        {
            Point point = Points[index];
            point.PrevPosition = position;
            point.Position = position;
            Points[index] = point;
        }

        public void AddForceToPoint(int index, Vector3 force)
        {
            // Indexes the array element directly so the struct is changed in place rather than a
            // copy.
            Points[index].AddForce(force);
        }

        public void SetLinkRestDistance(int index, float distance)
        {
            // Link is a struct, so it is copied out, edited and written back.
            Link link = Links[index];
            link.RestDistance = distance;
            Links[index] = link;
        }
    }
}
