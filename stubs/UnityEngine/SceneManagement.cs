// Stand-in for part of the Unity engine (UnityEngine.SceneManagement), written for this project's
// tests and example. Only an empty SceneManager stays: src/Slots.cs has
// `using UnityEngine.SceneManagement;`, which needs a type in the namespace to compile.
namespace UnityEngine.SceneManagement;

public static class SceneManager
{
}
