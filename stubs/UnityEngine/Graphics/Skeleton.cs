// Stand-in for the Unity engine (not Unity's code): written from how src/ calls it.
// SKELETON: the graphics/physics helper replaces these with the real ones in its own files, then deletes this file.
namespace UnityEngine
{
    public class Renderer : Component { }
    public class Texture : Object { }
    public class Texture2D : Texture { public Texture2D(int w, int h) { } public bool LoadImage(byte[] data) { return false; } }
    public class Material : Object { }
    public class Mesh : Object { }
    internal static class PrimitiveFactory { internal static GameObject Create(PrimitiveType type) { return new GameObject(type.ToString()); } }
}
