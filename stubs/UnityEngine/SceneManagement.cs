// Stand-in for part of the Unity engine (UnityEngine.SceneManagement), written for this project's
// tests and example. There is one scene, named by EngineLoop.SceneName.
namespace UnityEngine.SceneManagement;

public struct Scene
{
    internal Scene(string name)
    {
        this.name = name;
    }

    public string name { get; }

    public bool IsValid() => name != null;
}

public static class SceneManager
{
    public static Scene GetActiveScene() => new Scene(EngineLoop.SceneName);
}
