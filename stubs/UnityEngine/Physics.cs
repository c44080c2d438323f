// Stand-in for part of the Unity engine: colliders, rigid bodies and the gravity setting. Written
// for this project's tests and example; nothing is simulated, forces are only recorded.
namespace UnityEngine;

public enum ForceMode
{
    Force,
    Acceleration,
}

public class Collider : Component
{
    private bool m_Enabled = true;

    public bool enabled
    {
        get { return m_Enabled; }
        set { m_Enabled = value; }
    }
}

public class BoxCollider : Collider
{
    public Vector3 center { get; set; } = Vector3.zero;
    public Vector3 size { get; set; } = Vector3.one;
}

public class Rigidbody : Component
{
    public bool isKinematic { get; set; }
    public bool useGravity { get; set; } = true;

    // The last AddForce call, for tests to read.
    public Vector3 LastForce { get; private set; }
    public ForceMode LastForceMode { get; private set; }
    public int ForceCount { get; private set; }

    public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
    {
        LastForce = force;
        LastForceMode = mode;
        ForceCount++;
    }
}

public static class Physics
{
    public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
}
