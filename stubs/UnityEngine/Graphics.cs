// Stand-in for the engine's rendering, UI and scene types: plain state, no drawing.
using System;
using System.Linq;

namespace UnityEngine
{
    public partial class ScriptableObject : Object { }

    public partial class Material : Object { }

    public partial class MeshRenderer : Renderer { }

    public partial class SpriteRenderer : Renderer { }

    public enum FilterMode
    {
        Point,
        Bilinear
    }

    public partial class Texture2D : Object
    {
        public int width;
        public int height;
        public FilterMode filterMode = FilterMode.Bilinear;
        internal Color[] _pixels;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color) => _pixels[y * width + x] = color;

        public Color GetPixel(int x, int y) => _pixels[y * width + x];

        /// <summary>
        /// Does nothing in this stub, while Unity's Apply uploads the changed pixels to the GPU.
        /// </summary>
        public void Apply() { }
    }

    public static partial class ImageConversion
    {
        // Reads the size from a PNG's IHDR header; false when the data is not a PNG.
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            byte[] signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            // Pixels stay at the default colour instead of being decoded, and JPEG data gives
            // false here, while Unity decodes both PNG and JPEG.
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(signature)) return false;
            tex.width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            tex.height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            tex._pixels = new Color[tex.width * tex.height];
            return true;
        }
    }

    public partial class Sprite : Object
    {
        public Texture2D texture;
        public Rect rect;
        public Vector2 pivot;
        public float pixelsPerUnit;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit };
    }

    public partial class SpriteRenderer : Renderer
    {
        public Sprite sprite;
        public Color color = Color.white;
    }

    public partial class RectTransform : Transform
    {
        public Vector2 sizeDelta;
    }

    public partial class Transform
    {
        /// <summary>
        /// Here this is a plain stored value that ignores rotation, while in Unity up follows the
        /// Transform's rotation.
        /// </summary>
        public Vector3 up { get; set; } = Vector3.up;
    }

    public partial class Collider : Component { }

    public partial class Collider2D : Behaviour { }

    // Projects world positions onto the screen: one world unit is pixelsPerUnit pixels from the centre;
    // z is the depth in front of the camera (it looks along +z).
    public partial class Camera : Behaviour
    {
        public float pixelsPerUnit = 40f;

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 local = position - transform.position;
            return new Vector3(Screen.width / 2f + local.x * pixelsPerUnit, Screen.height / 2f + local.y * pixelsPerUnit, local.z);
        }
    }

    public static partial class Screen
    {
        public static int width = 1920;
        public static int height = 1080;
    }
}

namespace UnityEngine.UI
{
    public partial class Graphic : MonoBehaviour
    {
        public Color color = Color.white;

        public RectTransform rectTransform => transform as RectTransform;
    }

    public partial class Image : Graphic
    {
        public Sprite sprite;
    }
}

namespace UnityEngine.SceneManagement
{
    public partial struct Scene
    {
        public string name;
    }

    public static partial class SceneManager
    {
        public static Scene ActiveScene = new Scene { name = "Base Biome 1" };

        public static Scene GetActiveScene() => ActiveScene;
    }
}
