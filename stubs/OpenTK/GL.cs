/*
 * Stand-in for the OpenGL binding the game ships (OpenTK.Graphics.OpenGL): no GPU and nothing drawn.
 * Object ids are handed out in order, and the state the calls set (bound framebuffer and program,
 * enabled capabilities, blend factors, viewport, clears, live objects) is kept so it can be read
 * back. Enum members carry OpenGL's real numeric values.
 */
namespace OpenTK.Graphics.OpenGL
{
    // EnableCap, BlendingFactor and GetPName: see GLEnums.IxviBex.cs (one list of each).
    public enum FramebufferTarget { Framebuffer = 36160 }
    [System.Flags]
    public enum ClearBufferMask { DepthBufferBit = 256, ColorBufferBit = 16384 }

    public static partial class GL
    {
        private static readonly object Sync = new();
        private static int nextId = 1;
        private static readonly HashSet<int> textures = new(), framebuffers = new(), programs = new();
        private static readonly HashSet<EnableCap> enabled = new();
        private static readonly int[] viewport = new int[4];
        private static int boundFramebuffer, currentProgram;

        public static BlendingFactor BlendSrc { get; private set; } = BlendingFactor.One;
        public static BlendingFactor BlendDst { get; private set; } = BlendingFactor.Zero;
        public static Dictionary<int, int> ClearCount { get; } = new();

        private static int NewId(HashSet<int> set) { lock (Sync) { int id = nextId++; set.Add(id); return id; } }

        public static int GenTexture() => NewId(textures);
        public static void DeleteTexture(int texture) { lock (Sync) textures.Remove(texture); }

        public static int GenFramebuffer() => NewId(framebuffers);
        public static void DeleteFramebuffer(int framebuffer)
        {
            lock (Sync)
            {
                framebuffers.Remove(framebuffer);
                if (boundFramebuffer == framebuffer) boundFramebuffer = 0;
            }
        }
        public static void BindFramebuffer(FramebufferTarget target, int framebuffer) => boundFramebuffer = framebuffer;

        public static int CreateProgram() => NewId(programs);
        public static void DeleteProgram(int program)
        {
            lock (Sync)
            {
                programs.Remove(program);
                if (currentProgram == program) currentProgram = 0;
            }
        }
        public static void UseProgram(int program) => currentProgram = program;

        public static void Enable(EnableCap cap) { lock (Sync) enabled.Add(cap); }
        public static void Disable(EnableCap cap) { lock (Sync) enabled.Remove(cap); }
        public static bool IsEnabled(EnableCap cap) { lock (Sync) return enabled.Contains(cap); }
        public static void BlendFunc(BlendingFactor sfactor, BlendingFactor dfactor) { BlendSrc = sfactor; BlendDst = dfactor; }

        public static void Viewport(int x, int y, int width, int height)
        {
            viewport[0] = x; viewport[1] = y; viewport[2] = width; viewport[3] = height;
        }

        public static void ClearColor(float red, float green, float blue, float alpha) { ClearColorValue[0] = red; ClearColorValue[1] = green; ClearColorValue[2] = blue; ClearColorValue[3] = alpha; }

        /// <summary>Counts the clears of each framebuffer id, since nothing is drawn to show them.</summary>
        public static void Clear(ClearBufferMask mask)
        {
            lock (Sync) ClearCount[boundFramebuffer] = ClearCount.GetValueOrDefault(boundFramebuffer) + 1;
        }

        public static int BoundFramebuffer => boundFramebuffer;
        public static int CurrentProgram => currentProgram;
        public static int[] CurrentViewport => (int[])viewport.Clone();
        public static int LiveTextures { get { lock (Sync) return textures.Count; } }
    }
}
