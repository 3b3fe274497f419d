using System;
using UnityEngine;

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

		public bool IsValid => false;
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

		public void Precompute(BlendAnimation2D blendAnim)
		{
		}

		private void ComputeFreeformDirectional(Vector2 queryParam, ref float[] blendWeights, ref int[] blendNodeIndices, out int activeBlendNodesCount)
		{
			activeBlendNodesCount = 0;
		}

		private void ComputeNNI(Vector2 queryParam, ref float[] blendWeights, ref int[] blendNodeIndices, out int activeBlendNodesCount)
		{
			activeBlendNodesCount = 0;
		}

		public void Evaluate(Vector2 param, ref float[] blendWeights, ref int[] blendNodeIndices, out int activeBlendNodesCount)
		{
			activeBlendNodesCount = 0;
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

	public int ValidInputCount { get; }

	public Input[] ValidInputs { get; }

	public override AnimationType Type => default(AnimationType);

	public override int BlendTreeSize => ValidInputCount;

	public FloatAnimationParameter ParameterX
	{
		get
		{
			return null;
		}
		set
		{
		}
	}

	public FloatAnimationParameter ParameterY
	{
		get
		{
			return null;
		}
		set
		{
		}
	}

	public event Action<BlendAnimation2D> OnUpdated
	{
		add
		{
		}
		remove
		{
		}
	}

	public int GridNumX
	{
		get
		{
			return 0;
		}
		set
		{
		}
	}

	public int GridNumY
	{
		get
		{
			return 0;
		}
		set
		{
		}
	}

	public void OnEnable()
	{
		RecalculateInputs();
	}

	private void RecalculateInputs()
	{
	}

	protected void Update()
	{
	}

	public override bool IsInfiniteDuration()
	{
		return false;
	}

	public override bool IsLooping()
	{
		return false;
	}

	public override void CollectParameters(AnimationParameterSet parameterSet)
	{
	}

	public override float GetFrameRate(AnimationParameterSet parameterSet)
	{
		return 0f;
	}

	public override float GetDuration(AnimationParameterSet parameterSet)
	{
		return 0f;
	}

	public override void PrepareRootMotionEvaluation()
	{
	}

	public override RootMotionSample EvaluateRootMotion(float time, AnimationParameterSet parameterSet)
	{
		return default(RootMotionSample);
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
		// Three nodes are assumed active; the edge branches raise this to 5, and an exact hit on
		// an input drops it to 1.
		activeBlendNodesCount = 3;
		// The point is lifted to z = 0 so it can be tested against the three stored triangle
		// corners; a component below zero means the point lies outside the triangle, opposite that
		// corner.
		var baricentricWeights = CalculateBaricentricCoords(new Vector3(parameterValueX, parameterValueY, 0), m_baricentricPoint1, m_baricentricPoint2, m_baricentricPoint3);
		// Node indices are consecutive offsets from the triangle start, so every input from tri to
		// tri + 5 must exist in the inputs array.
		currentBlendNodeIndices[0] = m_triangulationState.tri;
		currentBlendNodeIndices[1] = m_triangulationState.tri + 1;
		currentBlendNodeIndices[2] = m_triangulationState.tri + 2;
		currentBlendNodeIndices[3] = m_triangulationState.tri + 3;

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
			activeBlendNodesCount = 5;
			currentBlendNodeIndices[0] = firstNode;
			currentBlendNodeIndices[1] = secondNode;
			currentBlendNodeIndices[2] = thirdNode;
			currentBlendNodeIndices[3] = m_triangulationState.tri + 4;
			currentBlendNodeIndices[4] = m_triangulationState.tri + 5;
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
					// When both distances are equal neither branch sets the index, so it stays
					// int.MaxValue and the write below falls outside the array.
					int closestIndex = int.MaxValue;
					if (distanceToStart < distanceToEnd)
					{
						closestIndex = 0;
					}
					else if (distanceToStart > distanceToEnd)
					{
						closestIndex = 1;
					}
					currentBlendWeights[closestIndex] = 1f;
					currentBlendWeights[1 - closestIndex] = 0.0f;
				}
				else
				{
					// Linear split along the edge, for example with an edge of length 4 and the
					// projection 1 from the start, the start gets 3 / 4 = 0.75 and the end gets 1
					// / 4 = 0.25. Weights sum to 1 only when the projection lies between the
					// endpoints.
					currentBlendWeights[0] = distanceToEnd / edgeLength;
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
			activeBlendNodesCount = 5;
			currentBlendNodeIndices[0] = firstNode;
			currentBlendNodeIndices[1] = secondNode;
			currentBlendNodeIndices[2] = thirdNode;
			currentBlendNodeIndices[3] = m_triangulationState.tri + 3;
			currentBlendNodeIndices[4] = m_triangulationState.tri + 4;
			if (0f >= (inputs[secondNode].Value.y - inputs[thirdNode].Value.y) * parameterValueX - (inputs[secondNode].Value.x - inputs[thirdNode].Value.x) * parameterValueY + inputs[secondNode].Value.x * inputs[thirdNode].Value.y - inputs[secondNode].Value.y * inputs[thirdNode].Value.x && 0f <= (inputs[secondNode].Value.y - inputs[thirdNode].Value.y) * m_parameterX.DefaultValue - (inputs[secondNode].Value.x - inputs[thirdNode].Value.x) * m_parameterY.DefaultValue + inputs[secondNode].Value.x * inputs[thirdNode].Value.y - inputs[secondNode].Value.y * inputs[thirdNode].Value.x)
			{
				Vector2 point = new Vector2(parameterValueX, parameterValueY);
				// Start and end are read back from slots 1 and 2, so the weight in slot 0 follows
				// the start node's distance to the projection, which is the reverse of the node
				// order in the slots.
				Vector2 startPoint = inputs[currentBlendNodeIndices[1]].Value;
				Vector2 endPoint = inputs[currentBlendNodeIndices[2]].Value;
				Vector2 closestPoint = ClosestPointOnLine(startPoint, endPoint, point);
				float distanceToStart = Vector2.Distance(startPoint, closestPoint);
				float distanceToEnd = Vector2.Distance(closestPoint, endPoint);
				float edgeLength = Vector2.Distance(startPoint, endPoint);
				if (mode == BlendAnimationMode.ClosestPoint)
				{
					int closestIndex = int.MaxValue;
					if (distanceToStart < distanceToEnd)
					{
						closestIndex = 0;
					}
					else if (distanceToStart > distanceToEnd)
					{
						closestIndex = 1;
					}
					currentBlendWeights[closestIndex] = 1f;
					currentBlendWeights[1 - closestIndex] = 0.0f;
				}
				else
				{
					currentBlendWeights[0] = distanceToEnd / edgeLength;
					currentBlendWeights[1] = distanceToStart / edgeLength;
				}
				return;
			}
		}
		// Last edge test; if it also fails, control falls through to inverse-distance weighting
		// over every filled slot.
		if (baricentricWeights.z < 0.0)
		{
			firstNode = m_triangulationState.tri;
			secondNode = m_triangulationState.tri + 2;
			int thirdNode = m_triangulationState.tri + 1;
			activeBlendNodesCount = 5;
			currentBlendNodeIndices[0] = firstNode;
			currentBlendNodeIndices[1] = secondNode;
			currentBlendNodeIndices[2] = thirdNode;
			currentBlendNodeIndices[3] = m_triangulationState.tri + 3;
			currentBlendNodeIndices[4] = m_triangulationState.tri + 4;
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
					if (distanceToStart < distanceToEnd)
					{
						closestIndex = 0;
					}
					else if (distanceToStart > distanceToEnd)
					{
						closestIndex = 1;
					}
					currentBlendWeights[closestIndex] = 1f;
					currentBlendWeights[1 - closestIndex] = 0.0f;
				}
				else
				{
					currentBlendWeights[0] = distanceToEnd / edgeLength;
					currentBlendWeights[1] = distanceToStart / edgeLength;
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
			// dividing by zero below. Weights already written to earlier slots stay in place and
			// are still divided by the partial sum.
			if (distance < 1E-06f)
			{
				currentBlendWeights[i] = 1f;
				activeBlendNodesCount = 1;
				break;
			}
			// Inverse-square weighting: distances 1 and 2 give raw weights 1 and 0.25, which
			// normalise to 0.8 and 0.2.
			distance = 1f / (distance * distance);
			currentBlendWeights[i] = distance;
			weightSum += distance;
		}
		// weightSum is zero only when the very first input is an exact hit; that hit keeps its
		// weight of 1 without division.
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

	private Vector3 CalculateBaricentricCoords(Vector3 point, Vector3 p1, Vector3 p2, Vector3 p3)
	{
		return default(Vector3);
	}

	private static float InverseLerp(Vector3 a, Vector3 b, Vector3 value)
	{
		return 0f;
	}

	private static Vector2 ClosestPointOnLine(Vector2 LineStart, Vector2 LineEnd, Vector2 Point)
	{
		return default(Vector2);
	}

	private static float Multiply(Vector3 A, Vector3 B)
	{
		return 0f;
	}

	private static bool Approximately(float number, float value)
	{
		return false;
	}

	private static bool ArePointsCollinear(Vector2 v1, Vector2 v2, Vector2 v3)
	{
		return false;
	}
}
