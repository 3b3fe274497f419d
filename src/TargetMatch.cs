/*
 * Moves a root transform so a chosen bone lands on an anchor's X and Z, blended by weight, while
 * the root's local height stays at its Awake value.
 */
using UnityEngine;

public class TargetMatch : MonoBehaviour {
    public Transform Root;
    public Transform BoneToMatch;

    private Vector3 m_originalLocalRootPosition;

    private Vector3 m_rootAndBoneDiff;
    private Vector3 m_desiredPosition;

    private void Awake() {
        m_originalLocalRootPosition = Root.localPosition;
    }

    public void Match(float weight, Vector3 anchor) {
        // The bone's offset from the root, taken off the bone's desired spot to place the root.
        m_rootAndBoneDiff = BoneToMatch.position - Root.position;
        m_desiredPosition = BoneToMatch.position;

        m_desiredPosition.x = anchor.x;
        m_desiredPosition.z = anchor.z;

        // Example: weight 0.5, root x 0, bone x 1, anchor x 3 gives target root x 3 − 1 = 2, so
        // the root moves to x 1.
        Root.position = Vector3.Lerp(Root.position, m_desiredPosition - m_rootAndBoneDiff, weight);

        var localPos = Root.localPosition;
        // Resets local height, so only the horizontal match persists even when a parent has moved.
        localPos.y = m_originalLocalRootPosition.y;
        Root.localPosition = localPos;
    }
}
