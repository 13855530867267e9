// Stand-in for Unity: the UnityEngine.SceneManagement namespace, which the server's script names in a using.
namespace UnityEngine.SceneManagement
{
    internal static class SceneManagement
    {
    }
}
