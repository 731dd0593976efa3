using UnityEngine;

/// <summary>
/// The other player's car: a body built by CarVisualFactory, eased towards the last pose the network received.
/// </summary>
public class RemoteCar : MonoBehaviour
{
    private const float FOLLOW_RATE = 12f;
    private const float SNAP_DISTANCE = 60f;

    private Vector3 targetPosition;
    private Quaternion targetRotation = Quaternion.identity;
    private bool hasTarget;

    /// <summary>Builds the body in the given colour and style.</summary>
    public void Initialize(string playerName, Color color, int carStyle)
    {
        CarVisualFactory.BuildStyle(gameObject, color, carStyle);
        Debug.Log($"[RemoteCar] Car for '{playerName}' built (style {carStyle}).");
    }

    /// <summary>Sets the pose to move towards; the first one (or a far jump) is taken at once.</summary>
    public void UpdatePosition(NetPositionData d)
    {
        targetPosition = new Vector3(d.x, d.y, d.z);
        targetRotation = Quaternion.Euler(0f, d.rotY, 0f);
        if (!hasTarget || (targetPosition - transform.position).magnitude > SNAP_DISTANCE)
        {
            transform.position = targetPosition;
            transform.rotation = targetRotation;
        }
        hasTarget = true;
    }

    void Update()
    {
        if (!hasTarget)
            return;

        float t = Mathf.Clamp01(FOLLOW_RATE * Time.deltaTime);
        transform.position = Vector3.Lerp(transform.position, targetPosition, t);
        transform.rotation = Quaternion.Slerp(transform.rotation, targetRotation, t);
    }
}
