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

        /// <summary>
        /// Index of the chain's root point. Points before it are anchors the owner places, and
        /// points from RigPositionsIndex on are the animated (rig) positions of the points from
        /// FirstPoint on, one each; RigPositionsIndex at or before FirstPoint means no rig points.
        /// </summary>
        public int FirstPoint;
        /// <summary>
        /// Chain frame of the last UpdateStep. A field, so its address can be passed to UpdateStep.
        /// </summary>
        public Matrix4x4 PreviousLocalToWorldMatrix;
        /// <summary>
        /// Sphere colliders UpdateStep passes to Update.
        /// </summary>
        public Transform[] Colliders;
        public int ColliderCount;
        /// <summary>
        /// Phase of this body's turbulence in radians; each further point adds one radian.
        /// </summary>
        public float TurbulencePhase;
        /// <summary>
        /// Scales the turbulence down linearly toward the chain root.
        /// </summary>
        public bool AttenuateTurbulence;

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
        /// One step of a chain whose frame (root joint position, parent rotation) moved from
        /// *previousLocalToWorld to *localToWorld. The owner places the fixed points and the rig
        /// points before the call. rootLocalRotation comes in as the root joint's animated local
        /// rotation and goes out turned so that rootAxis follows the simulated first link.
        /// </summary>
        /// <param name="additionalForceIsAcceleration">additionalForce is applied as an acceleration (mass ignored) rather than as a force.</param>
        /// <param name="weight">At zero or below the points snap to their rig positions and are not simulated.</param>
        /// <param name="noExternalForces">Skips the additional force.</param>
        /// <param name="transformDeterminantChanged">The frame flipped handedness: the points are carried along with it instead of lagging.</param>
        /// <param name="turbulenceForce">Amplitude of the oscillating force added to every simulated point.</param>
        /// <param name="simulationTime">Phase time of the turbulence, in radians.</param>
        public unsafe void UpdateStep(ref Vector3 rootAxis, ref Quaternion rootLocalRotation, bool additionalForceIsAcceleration, Vector3 additionalForce, float weight, bool noExternalForces, bool transformDeterminantChanged, float deltaTime, Matrix4x4* previousLocalToWorld, Matrix4x4* localToWorld, ref Vector3 turbulenceForce, float simulationTime)
        {
            bool hasRigPoints = RigPositionsIndex > FirstPoint;
            int simulatedEnd = hasRigPoints ? RigPositionsIndex : Points.Length;
            int simulatedCount = simulatedEnd - FirstPoint;

            if (weight <= 0f)
            {
                if (hasRigPoints)
                {
                    for (int i = FirstPoint; i < simulatedEnd; ++i)
                    {
                        SetPointCurrentAndPrevPositions(i, Points[RigPositionsIndex + i - FirstPoint].Position);
                    }
                }
                *previousLocalToWorld = *localToWorld;
                return;
            }

            if (transformDeterminantChanged)
            {
                Matrix4x4 frameDelta = *localToWorld * previousLocalToWorld->inverse;
                for (int i = FirstPoint; i < simulatedEnd; ++i)
                {
                    Points[i].Position = frameDelta.MultiplyPoint(Points[i].Position);
                    Points[i].PrevPosition = frameDelta.MultiplyPoint(Points[i].PrevPosition);
                }
            }

            for (int i = FirstPoint; i < simulatedEnd; ++i)
            {
                if (!noExternalForces)
                {
                    if (additionalForceIsAcceleration)
                        Points[i].AddAcceleration(additionalForce);
                    else
                        Points[i].AddForce(additionalForce);
                }

                if (turbulenceForce != Vector3.zero)
                {
                    int place = i - FirstPoint;
                    float amplitude = AttenuateTurbulence ? (place + 1) / (float)simulatedCount : 1f;
                    Points[i].AddForce(turbulenceForce * (amplitude * Mathf.Sin(simulationTime + TurbulencePhase + place)));
                }
            }

            Update(deltaTime, Colliders, ColliderCount);

            if (simulatedCount >= 2)
            {
                Vector3 linkDirection = Points[FirstPoint + 1].Position - Points[FirstPoint].Position;
                Vector3 localDirection = Quaternion.Inverse(localToWorld->rotation) * linkDirection;
                Vector3 animatedDirection = rootLocalRotation * rootAxis;
                if (localDirection.sqrMagnitude > KindaSmallNumber * KindaSmallNumber && animatedDirection.sqrMagnitude > 0f)
                {
                    rootLocalRotation = Quaternion.FromToRotation(animatedDirection, localDirection) * rootLocalRotation;
                }
            }

            *previousLocalToWorld = *localToWorld;
        }

        /// <summary>
        /// LinksAccuracy passes over the links. Each pass moves both ends along the link by their
        /// share of the inverse mass, times Stiffness; an equality link corrects both ways, an
        /// InEqualityLessThan link only when longer and an InEqualityGreaterThan link only when
        /// shorter than RestDistance. Errors within DistanceTolerance are left. VelocityScale is the
        /// part of a correction that becomes velocity; the rest moves the previous position too.
        /// </summary>
        public void ComputeLinksConstraints(float dt)
        {
            if (Links == null)
                return;

            for (int iteration = 0; iteration < LinksAccuracy; ++iteration)
            {
                for (int i = 0; i < Links.Length; ++i)
                {
                    Link link = Links[i];
                    ref Point p0 = ref Points[link.IndexP0];
                    ref Point p1 = ref Points[link.IndexP1];

                    float inverseMassSum = p0.InverseMass + p1.InverseMass;
                    if (inverseMassSum <= 0f)
                        continue;

                    Vector3 delta = p1.Position - p0.Position;
                    float distance = delta.magnitude;
                    if (distance < KindaSmallNumber)
                        continue;

                    float error = distance - link.RestDistance;
                    if (link.Type == Link.InEqualityLessThan && error <= 0f)
                        continue;
                    if (link.Type == Link.InEqualityGreaterThan && error >= 0f)
                        continue;
                    if (Mathf.Abs(error) <= DistanceTolerance)
                        continue;

                    Vector3 correction = delta * (error / distance * link.Stiffness / inverseMassSum);
                    Vector3 correction0 = correction * p0.InverseMass;
                    Vector3 correction1 = correction * p1.InverseMass;
                    float prevShare = 1f - link.VelocityScale;

                    p0.Position += correction0;
                    p0.PrevPosition += correction0 * prevShare;
                    p1.Position -= correction1;
                    p1.PrevPosition -= correction1 * prevShare;
                }
            }
        }

        /// <summary>
        /// Limits the angle (degrees) between link IndexL0 and link IndexL1 by turning the far
        /// point of IndexL1 around its first point. With up zero the limit is a cone of MaxAngle;
        /// otherwise MaxAngle limits the turn around up and MaxAngle2 the tilt toward up. Excess
        /// within AngleTolerance is left.
        /// </summary>
        public void ComputeAngularConstraints()
        {
            if (AngularConstraints == null)
                return;

            for (int i = 0; i < AngularConstraints.Length; ++i)
            {
                AngularConstraint constraint = AngularConstraints[i];
                Link link0 = Links[constraint.IndexL0];
                Link link1 = Links[constraint.IndexL1];

                if (Points[link1.IndexP1].InverseMass <= 0f)
                    continue;

                Vector3 pivot = Points[link1.IndexP0].Position;
                Vector3 direction0 = Points[link0.IndexP1].Position - Points[link0.IndexP0].Position;
                Vector3 direction1 = Points[link1.IndexP1].Position - pivot;
                if (direction0.sqrMagnitude < KindaSmallNumber * KindaSmallNumber || direction1.sqrMagnitude < KindaSmallNumber * KindaSmallNumber)
                    continue;

                Vector3 up = constraint.up.normalized;
                Vector3 horizontal0 = Vector3.ProjectOnPlane(direction0, up);
                Vector3 limitedDirection;
                if (up == Vector3.zero || horizontal0.sqrMagnitude < KindaSmallNumber * KindaSmallNumber)
                {
                    float excess = Vector3.Angle(direction0, direction1) - constraint.MaxAngle;
                    Vector3 axis = Vector3.Cross(direction0, direction1);
                    if (excess <= AngleTolerance || axis.sqrMagnitude < KindaSmallNumber * KindaSmallNumber)
                        continue;
                    limitedDirection = Quaternion.AngleAxis(-excess, axis) * direction1;
                }
                else
                {
                    Vector3 horizontal1 = Vector3.ProjectOnPlane(direction1, up);
                    float turn = 0f;
                    if (horizontal1.sqrMagnitude >= KindaSmallNumber * KindaSmallNumber)
                    {
                        turn = Vector3.Angle(horizontal0, horizontal1);
                        if (Vector3.Dot(Vector3.Cross(horizontal0, horizontal1), up) < 0f)
                            turn = -turn;
                    }
                    float tilt0 = 90f - Vector3.Angle(direction0, up);
                    float tilt = 90f - Vector3.Angle(direction1, up) - tilt0;

                    float limitedTurn = Mathf.Clamp(turn, -constraint.MaxAngle, constraint.MaxAngle);
                    float limitedTilt = Mathf.Clamp(tilt, -constraint.MaxAngle2, constraint.MaxAngle2);
                    if (Mathf.Abs(turn - limitedTurn) <= AngleTolerance && Mathf.Abs(tilt - limitedTilt) <= AngleTolerance)
                        continue;

                    float elevation = Mathf.Clamp(tilt0 + limitedTilt, -90f, 90f) * Mathf.Deg2Rad;
                    Vector3 horizontalDirection = Quaternion.AngleAxis(limitedTurn, up) * horizontal0.normalized;
                    limitedDirection = (horizontalDirection * Mathf.Cos(elevation) + up * Mathf.Sin(elevation)) * direction1.magnitude;
                }

                Points[link1.IndexP1].Position = pivot + limitedDirection;
            }
        }

        /// <summary>
        /// Pushes every movable point below the plane back onto it along normal, a unit vector
        /// pointing to the free side.
        /// </summary>
        public void ComputePlaneCollisions(Vector3 normal, Vector3 point)
        {
            for (int i = 0; i < Points.Length; ++i)
            {
                if (Points[i].InverseMass <= 0f)
                    continue;

                float depth = Vector3.Dot(Points[i].Position - point, normal);
                if (depth < 0f)
                    Points[i].Position -= normal * depth;
            }
        }

        /// <summary>
        /// Pushes every movable point out of the first count colliders. Each collider transform is
        /// a sphere of diameter lossyScale.x around its position.
        /// </summary>
        public void ComputeColliders(Transform[] colliders, int count)
        {
            for (int c = 0; c < count; ++c)
            {
                Vector3 center = colliders[c].position;
                float radius = 0.5f * colliders[c].lossyScale.x;

                for (int i = 0; i < Points.Length; ++i)
                {
                    if (Points[i].InverseMass <= 0f)
                        continue;

                    Vector3 offset = Points[i].Position - center;
                    float distance = offset.magnitude;
                    if (distance < radius && distance > KindaSmallNumber)
                        Points[i].Position = center + offset * (radius / distance);
                }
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

        /// <summary>
        /// Moves every point and its previous position by offset, so no velocity changes.
        /// </summary>
        public void MoveSimulationToBy(Vector3 offset)
        {
            for (int i = 0; i < Points.Length; ++i)
            {
                Points[i].Position += offset;
                Points[i].PrevPosition += offset;
            }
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
