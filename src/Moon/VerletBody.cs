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

		public void Update(float dt) { }

		public void Clear() { }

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

			public Vector3 Acceleration { get { return default(Vector3); } set { } }

			public float Damping { get { return default(float); } set { } }

			public float Mass { get { return default(float); } set { } }

			public float InverseMass { get { return default(float); } set { } }

			public Vector3 Position { get { return default(Vector3); } set { } }

			public Vector3 PreviousPosition { get { return default(Vector3); } set { } }

			public void AddForce(Vector3 force) { }

			public void AddAcceleration(Vector3 acceleration) { }

            internal void Update(float dt) { }

            static Point() { }
        }

        public class Link {
            private Point m_p0;

            private Point m_p1;

            private float m_restDistance;

            private float m_stiffness;

            public Point Point0 { get { return null; } }

            public Point Point1 { get { return null; } }

            public float RestDistance { get { return default(float); } set { } }

            public float Stiffness { get { return default(float); } set { } }

            public Vector3 Direction { get { return default(Vector3); } }

            public void Rotate(float angle, Vector3 axis) { }

            internal void Update(float dt) { }
        }

        public class AngularContraint {
            /// <summary>
            /// Both links belong to this constraint; MaxAngle limits the angle between them.
            /// </summary>
            private Link m_link0;

            private Link m_link1;

            private float m_maxAngle;

            public float MaxAngle { get { return default(float); } set { } }

            internal void Update(float dt) { }
        }
    }
}
