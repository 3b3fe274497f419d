using System.Collections.Generic;
using UnityEngine;

namespace Moon {
	/// <summary>
	/// Soft body of point masses joined by distance links, with angle limits between pairs of
	/// links; the owner steps it once per frame.
	/// </summary>
	public class VerletBody {
		public List<Point> Points;

		public List<Link> Links;

		public List<AngularContraint> AngularConstraints;

		/// <summary>
		/// Number of link-solving passes per step.
		/// </summary>
		public int LinksAccuracy;

		public Vector3 Gravity;

		/// <summary>
		/// Adds Gravity to every point, moves the points, then solves the links LinksAccuracy times
		/// and the angular constraints once. A null list counts as empty.
		/// </summary>
		public void Update(float dt) {
			if (dt <= 0f)
				return;

			if (Points != null) {
				foreach (Point point in Points) {
					point.AddAcceleration(Gravity);
					point.Update(dt);
				}
			}

			if (Links != null) {
				for (int iteration = 0; iteration < LinksAccuracy; ++iteration) {
					foreach (Link link in Links)
						link.Update(dt);
				}
			}

			if (AngularConstraints != null) {
				foreach (AngularContraint constraint in AngularConstraints)
					constraint.Update(dt);
			}
		}

		/// <summary>
		/// Empties the points, links and angular constraints.
		/// </summary>
		public void Clear() {
			Points?.Clear();
			Links?.Clear();
			AngularConstraints?.Clear();
		}

		public class Point {
			public static float ImovableMass;

			/// <summary>
			/// Verlet-style bodies keep the previous position in place of a velocity, so moving
			/// both positions together moves a point without changing its motion.
			/// </summary>
			private Vector3 m_prevPosition;

			private Vector3 m_position;

			private Vector3 m_acceleration;

			private float m_damping;

			/// <summary>
			/// Kept alongside Mass, so both views of one value must stay consistent.
			/// </summary>
			private float m_inverseMass;

			public Vector3 Acceleration { get { return m_acceleration; } set { m_acceleration = value; } }

			/// <summary>
			/// Part of the last step's displacement kept each step: 1 keeps all of it, 0 none.
			/// </summary>
			public float Damping { get { return m_damping; } set { m_damping = value; } }

			/// <summary>
			/// Stored as its inverse: zero inverse mass reads back as ImovableMass, and setting
			/// ImovableMass gives inverse mass 0.
			/// </summary>
			public float Mass { get { return m_inverseMass == 0f ? ImovableMass : 1f / m_inverseMass; } set { m_inverseMass = 1f / value; } }

			public float InverseMass { get { return m_inverseMass; } set { m_inverseMass = value; } }

			/// <summary>
			/// Setting only Position gives the point the velocity of the jump.
			/// </summary>
			public Vector3 Position { get { return m_position; } set { m_position = value; } }

			public Vector3 PreviousPosition { get { return m_prevPosition; } set { m_prevPosition = value; } }

			/// <summary>
			/// Scaled by inverse mass, so a fixed point gains nothing.
			/// </summary>
			public void AddForce(Vector3 force) { m_acceleration += m_inverseMass * force; }

			public void AddAcceleration(Vector3 acceleration) { m_acceleration += acceleration; }

            /// <summary>
            /// Position Verlet step. The acceleration is skipped for a fixed point and is cleared
            /// afterwards, so forces last one step.
            /// </summary>
            internal void Update(float dt) {
                Vector3 displacement = m_position - m_prevPosition;
                Vector3 accSquare = m_acceleration * (m_inverseMass > 0f ? dt * dt : 0f);
                m_prevPosition = m_position;
                m_position += m_damping * displacement + accSquare;
                m_acceleration = Vector3.zero;
            }

            static Point() {
                ImovableMass = float.PositiveInfinity;
            }
        }

        public class Link {
            private Point m_p0;

            private Point m_p1;

            private float m_restDistance;

            private float m_stiffness;

            public Link(Point point0, Point point1, float restDistance, float stiffness) {
                m_p0 = point0;
                m_p1 = point1;
                m_restDistance = restDistance;
                m_stiffness = stiffness;
            }

            public Point Point0 { get { return m_p0; } }

            public Point Point1 { get { return m_p1; } }

            public float RestDistance { get { return m_restDistance; } set { m_restDistance = value; } }

            /// <summary>
            /// Part of the length error corrected per pass: 1 restores RestDistance at once.
            /// </summary>
            public float Stiffness { get { return m_stiffness; } set { m_stiffness = value; } }

            /// <summary>
            /// Unit vector from Point0 to Point1.
            /// </summary>
            public Vector3 Direction { get { return (m_p1.Position - m_p0.Position).normalized; } }

            /// <summary>
            /// Turns Point1 around Point0 by angle degrees about axis.
            /// </summary>
            public void Rotate(float angle, Vector3 axis) {
                m_p1.Position = m_p0.Position + Quaternion.AngleAxis(angle, axis) * (m_p1.Position - m_p0.Position);
            }

            /// <summary>
            /// Moves both ends along the link toward RestDistance, each by its share of the
            /// inverse mass.
            /// </summary>
            internal void Update(float dt) {
                float inverseMassSum = m_p0.InverseMass + m_p1.InverseMass;
                if (inverseMassSum <= 0f)
                    return;

                Vector3 delta = m_p1.Position - m_p0.Position;
                float distance = delta.magnitude;
                if (distance <= 0f)
                    return;

                Vector3 correction = delta * ((distance - m_restDistance) / distance * m_stiffness / inverseMassSum);
                m_p0.Position += correction * m_p0.InverseMass;
                m_p1.Position -= correction * m_p1.InverseMass;
            }
        }

        public class AngularContraint {
            /// <summary>
            /// Both links belong to this constraint; MaxAngle limits the angle between them.
            /// </summary>
            private Link m_link0;

            private Link m_link1;

            private float m_maxAngle;

            public AngularContraint(Link link0, Link link1, float maxAngle) {
                m_link0 = link0;
                m_link1 = link1;
                m_maxAngle = maxAngle;
            }

            /// <summary>
            /// Degrees.
            /// </summary>
            public float MaxAngle { get { return m_maxAngle; } set { m_maxAngle = value; } }

            /// <summary>
            /// Turns the second link back to MaxAngle from the first when it bends further. A
            /// fixed far point of the second link is left in place.
            /// </summary>
            internal void Update(float dt) {
                if (m_link1.Point1.InverseMass <= 0f)
                    return;

                Vector3 direction0 = m_link0.Direction;
                Vector3 direction1 = m_link1.Direction;
                float excess = Vector3.Angle(direction0, direction1) - m_maxAngle;
                Vector3 axis = Vector3.Cross(direction0, direction1);
                if (excess <= 0f || axis.sqrMagnitude <= 0f)
                    return;

                m_link1.Rotate(-excess, axis);
            }
        }
    }
}
