// Stand-in for part of the Unity engine (UnityEngine.Rendering), written for this project's
// tests and example.
namespace UnityEngine.Rendering;

public enum IndexFormat
{
    UInt16,
    UInt32,
}
