/*
 * Stand-in for the Unity engine's rendering side: Camera (projection and view matrices, the
 * pre-cull / post-render callbacks the player loop fires each frame), Renderer with the one
 * concrete SpriteRenderer, and the drawing API (GL, Material, Shader, Texture2D, the
 * Rendering enums). The stand-in keeps no pixels: drawing calls are accepted and draw nothing.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);

        /// <summary>Fired for each enabled camera before it renders, then onPostRender after it.</summary>
        public static CameraCallback onPreCull;
        public static CameraCallback onPostRender;

        private const float NearClip = 0.3f, FarClip = 1000f, FieldOfView = 60f;
        private Matrix4x4? _projection;

        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;

        public float aspect { get { return (float)Screen.width / Screen.height; } }

        public Rect pixelRect { get { return new Rect(0f, 0f, Screen.width, Screen.height); } }

        /// <summary>The first enabled camera on an active GameObject tagged "MainCamera".</summary>
        public static Camera main
        {
            get
            {
                foreach (Camera cam in ActiveCameras())
                {
                    if (cam.gameObject.tag == "MainCamera") return cam;
                }
                return null;
            }
        }

        /// <summary>Enabled cameras on active GameObjects, in creation order.</summary>
        internal static List<Camera> ActiveCameras()
        {
            var list = new List<Camera>();
            foreach (Object o in World.LiveObjects())
            {
                Camera cam = o as Camera;
                if (cam != null && cam.isActiveAndEnabled) list.Add(cam);
            }
            return list;
        }

        /// <summary>
        /// The set matrix, or else the camera's own: an orthographic box of half height orthographicSize
        /// (or a 60 degree perspective), mapping camera space (looking down -z) to -1..1.
        /// </summary>
        public Matrix4x4 projectionMatrix
        {
            get { return _projection ?? DefaultProjection(); }
            set { _projection = value; }
        }

        public void ResetProjectionMatrix()
        {
            _projection = null;
        }

        private Matrix4x4 DefaultProjection()
        {
            var m = new Matrix4x4();
            float depth = FarClip - NearClip;
            if (orthographic)
            {
                m.m00 = 1f / (orthographicSize * aspect);
                m.m11 = 1f / orthographicSize;
                m.m22 = -2f / depth;
                m.m23 = -(FarClip + NearClip) / depth;
                m.m33 = 1f;
            }
            else
            {
                float f = 1f / (float)Math.Tan(FieldOfView * Mathf.Deg2Rad / 2f);
                m.m00 = f / aspect;
                m.m11 = f;
                m.m22 = -(FarClip + NearClip) / depth;
                m.m23 = -2f * FarClip * NearClip / depth;
                m.m32 = -1f;
            }
            return m;
        }

        /// <summary>World to camera space: the camera's position moved to the origin, z turned round.</summary>
        public Matrix4x4 worldToCameraMatrix
        {
            get
            {
                Vector3 p = transform.position;
                Matrix4x4 m = Matrix4x4.identity;
                m.m03 = -p.x;
                m.m13 = -p.y;
                m.m22 = -1f;
                m.m23 = p.z;
                return m;
            }
        }

        /// <summary>Runs the frame's render callbacks for every enabled camera.</summary>
        internal static void RenderAll()
        {
            foreach (Camera cam in ActiveCameras())
            {
                try
                {
                    onPreCull?.Invoke(cam);
                    onPostRender?.Invoke(cam);
                }
                catch (Exception e)
                {
                    World.Report(e);
                }
            }
        }
    }

    public class Renderer : Component
    {
        internal Renderer()
        {
        }

        public bool enabled { get; set; } = true;

        /// <summary>The world box the renderer covers.</summary>
        public virtual Bounds bounds { get { return new Bounds(transform.position, Vector3.zero); } }
    }

    /// <summary>A sprite of the given world size (at scale 1) centred on its transform.</summary>
    public class SpriteRenderer : Renderer
    {
        public Vector2 size { get; set; } = new Vector2(1f, 1f);

        public override Bounds bounds
        {
            get
            {
                Vector3 s = transform.lossyScale;
                Vector2 sz = size;
                return new Bounds(transform.position, new Vector3(sz.x * Math.Abs(s.x), sz.y * Math.Abs(s.y), 0f));
            }
        }
    }

    public class Texture : Object
    {
        internal Texture()
        {
        }
    }

    public class Texture2D : Texture
    {
        private static Texture2D _white;

        private Texture2D()
        {
        }

        public static Texture2D whiteTexture { get { return _white ?? (_white = new Texture2D { name = "White" }); } }
    }

    public class Shader : Object
    {
        /// <summary>The engine's built-in shaders that the stand-in knows by name.</summary>
        private static readonly string[] BuiltIn = { "Hidden/Internal-Colored", "Sprites/Default", "UI/Default", "Unlit/Color" };
        private static readonly Dictionary<string, Shader> Loaded = new Dictionary<string, Shader>();

        private Shader()
        {
        }

        /// <summary>The built-in shader of that name (the same object each time), or null.</summary>
        public static Shader Find(string name)
        {
            Shader s;
            if (Loaded.TryGetValue(name, out s) && !IsNull(s)) return s;
            if (Array.IndexOf(BuiltIn, name) < 0) return null;
            s = new Shader { name = name };
            Loaded[name] = s;
            return s;
        }
    }

    /// <summary>A material, named after its shader, with the integer properties set on it.</summary>
    public class Material : Object
    {
        private readonly Dictionary<string, int> _ints = new Dictionary<string, int>();

        public Material(Shader shader)
        {
            if (shader == null) throw new ArgumentNullException(nameof(shader));
            name = shader.name;
        }

        public void SetInt(string name, int value)
        {
            _ints[name] = value;
        }

        /// <summary>Selects the pass for GL drawing; true for the single pass a stand-in shader has.</summary>
        public bool SetPass(int pass)
        {
            return pass == 0;
        }
    }

    /// <summary>Immediate-mode drawing; calls are checked for balance and draw nothing.</summary>
    public static class GL
    {
        public const int LINES = 1;
        public const int QUADS = 7;

        private static int _pushed;
        private static bool _begun;

        public static void PushMatrix()
        {
            _pushed++;
        }

        public static void PopMatrix()
        {
            if (_pushed == 0) throw new InvalidOperationException("GL.PopMatrix without GL.PushMatrix");
            _pushed--;
        }

        public static void LoadPixelMatrix()
        {
        }

        public static void Begin(int mode)
        {
            if (mode != LINES && mode != QUADS) throw new ArgumentException("GL.Begin: unknown mode " + mode);
            _begun = true;
        }

        public static void End()
        {
            _begun = false;
        }

        public static void Vertex3(float x, float y, float z)
        {
            if (!_begun) throw new InvalidOperationException("GL.Vertex3 outside GL.Begin/End");
        }

        public static void Color(Color c)
        {
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum BlendMode
    {
        Zero = 0,
        One = 1,
        DstColor = 2,
        SrcColor = 3,
        OneMinusDstColor = 4,
        SrcAlpha = 5,
        OneMinusSrcColor = 6,
        DstAlpha = 7,
        OneMinusDstAlpha = 8,
        SrcAlphaSaturate = 9,
        OneMinusSrcAlpha = 10,
    }

    public enum CullMode
    {
        Off = 0,
        Front = 1,
        Back = 2,
    }
}
