using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace Moon;

[Serializable]
public class BlendAnimation2D : MoonAnimation
{
	[Serializable]
	public class Input
	{
		public Vector2 Value;

		public int GridIndex = 1;

		public MoonAnimation Animation;

		public bool UseInSpeed = true;

		public bool IsValid => Animation != null && Animation.Unsafe_IsValidAndInitialized();

		public int EvenSpeedIndex => m_speedIndex;

		[NonSerialized]
		internal int m_speedIndex;
	}

	// The weights of the inputs with an effective weight, in input order, the ones a
	// Blend2DInstance connects to its mixer.
	public class ParameterWeights
	{
		private readonly BlendAnimation2D m_blendAnimation;

		public ParameterWeights(BlendAnimation2D blendAnimation)
		{
			m_blendAnimation = blendAnimation;
		}

		public void GetWeights(int count, float[] dst)
		{
			int k = 0;
			for (int i = 0; i < m_blendAnimation.ValidInputCount && k < count; i++)
			{
				float weight = m_blendAnimation.GetEffectiveInputWeight(default, i);
				if (weight <= Math.ZeroTolerance)
				{
					continue;
				}
				dst[k++] = weight;
			}

			for (; k < count; k++)
			{
				dst[k] = 0f;
			}
		}

		public float[] GetWeights(int count)
		{
			float[] weights = new float[count];
			GetWeights(count, weights);
			return weights;
		}
	}

	[Serializable]
	public class BlendFunction
	{
		[Serializable]
		public struct GridPoint
		{
			public float[] weights;

			public int[] indices;
		}

		public Vector2 m_paramMin;

		public Vector2 m_paramMax;

		public int m_gridSizeX;

		public int m_gridSizeY;

		public GridPoint[] m_grid;

		public Input[] m_inputs;

		private BlendAnimation2D m_blendAnim;

		// Weight of the angle against the change of magnitude in the freeform directional
		// interpolation.
		private const float AngleWeight = 2f;

		[NonSerialized]
		private float[] m_denseWeights;

		public bool IsPrecomputedFor(BlendAnimation2D blendAnim)
		{
			return m_blendAnim == blendAnim && m_inputs == blendAnim.ValidInputs && m_grid != null;
		}

		// Spans the parameter range over the valid inputs' points and stores the weights at the
		// points of a GridNumX by GridNumY lattice over it, for BlendFunction_Snap.
		public void Precompute(BlendAnimation2D blendAnim)
		{
			m_blendAnim = blendAnim;
			m_inputs = blendAnim.ValidInputs;
			m_gridSizeX = System.Math.Max(2, blendAnim.GridNumX);
			m_gridSizeY = System.Math.Max(2, blendAnim.GridNumY);

			m_paramMin = m_inputs[0].Value;
			m_paramMax = m_paramMin;
			foreach (Input input in m_inputs)
			{
				m_paramMin = new Vector2(Mathf.Min(m_paramMin.x, input.Value.x), Mathf.Min(m_paramMin.y, input.Value.y));
				m_paramMax = new Vector2(Mathf.Max(m_paramMax.x, input.Value.x), Mathf.Max(m_paramMax.y, input.Value.y));
			}

			m_grid = new GridPoint[m_gridSizeX * m_gridSizeY];
			float[] weights = new float[m_inputs.Length];
			int[] indices = new int[m_inputs.Length];
			for (int y = 0; y < m_gridSizeY; y++)
			{
				for (int x = 0; x < m_gridSizeX; x++)
				{
					Vector2 point = new Vector2(
						Mathf.Lerp(m_paramMin.x, m_paramMax.x, x / (float)(m_gridSizeX - 1)),
						Mathf.Lerp(m_paramMin.y, m_paramMax.y, y / (float)(m_gridSizeY - 1)));
					Compute(point, ref weights, ref indices, out int count);

					GridPoint gridPoint = new GridPoint { weights = new float[count], indices = new int[count] };
					Array.Copy(weights, gridPoint.weights, count);
					Array.Copy(indices, gridPoint.indices, count);
					m_grid[y * m_gridSizeX + x] = gridPoint;
				}
			}
		}

		private void Compute(Vector2 queryParam, ref float[] blendWeights, ref int[] blendNodeIndices, out int activeBlendNodesCount)
		{
			if (m_blendAnim.Method == InterpolationMethod.NaturalNeighbour)
			{
				ComputeNNI(queryParam, ref blendWeights, ref blendNodeIndices, out activeBlendNodesCount);
			}
			else
			{
				ComputeFreeformDirectional(queryParam, ref blendWeights, ref blendNodeIndices, out activeBlendNodesCount);
			}
		}

		// Gradient band interpolation in polar form: each input's influence falls off toward each
		// other input along a space made of the change of magnitude (relative to the pair's mean
		// magnitude) and the angle between them. An input at the origin is measured in magnitude
		// only. The influences are normalized to sum to 1.
		private void ComputeFreeformDirectional(Vector2 queryParam, ref float[] blendWeights, ref int[] blendNodeIndices, out int activeBlendNodesCount)
		{
			int count = m_inputs.Length;
			float[] dense = GetDenseWeights(count);
			float queryMagnitude = queryParam.magnitude;

			for (int i = 0; i < count; i++)
			{
				Vector2 pi = m_inputs[i].Value;
				if (Vector2.Distance(pi, queryParam) < EPSILON)
				{
					for (int k = 0; k < count; k++)
					{
						dense[k] = k == i ? 1f : 0f;
					}
					Compact(dense, ref blendWeights, ref blendNodeIndices, out activeBlendNodesCount);
					return;
				}

				float magnitudeI = pi.magnitude;
				float influence = 1f;
				for (int j = 0; j < count; j++)
				{
					if (j == i)
					{
						continue;
					}

					Vector2 pj = m_inputs[j].Value;
					float magnitudeJ = pj.magnitude;
					float meanMagnitude = (magnitudeI + magnitudeJ) * 0.5f;
					if (meanMagnitude < EPSILON)
					{
						continue;
					}

					float angleIJ;
					float angleIQ;
					if (magnitudeI < EPSILON)
					{
						angleIJ = 0f;
						angleIQ = queryMagnitude < EPSILON ? 0f : SignedAngle(pj, queryParam);
					}
					else if (magnitudeJ < EPSILON)
					{
						angleIJ = 0f;
						angleIQ = 0f;
					}
					else
					{
						angleIJ = SignedAngle(pi, pj);
						angleIQ = queryMagnitude < EPSILON ? 0f : SignedAngle(pi, queryParam);
					}

					Vector2 toJ = new Vector2((magnitudeJ - magnitudeI) / meanMagnitude, angleIJ * AngleWeight);
					Vector2 toQuery = new Vector2((queryMagnitude - magnitudeI) / meanMagnitude, angleIQ * AngleWeight);
					float lengthSquared = toJ.x * toJ.x + toJ.y * toJ.y;
					if (lengthSquared < EPSILON)
					{
						continue;
					}

					influence = Mathf.Min(influence, 1f - (toQuery.x * toJ.x + toQuery.y * toJ.y) / lengthSquared);
				}

				dense[i] = Mathf.Clamp01(influence);
			}

			NormalizeOrNearest(dense, queryParam);
			Compact(dense, ref blendWeights, ref blendNodeIndices, out activeBlendNodesCount);
		}

		// Natural neighbour (Sibson) interpolation: each input weighs the area the query point's
		// Voronoi cell takes from that input's cell, the cells bounded by a box around the inputs
		// grown by their extent on each side.
		private void ComputeNNI(Vector2 queryParam, ref float[] blendWeights, ref int[] blendNodeIndices, out int activeBlendNodesCount)
		{
			int count = m_inputs.Length;
			float[] dense = GetDenseWeights(count);

			for (int i = 0; i < count; i++)
			{
				if (Vector2.Distance(m_inputs[i].Value, queryParam) < EPSILON)
				{
					dense[i] = 1f;
					Compact(dense, ref blendWeights, ref blendNodeIndices, out activeBlendNodesCount);
					return;
				}
			}

			float extent = Mathf.Max(Mathf.Max(m_paramMax.x - m_paramMin.x, m_paramMax.y - m_paramMin.y), 1f);
			Vector2 low = new Vector2(Mathf.Min(m_paramMin.x, queryParam.x) - extent, Mathf.Min(m_paramMin.y, queryParam.y) - extent);
			Vector2 high = new Vector2(Mathf.Max(m_paramMax.x, queryParam.x) + extent, Mathf.Max(m_paramMax.y, queryParam.y) + extent);
			List<Vector2> box = new List<Vector2> { low, new Vector2(high.x, low.y), high, new Vector2(low.x, high.y) };

			// The query point's cell among the inputs and itself.
			List<Vector2> queryCell = box;
			for (int i = 0; i < count && queryCell.Count > 0; i++)
			{
				queryCell = ClipCloserTo(queryCell, queryParam, m_inputs[i].Value);
			}

			for (int i = 0; i < count; i++)
			{
				// The part of the query cell that was input i's cell before the query point came.
				List<Vector2> stolen = queryCell;
				for (int j = 0; j < count && stolen.Count > 0; j++)
				{
					if (j != i)
					{
						stolen = ClipCloserTo(stolen, m_inputs[i].Value, m_inputs[j].Value);
					}
				}
				dense[i] = stolen.Count >= 3 ? PolygonArea(stolen) : 0f;
			}

			NormalizeOrNearest(dense, queryParam);
			Compact(dense, ref blendWeights, ref blendNodeIndices, out activeBlendNodesCount);
		}

		// With the blend's BlendFunction_Snap the point takes the weights of the nearest point of
		// the precomputed grid; otherwise they are worked out at the point itself.
		public void Evaluate(Vector2 param, ref float[] blendWeights, ref int[] blendNodeIndices, out int activeBlendNodesCount)
		{
			if (m_blendAnim.BlendFunction_Snap)
			{
				int x = GridCoordinate(param.x, m_paramMin.x, m_paramMax.x, m_gridSizeX);
				int y = GridCoordinate(param.y, m_paramMin.y, m_paramMax.y, m_gridSizeY);
				GridPoint gridPoint = m_grid[y * m_gridSizeX + x];
				activeBlendNodesCount = gridPoint.weights.Length;
				Array.Copy(gridPoint.weights, blendWeights, activeBlendNodesCount);
				Array.Copy(gridPoint.indices, blendNodeIndices, activeBlendNodesCount);
				return;
			}

			Compute(param, ref blendWeights, ref blendNodeIndices, out activeBlendNodesCount);
		}

		private static int GridCoordinate(float value, float min, float max, int size)
		{
			if (max - min < EPSILON)
			{
				return 0;
			}
			return Mathf.Clamp(Mathf.RoundToInt((value - min) / (max - min) * (size - 1)), 0, size - 1);
		}

		private float[] GetDenseWeights(int count)
		{
			if (m_denseWeights == null || m_denseWeights.Length != count)
			{
				m_denseWeights = new float[count];
			}
			Array.Clear(m_denseWeights);
			return m_denseWeights;
		}

		// Scales the weights to sum to 1; when they are all 0 the input nearest to the point gets
		// the whole weight.
		private void NormalizeOrNearest(float[] weights, Vector2 point)
		{
			float sum = 0f;
			foreach (float weight in weights)
			{
				sum += weight;
			}

			if (sum > EPSILON)
			{
				for (int i = 0; i < weights.Length; i++)
				{
					weights[i] /= sum;
				}
				return;
			}

			int nearest = 0;
			for (int i = 1; i < weights.Length; i++)
			{
				if (Vector2.Distance(m_inputs[i].Value, point) < Vector2.Distance(m_inputs[nearest].Value, point))
				{
					nearest = i;
				}
			}
			weights[nearest] = 1f;
		}

		// Lists the inputs with a weight, weights and indices side by side.
		private static void Compact(float[] dense, ref float[] blendWeights, ref int[] blendNodeIndices, out int activeBlendNodesCount)
		{
			activeBlendNodesCount = 0;
			for (int i = 0; i < dense.Length; i++)
			{
				if (dense[i] <= EPSILON)
				{
					continue;
				}
				blendWeights[activeBlendNodesCount] = dense[i];
				blendNodeIndices[activeBlendNodesCount] = i;
				activeBlendNodesCount++;
			}
		}

		// The angle from a to b in radians, positive counterclockwise.
		private static float SignedAngle(Vector2 a, Vector2 b)
		{
			return Mathf.Atan2(a.x * b.y - a.y * b.x, a.x * b.x + a.y * b.y);
		}

		// The part of the convex polygon that is at least as close to a as to b.
		private static List<Vector2> ClipCloserTo(List<Vector2> polygon, Vector2 a, Vector2 b)
		{
			Vector2 middle = (a + b) * 0.5f;
			Vector2 normal = b - a;
			List<Vector2> result = new List<Vector2>(polygon.Count + 1);
			for (int i = 0; i < polygon.Count; i++)
			{
				Vector2 current = polygon[i];
				Vector2 next = polygon[(i + 1) % polygon.Count];
				float currentSide = (current.x - middle.x) * normal.x + (current.y - middle.y) * normal.y;
				float nextSide = (next.x - middle.x) * normal.x + (next.y - middle.y) * normal.y;

				if (currentSide <= 0f)
				{
					result.Add(current);
				}
				if ((currentSide < 0f && nextSide > 0f) || (currentSide > 0f && nextSide < 0f))
				{
					float t = currentSide / (currentSide - nextSide);
					result.Add(current + (next - current) * t);
				}
			}
			return result;
		}

		private static float PolygonArea(List<Vector2> polygon)
		{
			float area = 0f;
			for (int i = 0; i < polygon.Count; i++)
			{
				Vector2 current = polygon[i];
				Vector2 next = polygon[(i + 1) % polygon.Count];
				area += current.x * next.y - next.x * current.y;
			}
			return Math.Abs(area) * 0.5f;
		}
	}

	public class InputContainer
	{
		public Input Input;

		public Vector2 GridIndex;

		public Vector2 Value;
	}

	public enum InterpolationMethod
	{
		Triangulation,
		NaturalNeighbour,
		FreeformDirectional
	}

	public const int DEFAULT_GRID_DIVISIONS = 5;

	public const float EPSILON = 1E-06f;

	[NonSerialized]
	public InputContainer[] GridInputs;

	public Input[] Inputs;

	public bool UseThreshold;

	public float Threshold;

	public BlendAnimationMode Mode = BlendAnimationMode.Interpolate;

	public BlendAnimationEventMode AnimationEventMode;

	private int m_validInputCount;

	private Input[] m_validInputs;

	[SerializeField]
	private int m_gridNumX = 5;

	[SerializeField]
	private int m_gridNumY = 5;

	[SerializeField]
	private FloatAnimationParameter m_parameterX;

	[SerializeField]
	private FloatAnimationParameter m_parameterY;

	private Vector2 m_blendPoint1;

	private Vector2 m_blendPoint2;

	private Vector3 m_currentParameter;

	private Vector3 m_baricentricPoint1;

	private Vector3 m_baricentricPoint2;

	private Vector3 m_baricentricPoint3;

	private Vector3 m_baricentricNumerator;

	private Vector3 m_baricentricDenumerator;

	private Action<BlendAnimation2D> ao;

	[SerializeField]
	public Blend2DTriangulationState m_triangulationState;

	private Vector2 m_currentInput;

	private Vector2 m_currentParameterVector;

	private float[] m_currentBlendWeight;

	private int[] m_currentBlendNodeIndex;

	private int m_activeBlendNodesCount;

	[SerializeField]
	private BlendFunction m_blendFunction;

	public InterpolationMethod Method;

	public bool BlendFunction_Recompute;

	public bool BlendFunction_Snap;

	// The weight of each valid input at the current parameter point, worked out by Update.
	[NonSerialized]
	private float[] m_inputWeights;

	[NonSerialized]
	private float[] m_speeds;

	// The triangles of the input points, three valid-input indices each.
	[NonSerialized]
	private int[] m_triangles;

	// The edges of the triangulation's outline, two valid-input indices each; without triangles
	// every pair of inputs.
	[NonSerialized]
	private int[] m_outlineEdges;

	[NonSerialized]
	private FloatAnimationParameter.Instance m_parameterXInstance;

	[NonSerialized]
	private FloatAnimationParameter.Instance m_parameterYInstance;

	[NonSerialized]
	private ParameterWeights m_parameterWeights;

	public int ValidInputCount
	{
		get
		{
			if (m_validInputs == null)
			{
				RecalculateInputs();
			}
			return m_validInputCount;
		}
	}

	public Input[] ValidInputs
	{
		get
		{
			if (m_validInputs == null)
			{
				RecalculateInputs();
			}
			return m_validInputs;
		}
	}

	public override AnimationType Type => AnimationType.Blend2D;

	public override int BlendTreeSize => ValidInputCount;

	public override bool Unsafe_IsValidAndInitialized()
	{
		return base.Unsafe_IsValidAndInitialized() && m_parameterX != null && m_parameterY != null && ValidInputCount > 0;
	}

	public float[] Speeds
	{
		get
		{
			if (m_validInputs == null)
			{
				RecalculateInputs();
			}
			return m_speeds;
		}
	}

	public float[] temp_weights { get; set; } = new float[0];

	public ParameterWeights Param_1
	{
		get
		{
			if (m_parameterWeights == null)
			{
				m_parameterWeights = new ParameterWeights(this);
			}
			return m_parameterWeights;
		}
	}

	// Param_1 accounts for both parameters already.
	public ParameterWeights Param_2 => null;

	public FloatAnimationParameter ParameterX
	{
		get
		{
			return m_parameterX;
		}
		set
		{
			m_parameterX = value;
		}
	}

	public FloatAnimationParameter ParameterY
	{
		get
		{
			return m_parameterY;
		}
		set
		{
			m_parameterY = value;
		}
	}

	public event Action<BlendAnimation2D> OnUpdated
	{
		add
		{
			ao += value;
		}
		remove
		{
			ao -= value;
		}
	}

	public int GridNumX
	{
		get
		{
			return m_gridNumX;
		}
		set
		{
			m_gridNumX = value;
		}
	}

	public int GridNumY
	{
		get
		{
			return m_gridNumY;
		}
		set
		{
			m_gridNumY = value;
		}
	}

	public void OnEnable()
	{
		RecalculateInputs();
	}

	// Works out the valid inputs, their speeds and the triangulation of their points. Before
	// Inputs is set nothing is worked out, so the first use after setting it does it.
	private void RecalculateInputs()
	{
		if (Inputs == null)
		{
			return;
		}

		m_validInputs = Array.FindAll(Inputs, input => input != null && input.IsValid);
		m_validInputCount = m_validInputs.Length;
		m_speeds = new float[m_validInputCount];
		m_inputWeights = new float[m_validInputCount];
		m_currentBlendWeight = new float[m_validInputCount];
		m_currentBlendNodeIndex = new int[m_validInputCount];
		for (int i = 0; i < m_validInputCount; i++)
		{
			m_validInputs[i].m_speedIndex = i;
			m_speeds[i] = m_validInputs[i].Animation.GetSpeed(null);
		}

		Triangulate();
	}

	protected void Update()
	{
		RecalculateInputs();
		ao?.Invoke(this);
	}

	// Reads both parameters from the set the blend last collected its parameters into and works
	// out the weight of each input at that point.
	public void Update(AnimationMixerPlayable mixer)
	{
		m_currentParameterVector = new Vector2(m_parameterXInstance.Value, m_parameterYInstance.Value);
		EvaluateWeights(m_currentParameterVector, m_inputWeights);
	}

	// Zeroes the mixer ports past the active inputs and rescales the others so they sum to 1,
	// since inputs under Threshold may have dropped out.
	public void EvaluateMixer(AnimationMixerPlayable mixer)
	{
		int activeCount = 0;
		for (int i = 0; i < ValidInputCount && activeCount < BlendAnimationManager.MaxTransitionsPerBlend; i++)
		{
			if (GetEffectiveInputWeight(mixer, i) > Math.ZeroTolerance)
			{
				activeCount++;
			}
		}
		if (activeCount == 0)
		{
			activeCount = 1;
		}

		int portCount = mixer.GetInputCount();
		float sum = 0f;
		for (int i = 0; i < portCount; i++)
		{
			if (i >= activeCount)
			{
				mixer.SetInputWeight(i, 0f);
			}
			else
			{
				sum += mixer.GetInputWeight(i);
			}
		}

		if (sum > Math.ZeroTolerance)
		{
			for (int i = 0; i < activeCount && i < portCount; i++)
			{
				mixer.SetInputWeight(i, mixer.GetInputWeight(i) / sum);
			}
		}
	}

	public float GetEffectiveInputWeight(AnimationMixerPlayable mixer, int i)
	{
		float weight = m_inputWeights[i];
		if (UseThreshold && weight < Threshold)
		{
			return 0f;
		}
		return weight;
	}

	// The weight of each valid input at the point. With Triangulation: inside a triangle of the
	// input points, the point's barycentric coordinates on its corners; outside, the point is
	// moved to the nearest point of the outline and shared between that edge's ends by distance.
	// NaturalNeighbour and FreeformDirectional go through the BlendFunction. Nearest and
	// ClosestPoint give the whole weight to the input with the largest one.
	private void EvaluateWeights(Vector2 point, float[] weights)
	{
		Array.Clear(weights);

		int count = m_validInputCount;
		if (count == 1)
		{
			weights[0] = 1f;
			return;
		}

		if (Method != InterpolationMethod.Triangulation)
		{
			if (m_blendFunction == null)
			{
				m_blendFunction = new BlendFunction();
			}
			if (BlendFunction_Recompute || !m_blendFunction.IsPrecomputedFor(this))
			{
				m_blendFunction.Precompute(this);
			}

			m_blendFunction.Evaluate(point, ref m_currentBlendWeight, ref m_currentBlendNodeIndex, out m_activeBlendNodesCount);
			for (int k = 0; k < m_activeBlendNodesCount; k++)
			{
				weights[m_currentBlendNodeIndex[k]] = m_currentBlendWeight[k];
			}
		}

		bool found = Method != InterpolationMethod.Triangulation;
		for (int t = 0; t + 2 < m_triangles.Length && !found; t += 3)
		{
			int a = m_triangles[t];
			int b = m_triangles[t + 1];
			int c = m_triangles[t + 2];
			Vector3 coords = CalculateBaricentricCoords(point, m_validInputs[a].Value, m_validInputs[b].Value, m_validInputs[c].Value);
			if (coords.x < -EPSILON || coords.y < -EPSILON || coords.z < -EPSILON)
			{
				continue;
			}

			float x = Math.Max(0f, coords.x);
			float y = Math.Max(0f, coords.y);
			float z = Math.Max(0f, coords.z);
			float sum = x + y + z;
			weights[a] = x / sum;
			weights[b] = y / sum;
			weights[c] = z / sum;
			found = true;
		}

		if (!found)
		{
			float bestDistance = float.MaxValue;
			float bestLength = float.MaxValue;
			int bestStart = 0;
			int bestEnd = 1;
			float bestFraction = 0f;
			for (int e = 0; e + 1 < m_outlineEdges.Length; e += 2)
			{
				Vector2 start = m_validInputs[m_outlineEdges[e]].Value;
				Vector2 end = m_validInputs[m_outlineEdges[e + 1]].Value;
				float fraction = Math.Clamp(InverseLerp(start, end, point), 0f, 1f);
				float distance = Vector2.Distance(point, start + (end - start) * fraction);
				float length = Vector2.Distance(start, end);
				if (distance < bestDistance - EPSILON || (distance <= bestDistance + EPSILON && length < bestLength))
				{
					bestDistance = distance;
					bestLength = length;
					bestStart = m_outlineEdges[e];
					bestEnd = m_outlineEdges[e + 1];
					bestFraction = fraction;
				}
			}

			weights[bestStart] = 1f - bestFraction;
			weights[bestEnd] += bestFraction;
		}

		if (Mode == BlendAnimationMode.Nearest || Mode == BlendAnimationMode.ClosestPoint)
		{
			int closest = 0;
			for (int i = 1; i < count; i++)
			{
				if (weights[i] > weights[closest])
				{
					closest = i;
				}
			}
			for (int i = 0; i < count; i++)
			{
				weights[i] = i == closest ? 1f : 0f;
			}
		}
	}

	// Delaunay triangulation of the valid input points (inputs at the same point as an earlier
	// one are left out of it), built by inserting the points one by one into a triangle that
	// holds them all. The result is kept in m_triangles and m_outlineEdges.
	private void Triangulate()
	{
		int count = m_validInputCount;
		List<int> points = new List<int>();
		for (int i = 0; i < count; i++)
		{
			bool duplicate = false;
			foreach (int j in points)
			{
				if (Vector2.Distance(m_validInputs[i].Value, m_validInputs[j].Value) < EPSILON)
				{
					duplicate = true;
				}
			}
			if (!duplicate)
			{
				points.Add(i);
			}
		}

		List<int> triangles = new List<int>();
		if (points.Count >= 3)
		{
			// Corners of the enclosing triangle get the indices count, count + 1 and count + 2.
			Vector2 min = m_validInputs[points[0]].Value;
			Vector2 max = min;
			foreach (int i in points)
			{
				Vector2 value = m_validInputs[i].Value;
				min = new Vector2(Mathf.Min(min.x, value.x), Mathf.Min(min.y, value.y));
				max = new Vector2(Mathf.Max(max.x, value.x), Mathf.Max(max.y, value.y));
			}
			Vector2 center = (min + max) * 0.5f;
			float size = Math.Max(Math.Max(max.x - min.x, max.y - min.y), 1f) * 1000f;
			Vector2[] corners = new[] { center + new Vector2(-size, -size), center + new Vector2(size, -size), center + new Vector2(0f, size) };
			Func<int, Vector2> pointOf = i => i < count ? m_validInputs[i].Value : corners[i - count];

			triangles.Add(count);
			triangles.Add(count + 1);
			triangles.Add(count + 2);

			foreach (int p in points)
			{
				Vector2 point = pointOf(p);
				List<(int, int)> edges = new List<(int, int)>();
				for (int t = triangles.Count - 3; t >= 0; t -= 3)
				{
					if (!IsInCircumcircle(point, pointOf(triangles[t]), pointOf(triangles[t + 1]), pointOf(triangles[t + 2])))
					{
						continue;
					}

					AddOrCancelEdge(edges, triangles[t], triangles[t + 1]);
					AddOrCancelEdge(edges, triangles[t + 1], triangles[t + 2]);
					AddOrCancelEdge(edges, triangles[t + 2], triangles[t]);
					triangles.RemoveRange(t, 3);
				}

				foreach ((int a, int b) in edges)
				{
					if (ArePointsCollinear(pointOf(a), pointOf(b), point))
					{
						continue;
					}
					triangles.Add(a);
					triangles.Add(b);
					triangles.Add(p);
				}
			}

			for (int t = triangles.Count - 3; t >= 0; t -= 3)
			{
				if (triangles[t] >= count || triangles[t + 1] >= count || triangles[t + 2] >= count)
				{
					triangles.RemoveRange(t, 3);
				}
			}
		}

		m_triangles = triangles.ToArray();

		// The outline is made of the edges that belong to one triangle only.
		List<(int, int)> outline = new List<(int, int)>();
		for (int t = 0; t < m_triangles.Length; t += 3)
		{
			AddOrCancelEdge(outline, m_triangles[t], m_triangles[t + 1]);
			AddOrCancelEdge(outline, m_triangles[t + 1], m_triangles[t + 2]);
			AddOrCancelEdge(outline, m_triangles[t + 2], m_triangles[t]);
		}
		if (m_triangles.Length == 0)
		{
			for (int i = 0; i < points.Count; i++)
			{
				for (int j = i + 1; j < points.Count; j++)
				{
					outline.Add((points[i], points[j]));
				}
			}
		}

		m_outlineEdges = new int[outline.Count * 2];
		for (int e = 0; e < outline.Count; e++)
		{
			m_outlineEdges[2 * e] = outline[e].Item1;
			m_outlineEdges[2 * e + 1] = outline[e].Item2;
		}
	}

	// Adds the edge a-b, or removes it when it is there already (in either direction).
	private static void AddOrCancelEdge(List<(int, int)> edges, int a, int b)
	{
		for (int i = 0; i < edges.Count; i++)
		{
			if ((edges[i].Item1 == a && edges[i].Item2 == b) || (edges[i].Item1 == b && edges[i].Item2 == a))
			{
				edges.RemoveAt(i);
				return;
			}
		}
		edges.Add((a, b));
	}

	private static bool IsInCircumcircle(Vector2 point, Vector2 a, Vector2 b, Vector2 c)
	{
		double ax = a.x, ay = a.y, bx = b.x, by = b.y, cx = c.x, cy = c.y;
		double d = 2.0 * (ax * (by - cy) + bx * (cy - ay) + cx * (ay - by));
		if (System.Math.Abs(d) < 1e-12)
		{
			return false;
		}

		double a2 = ax * ax + ay * ay;
		double b2 = bx * bx + by * by;
		double c2 = cx * cx + cy * cy;
		double ux = (a2 * (by - cy) + b2 * (cy - ay) + c2 * (ay - by)) / d;
		double uy = (a2 * (cx - bx) + b2 * (ax - cx) + c2 * (bx - ax)) / d;
		double radius2 = (ax - ux) * (ax - ux) + (ay - uy) * (ay - uy);
		double distance2 = (point.x - ux) * (point.x - ux) + (point.y - uy) * (point.y - uy);
		return distance2 < radius2 * (1.0 - 1e-9);
	}

	// Infinite only when every input is infinite duration.
	public override bool IsInfiniteDuration()
	{
		foreach (Input input in ValidInputs)
		{
			if (!input.Animation.IsInfiniteDuration())
			{
				return false;
			}
		}
		return true;
	}

	// Loops only when every input loops.
	public override bool IsLooping()
	{
		foreach (Input input in ValidInputs)
		{
			if (!input.Animation.IsLooping())
			{
				return false;
			}
		}
		return true;
	}

	// Adds both parameters and the inputs' parameters to the set, and reads the blend's
	// parameters from this set from now on.
	public override void CollectParameters(AnimationParameterSet parameterSet)
	{
		m_parameterXInstance = parameterSet.GetOrAddParameterInstance(m_parameterX);
		m_parameterYInstance = parameterSet.GetOrAddParameterInstance(m_parameterY);

		foreach (Input input in ValidInputs)
		{
			input.Animation.CollectParameters(parameterSet);
		}
	}

	// The highest frame rate of the inputs.
	public override float GetFrameRate(AnimationParameterSet parameterSet)
	{
		float frameRate = 0f;
		foreach (Input input in ValidInputs)
		{
			frameRate = Math.Max(frameRate, input.Animation.GetFrameRate(parameterSet));
		}
		return frameRate;
	}

	// The longest duration among the inputs that count toward it (UseInSpeed) and are not
	// infinite; Math.MaxValue_Float when every input is infinite.
	public override float GetDuration(AnimationParameterSet parameterSet)
	{
		if (IsInfiniteDuration())
		{
			return Math.MaxValue_Float;
		}

		float duration = 0f;
		foreach (Input input in ValidInputs)
		{
			if (input.UseInSpeed && !input.Animation.IsInfiniteDuration())
			{
				duration = Math.Max(duration, input.Animation.GetDuration(parameterSet));
			}
		}
		return duration;
	}

	public override void PrepareRootMotionEvaluation()
	{
		foreach (Input input in ValidInputs)
		{
			input.Animation.PrepareRootMotionEvaluation();
		}
	}

	// The root motion of the inputs, averaged by their weights at the parameters' values in the
	// set.
	public override RootMotionSample EvaluateRootMotion(float time, AnimationParameterSet parameterSet)
	{
		RootMotionSample sample = new RootMotionSample { Position = Vector3.zero, Rotation = Quaternion.identity };
		Vector2 point = new Vector2(parameterSet.GetOrAddParameterInstance(m_parameterX).Value, parameterSet.GetOrAddParameterInstance(m_parameterY).Value);
		float[] weights = new float[ValidInputCount];
		EvaluateWeights(point, weights);

		float weightSum = 0f;
		for (int i = 0; i < m_validInputCount; i++)
		{
			if (weights[i] <= 0f)
			{
				continue;
			}
			RootMotionSample inputSample = m_validInputs[i].Animation.EvaluateRootMotion(time, parameterSet);
			sample = weightSum <= 0f ? inputSample : RootMotionSample.Lerp(sample, inputSample, weights[i] / (weightSum + weights[i]));
			weightSum += weights[i];
		}
		return sample;
	}

	public void ComputeCurrentBlendNodes(float parameterValueX, float parameterValueY, BlendAnimationMode mode, ref float[] currentBlendWeights, ref int[] currentBlendNodeIndices, out int activeBlendNodesCount)
	{
		ClosestPointInterpolation(ValidInputs, parameterValueX, parameterValueY, mode, ref currentBlendWeights, ref currentBlendNodeIndices, out activeBlendNodesCount);
	}

	private void ClosestPointInterpolation(Input[] inputs, float parameterValueX, float parameterValueY, BlendAnimationMode mode, ref float[] currentBlendWeights, ref int[] currentBlendNodeIndices, out int activeBlendNodesCount)
	{
		// Every slot is reset to -1 first: the fallback scan below finds the last used slot by
		// testing for -1, and the normalising loop stops at the first -1, so stale indices from a
		// previous call would leak into both.
		currentBlendNodeIndices[0] = -1;
		currentBlendNodeIndices[1] = -1;
		currentBlendNodeIndices[2] = -1;
		currentBlendNodeIndices[3] = -1;
		currentBlendNodeIndices[4] = -1;
		currentBlendNodeIndices[5] = -1;
		// Seven weight slots are cleared but only six index slots exist, so both arrays must be at
		// least this long or these writes throw.
		currentBlendWeights[0] = 0.0f;
		currentBlendWeights[1] = 0.0f;
		currentBlendWeights[2] = 0.0f;
		currentBlendWeights[3] = 0.0f;
		currentBlendWeights[4] = 0.0f;
		currentBlendWeights[5] = 0.0f;
		currentBlendWeights[6] = 0.0f;
		// The triangle's three nodes are active; an exact hit on an input in the fallback ends the
		// count at that input's slot.
		activeBlendNodesCount = 3;
		// The point is lifted to z = 0 so it can be tested against the three stored triangle
		// corners; a component below zero means the point lies outside the triangle, opposite that
		// corner.
		m_baricentricPoint1 = inputs[m_triangulationState.tri].Value;
		m_baricentricPoint2 = inputs[m_triangulationState.tri + 1].Value;
		m_baricentricPoint3 = inputs[m_triangulationState.tri + 2].Value;
		var baricentricWeights = CalculateBaricentricCoords(new Vector3(parameterValueX, parameterValueY, 0), m_baricentricPoint1, m_baricentricPoint2, m_baricentricPoint3);
		// The triangle's corners are the inputs tri, tri + 1 and tri + 2; the slots after them stay
		// unused.
		currentBlendNodeIndices[0] = m_triangulationState.tri;
		currentBlendNodeIndices[1] = m_triangulationState.tri + 1;
		currentBlendNodeIndices[2] = m_triangulationState.tri + 2;
		currentBlendNodeIndices[3] = -1;

		// Inside or on the triangle the barycentric coordinates are the weights directly; they are
		// used without renormalising.
		if (baricentricWeights.x >= 0.0 && baricentricWeights.y >= 0.0 && baricentricWeights.z >= 0.0)
		{
			currentBlendWeights[0] = baricentricWeights.x;
			currentBlendWeights[1] = baricentricWeights.y;
			currentBlendWeights[2] = baricentricWeights.z;
			// ClosestPoint snaps to the largest coordinate; on a tie the earlier slot wins because
			// only a strict greater-than moves the choice.
			if (mode == BlendAnimationMode.ClosestPoint)
			{
				var closestIndex = 0;
				float largest = currentBlendWeights[0];
				if (largest < currentBlendWeights[1])
				{
					largest = currentBlendWeights[1];
					closestIndex = 1;
				}
				if (largest < currentBlendWeights[2])
				{
					largest = currentBlendWeights[2];
					closestIndex = 2;
				}
				currentBlendWeights[closestIndex] = 1f;
				currentBlendWeights[(closestIndex + 1) % 3] = 0.0f;
				currentBlendWeights[(closestIndex + 2) % 3] = 0.0f;
			}
			return;
		}
		int firstNode;
		int secondNode;
		// x < 0 means the point is beyond the edge opposite the first corner, so the blend falls
		// back to the two nodes of that edge.
		if (baricentricWeights.x < 0.0)
		{
			firstNode = m_triangulationState.tri;
			int thirdNode = m_triangulationState.tri + 1;
			secondNode = m_triangulationState.tri + 2;
			activeBlendNodesCount = 3;
			currentBlendNodeIndices[0] = firstNode;
			currentBlendNodeIndices[1] = secondNode;
			currentBlendNodeIndices[2] = thirdNode;
			currentBlendNodeIndices[3] = -1;
			currentBlendNodeIndices[4] = -1;
			Vector2 startPoint = inputs[thirdNode].Value;
			Vector2 endPoint = inputs[secondNode].Value;
			Vector2 point = new Vector2(parameterValueX, parameterValueY);
			// Both sides use the edge's line equation (a cross product): the query point must be
			// on the non-positive side and the parameters' default point on the non-negative side.
			// Only then is the point projected onto the edge; otherwise the next test or the
			// inverse-distance fallback runs.
			if (0f >= (inputs[thirdNode].Value.y - inputs[secondNode].Value.y) * point.x - (inputs[thirdNode].Value.x - inputs[secondNode].Value.x) * point.y + inputs[thirdNode].Value.x * inputs[secondNode].Value.y - inputs[thirdNode].Value.y * inputs[secondNode].Value.x && 0f <= (inputs[thirdNode].Value.y - inputs[secondNode].Value.y) * m_parameterX.DefaultValue - (inputs[thirdNode].Value.x - inputs[secondNode].Value.x) * m_parameterY.DefaultValue + inputs[thirdNode].Value.x * inputs[secondNode].Value.y - inputs[thirdNode].Value.y * inputs[secondNode].Value.x)
			{
				Vector2 closestPoint = ClosestPointOnLine(inputs[thirdNode].Value, inputs[secondNode].Value, point);
				float distanceToStart = Vector2.Distance(startPoint, closestPoint);
				float distanceToEnd = Vector2.Distance(closestPoint, endPoint);
				float edgeLength = Vector2.Distance(startPoint, endPoint);
				if (mode == BlendAnimationMode.ClosestPoint)
				{
					// The start sits in slot 2 and the end in slot 1; when both distances are
					// equal the start is taken.
					int closestIndex = int.MaxValue;
					if (distanceToStart <= distanceToEnd)
					{
						closestIndex = 2;
					}
					else if (distanceToStart > distanceToEnd)
					{
						closestIndex = 1;
					}
					currentBlendWeights[closestIndex] = 1f;
					currentBlendWeights[3 - closestIndex] = 0.0f;
				}
				else
				{
					// Linear split along the edge, for example with an edge of length 4 and the
					// projection 1 from the start, the start gets 3 / 4 = 0.75 and the end gets 1
					// / 4 = 0.25. The projection stops at the endpoints, so the weights sum to 1.
					currentBlendWeights[2] = distanceToEnd / edgeLength;
					currentBlendWeights[1] = distanceToStart / edgeLength;
				}
				return;
			}
		}
		// This is reached only when the x case did not return, so a point beyond two edges can be
		// tested against the second edge as well.
		if (baricentricWeights.y < 0.0)
		{
			firstNode = m_triangulationState.tri + 1;
			secondNode = m_triangulationState.tri + 2;
			int thirdNode = m_triangulationState.tri;
			activeBlendNodesCount = 3;
			currentBlendNodeIndices[0] = firstNode;
			currentBlendNodeIndices[1] = secondNode;
			currentBlendNodeIndices[2] = thirdNode;
			currentBlendNodeIndices[3] = -1;
			currentBlendNodeIndices[4] = -1;
			if (0f >= (inputs[secondNode].Value.y - inputs[thirdNode].Value.y) * parameterValueX - (inputs[secondNode].Value.x - inputs[thirdNode].Value.x) * parameterValueY + inputs[secondNode].Value.x * inputs[thirdNode].Value.y - inputs[secondNode].Value.y * inputs[thirdNode].Value.x && 0f <= (inputs[secondNode].Value.y - inputs[thirdNode].Value.y) * m_parameterX.DefaultValue - (inputs[secondNode].Value.x - inputs[thirdNode].Value.x) * m_parameterY.DefaultValue + inputs[secondNode].Value.x * inputs[thirdNode].Value.y - inputs[secondNode].Value.y * inputs[thirdNode].Value.x)
			{
				Vector2 point = new Vector2(parameterValueX, parameterValueY);
				// Start and end are read back from slots 1 and 2, and their weights go there.
				Vector2 startPoint = inputs[currentBlendNodeIndices[1]].Value;
				Vector2 endPoint = inputs[currentBlendNodeIndices[2]].Value;
				Vector2 closestPoint = ClosestPointOnLine(startPoint, endPoint, point);
				float distanceToStart = Vector2.Distance(startPoint, closestPoint);
				float distanceToEnd = Vector2.Distance(closestPoint, endPoint);
				float edgeLength = Vector2.Distance(startPoint, endPoint);
				if (mode == BlendAnimationMode.ClosestPoint)
				{
					int closestIndex = int.MaxValue;
					if (distanceToStart <= distanceToEnd)
					{
						closestIndex = 1;
					}
					else if (distanceToStart > distanceToEnd)
					{
						closestIndex = 2;
					}
					currentBlendWeights[closestIndex] = 1f;
					currentBlendWeights[3 - closestIndex] = 0.0f;
				}
				else
				{
					currentBlendWeights[1] = distanceToEnd / edgeLength;
					currentBlendWeights[2] = distanceToStart / edgeLength;
				}
				return;
			}
		}
		// Last edge test; if it also fails, control falls through to inverse-distance weighting
		// over every filled slot.
		if (baricentricWeights.z < 0.0)
		{
			firstNode = m_triangulationState.tri + 2;
			secondNode = m_triangulationState.tri;
			int thirdNode = m_triangulationState.tri + 1;
			activeBlendNodesCount = 3;
			currentBlendNodeIndices[0] = firstNode;
			currentBlendNodeIndices[1] = secondNode;
			currentBlendNodeIndices[2] = thirdNode;
			currentBlendNodeIndices[3] = -1;
			currentBlendNodeIndices[4] = -1;
			if (0f >= (inputs[secondNode].Value.y - inputs[thirdNode].Value.y) * parameterValueX - (inputs[secondNode].Value.x - inputs[thirdNode].Value.x) * parameterValueY + inputs[secondNode].Value.x * inputs[thirdNode].Value.y - inputs[secondNode].Value.y * inputs[thirdNode].Value.x && 0f <= (inputs[secondNode].Value.y - inputs[thirdNode].Value.y) * m_parameterX.DefaultValue - (inputs[secondNode].Value.x - inputs[thirdNode].Value.x) * m_parameterY.DefaultValue + inputs[secondNode].Value.x * inputs[thirdNode].Value.y - inputs[secondNode].Value.y * inputs[thirdNode].Value.x)
			{
				Vector2 point = new Vector2(parameterValueX, parameterValueY);
				Vector2 startPoint = inputs[currentBlendNodeIndices[1]].Value;
				Vector2 endPoint = inputs[currentBlendNodeIndices[2]].Value;
				Vector2 closestPoint = ClosestPointOnLine(startPoint, endPoint, point);
				float distanceToStart = Vector2.Distance(startPoint, closestPoint);
				float distanceToEnd = Vector2.Distance(closestPoint, endPoint);
				float edgeLength = Vector2.Distance(startPoint, endPoint);
				if (mode == BlendAnimationMode.ClosestPoint)
				{
					int closestIndex = int.MaxValue;
					if (distanceToStart <= distanceToEnd)
					{
						closestIndex = 1;
					}
					else if (distanceToStart > distanceToEnd)
					{
						closestIndex = 2;
					}
					currentBlendWeights[closestIndex] = 1f;
					currentBlendWeights[3 - closestIndex] = 0.0f;
				}
				else
				{
					currentBlendWeights[1] = distanceToEnd / edgeLength;
					currentBlendWeights[2] = distanceToStart / edgeLength;
				}
				return;
			}
		}

		// The highest slot that is not -1 bounds the loop; slots are filled from the front, so
		// this equals the filled count minus one.
		int lastIndex = 0;
		if (currentBlendNodeIndices[1] != -1)
		{
			lastIndex = 1;
		}
		if (currentBlendNodeIndices[2] != -1)
		{
			lastIndex = 2;
		}
		if (currentBlendNodeIndices[3] != -1)
		{
			lastIndex = 3;
		}
		if (currentBlendNodeIndices[4] != -1)
		{
			lastIndex = 4;
		}
		if (currentBlendNodeIndices[5] != -1)
		{
			lastIndex = 5;
		}
		float weightSum = 0f;
		for (int i = 0; i <= lastIndex; i++)
		{
			var input = inputs[currentBlendNodeIndices[i]];

			Vector2 inputValue = input.Value;
			float distance = Vector2.Distance(new Vector2(parameterValueX, parameterValueY), inputValue);
			// A query sitting on an input gives that input the full weight and stops, which avoids
			// dividing by zero below; the weights already written to earlier slots are cleared.
			if (distance < 1E-06f)
			{
				Array.Clear(currentBlendWeights, 0, i);
				currentBlendWeights[i] = 1f;
				activeBlendNodesCount = i + 1;
				weightSum = 0f;
				break;
			}
			// Inverse-square weighting: distances 1 and 2 give raw weights 1 and 0.25, which
			// normalise to 0.8 and 0.2.
			distance = 1f / (distance * distance);
			currentBlendWeights[i] = distance;
			weightSum += distance;
		}
		// weightSum is zero only after an exact hit; that hit keeps its weight of 1 without
		// division.
		if (weightSum > 0)
		{
			int j = 0;
			// Normalises up to six filled slots, stopping at the first unused one.
			while (j < 6 && currentBlendNodeIndices[j] != -1)
			{
				currentBlendWeights[j] /= weightSum;
				j++;
			}
		}
	}

	// The barycentric coordinates of the point in the triangle p1 p2 p3 (in the xy plane); a
	// triangle without area gives (-1, -1, -1).
	private Vector3 CalculateBaricentricCoords(Vector3 point, Vector3 p1, Vector3 p2, Vector3 p3)
	{
		Vector3 edge1 = new Vector3(p2.x - p1.x, p2.y - p1.y, 0f);
		Vector3 edge2 = new Vector3(p3.x - p1.x, p3.y - p1.y, 0f);
		Vector3 offset = new Vector3(point.x - p1.x, point.y - p1.y, 0f);
		float d11 = Multiply(edge1, edge1);
		float d12 = Multiply(edge1, edge2);
		float d22 = Multiply(edge2, edge2);
		float d31 = Multiply(offset, edge1);
		float d32 = Multiply(offset, edge2);
		float denominator = d11 * d22 - d12 * d12;
		if (Approximately(denominator, 0f))
		{
			return new Vector3(-1f, -1f, -1f);
		}

		float v = (d22 * d31 - d12 * d32) / denominator;
		float w = (d11 * d32 - d12 * d31) / denominator;
		return new Vector3(1f - v - w, v, w);
	}

	// Where value's projection lies on the line through a and b: 0 at a, 1 at b; 0 when a and b
	// coincide.
	private static float InverseLerp(Vector3 a, Vector3 b, Vector3 value)
	{
		Vector3 direction = b - a;
		float lengthSquared = Multiply(direction, direction);
		if (lengthSquared < EPSILON * EPSILON)
		{
			return 0f;
		}
		return Multiply(value - a, direction) / lengthSquared;
	}

	private static Vector2 ClosestPointOnLine(Vector2 LineStart, Vector2 LineEnd, Vector2 Point)
	{
		float fraction = Math.Clamp(InverseLerp(LineStart, LineEnd, Point), 0f, 1f);
		return LineStart + (LineEnd - LineStart) * fraction;
	}

	private static float Multiply(Vector3 A, Vector3 B)
	{
		return A.x * B.x + A.y * B.y + A.z * B.z;
	}

	private static bool Approximately(float number, float value)
	{
		return Math.Abs(number - value) < EPSILON;
	}

	private static bool ArePointsCollinear(Vector2 v1, Vector2 v2, Vector2 v3)
	{
		return Approximately((v2.x - v1.x) * (v3.y - v1.y) - (v3.x - v1.x) * (v2.y - v1.y), 0f);
	}
}
