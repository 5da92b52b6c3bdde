// Stand-in for Unity's textures (filled in by the rendering part of the stand-in).
namespace UnityEngine
{
    public class Texture : Object { }
    public sealed class Texture2D : Texture { }
    public sealed class RenderTexture : Texture { }
    public sealed class Sprite : Object { }
    public class Material : Object { }
    public sealed class Shader : Object { }
    public sealed class Font : Object { }
    public sealed class Camera : Behaviour { }
}
