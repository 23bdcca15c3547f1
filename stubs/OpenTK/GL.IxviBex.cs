/*
 * Stand-in for OpenTK's GL calls (not OpenTK, no GPU): the further calls the render add-on makes.
 * Ids are handed out for buffers and queries too; the state these calls set (bound textures per
 * unit, texture sizes and formats, blend, cull, depth mask, scissor, draw buffers, pixel store) is
 * kept and read back through Get*. Uniform locations are those the linked program declares; a value
 * set at a location goes to the program in use. A samples-passed query counts the samples of the
 * draws made while it was open (each draw covers the viewport); time queries report zero.
 */
using Vintagestory.Client.NoObf;

namespace OpenTK.Graphics.OpenGL
{
    public static partial class GL
    {
        private static readonly HashSet<int> buffers = new(), queries = new();
        private static readonly Dictionary<int, (int Width, int Height, int Format)> textureInfo = new();
        private static readonly Dictionary<(int Unit, TextureTarget Target), int> boundTextures = new();
        private static int activeTexture = (int)TextureUnit.Texture0, unpackAlignment = 4;
        private static int blendSrcRgb = 1, blendDstRgb, blendSrcAlpha = 1, blendDstAlpha;
        private static int cullFaceMode = (int)TriangleFace.Back;
        private static bool depthMask = true;
        public static int[] ScissorBox { get; } = new int[4];
        public static float[] ClearColorValue { get; } = new float[4];
        public static DrawBuffersEnum[] DrawBufferList { get; private set; } = { DrawBuffersEnum.ColorAttachment0 };

        public static int GenBuffer() => NewId(buffers);
        public static void DeleteBuffer(int buffer) { lock (Sync) buffers.Remove(buffer); }
        /// <summary>
        /// Binds and uploads here are dropped. OpenGL keeps the data in the bound buffer object,
        /// but here no buffer holds contents or a size, so nothing written through these calls can
        /// be read back.
        /// </summary>
        public static void BindBuffer(BufferTarget target, int buffer) { }
        public static void BindBufferBase(BufferRangeTarget target, int index, int buffer) { }
        public static void BindBufferRange(BufferRangeTarget target, int index, int buffer, IntPtr offset, int size) { }
        public static void BufferData(BufferTarget target, int size, IntPtr data, BufferUsageHint usage) { }
        public static void BufferData<T>(BufferTarget target, int size, T[] data, BufferUsageHint usage) where T : struct { }
        public static void BufferSubData<T>(BufferTarget target, IntPtr offset, int size, T[] data) where T : struct { }
        public static void BufferSubData<T>(BufferTarget target, int offset, int size, T[] data) where T : struct { }
        public static void BufferSubData(BufferTarget target, int offset, int size, IntPtr data) { }
        public static void BufferSubData(BufferTarget target, IntPtr offset, int size, IntPtr data) { }
        public static void TexBuffer(TextureBufferTarget target, SizedInternalFormat internalformat, int buffer) { }

        public static int GenQuery() => NewId(queries);
        public static void GenQueries(int n, int[] ids) { for (int i = 0; i < n; i++) ids[i] = GenQuery(); }
        public static void DeleteQuery(int id) { lock (Sync) queries.Remove(id); }
        public static void DeleteQueries(int n, int[] ids) { for (int i = 0; i < n; i++) DeleteQuery(ids[i]); }
        static readonly Dictionary<QueryTarget, (int Id, long Start)> openQueries = new();
        static readonly Dictionary<int, long> queryResults = new();
        static long samplesDrawn;
        /// <summary>A draw: it covers the viewport, and the samples-passed queries open at the time count it.</summary>
        public static void Drawn() { lock (Sync) samplesDrawn += (long)viewport[2] * viewport[3]; }
        public static void BeginQuery(QueryTarget target, int id) { lock (Sync) openQueries[target] = (id, samplesDrawn); }
        public static void EndQuery(QueryTarget target)
        {
            lock (Sync)
            {
                if (!openQueries.Remove(target, out var open)) return;
                long samples = samplesDrawn - open.Start;
                queryResults[open.Id] = target switch { QueryTarget.SamplesPassed => samples, QueryTarget.AnySamplesPassed => samples > 0 ? 1 : 0, _ => 0 };
            }
        }
        /// <summary>
        /// No timestamp is recorded, unlike OpenGL, which writes the GPU time into the query.
        /// Reading such an id gives the zero from GetValueOrDefault.
        /// </summary>
        public static void QueryCounter(int id, QueryCounterTarget target) { }
        public static void GetQueryObject(int id, GetQueryObjectParam pname, out int value) { GetQueryObject(id, pname, out long v); value = (int)Math.Min(int.MaxValue, v); }
        public static void GetQueryObject(int id, GetQueryObjectParam pname, out long value)
        {
            // Availability always reads as 1, whereas OpenGL can report 0 until the GPU has
            // finished. An id with no stored result reads 0.
            lock (Sync) value = pname == GetQueryObjectParam.QueryResultAvailable ? 1 : queryResults.GetValueOrDefault(id);
        }

        public static void ActiveTexture(TextureUnit texture) => activeTexture = (int)texture;
        static readonly Dictionary<int, TextureTarget> textureTargets = new();
        public static void BindTexture(TextureTarget target, int texture)
        {
            lock (Sync)
            {
                boundTextures[(activeTexture, target)] = texture;
                if (texture != 0) textureTargets.TryAdd(texture, target);
            }
        }
        /// <summary>The target a texture was first bound to (its kind: 2D, 3D, array, cube map...), or null.</summary>
        public static TextureTarget? TargetOf(int texture) { lock (Sync) return textureTargets.TryGetValue(texture, out var t) ? t : null; }
        public static int BoundTexture(TextureUnit unit, TextureTarget target) { lock (Sync) return boundTextures.GetValueOrDefault(((int)unit, target)); }
        public static void BindSampler(int unit, int sampler) { }
        /// <summary>
        /// Texture parameters are ignored here. OpenGL keeps them on the bound texture and applies
        /// them when sampling.
        /// </summary>
        public static void TexParameter(TextureTarget target, TextureParameterName pname, int param) { }
        public static void TexParameter(TextureTarget target, TextureParameterName pname, float param) { }
        public static void TexParameter(TextureTarget target, TextureParameterName pname, float[] param) { }
        public static void PixelStore(PixelStoreParameter pname, int param) { if (pname == PixelStoreParameter.UnpackAlignment) unpackAlignment = param; }
        static void Store(TextureTarget target, int width, int height, PixelInternalFormat format)
        {
            lock (Sync)
            {
                int tex = boundTextures.GetValueOrDefault((activeTexture, target));
                if (tex != 0) textureInfo[tex] = (width, height, (int)format);
            }
        }
        public static void TexImage2D(TextureTarget target, int level, PixelInternalFormat internalformat, int width, int height, int border, PixelFormat format, PixelType type, IntPtr pixels) { if (level == 0) Store(target, width, height, internalformat); }
        public static void TexImage2D<T>(TextureTarget target, int level, PixelInternalFormat internalformat, int width, int height, int border, PixelFormat format, PixelType type, T[] pixels) where T : struct { if (level == 0) Store(target, width, height, internalformat); }
        public static void TexImage3D(TextureTarget target, int level, PixelInternalFormat internalformat, int width, int height, int depth, int border, PixelFormat format, PixelType type, IntPtr pixels) { if (level == 0) Store(target, width, height, internalformat); }
        public static void TexImage3D<T>(TextureTarget target, int level, PixelInternalFormat internalformat, int width, int height, int depth, int border, PixelFormat format, PixelType type, T[] pixels) where T : struct { if (level == 0) Store(target, width, height, internalformat); }
        /// <summary>Sub-image uploads per texture id, since nothing keeps the texels.</summary>
        public static Dictionary<int, int> SubImageUploads { get; } = new();
        static void Uploaded(TextureTarget target)
        {
            lock (Sync)
            {
                int tex = boundTextures.GetValueOrDefault((activeTexture, target));
                SubImageUploads[tex] = SubImageUploads.GetValueOrDefault(tex) + 1;
            }
        }
        public static void TexSubImage2D<T>(TextureTarget target, int level, int xoffset, int yoffset, int width, int height, PixelFormat format, PixelType type, T[] pixels) where T : struct => Uploaded(target);
        public static void TexSubImage2D(TextureTarget target, int level, int xoffset, int yoffset, int width, int height, PixelFormat format, PixelType type, IntPtr pixels) => Uploaded(target);
        public static void TexSubImage3D<T>(TextureTarget target, int level, int xoffset, int yoffset, int zoffset, int width, int height, int depth, PixelFormat format, PixelType type, T[] pixels) where T : struct => Uploaded(target);
        public static void TexSubImage3D(TextureTarget target, int level, int xoffset, int yoffset, int zoffset, int width, int height, int depth, PixelFormat format, PixelType type, IntPtr pixels) => Uploaded(target);
        public static void ClearTexImage(int texture, int level, PixelFormat format, PixelType type, IntPtr data) { }
        public static void ClearTexSubImage(int texture, int level, int xoffset, int yoffset, int zoffset, int width, int height, int depth, PixelFormat format, PixelType type, IntPtr data) { }
        public static void GenerateMipmap(GenerateMipmapTarget target) { }
        public static void GetTexLevelParameter(TextureTarget target, int level, GetTextureParameter pname, out int value)
        {
            // Level and pname are ignored. Whatever is asked, this returns the stored level-0
            // internal format of the texture bound to the active unit, or 0 for none, whereas
            // OpenGL answers per level and per parameter.
            lock (Sync) value = textureInfo.TryGetValue(boundTextures.GetValueOrDefault((activeTexture, target)), out var info) ? info.Format : 0;
        }

        public static void FramebufferTexture2D(FramebufferTarget target, FramebufferAttachment attachment, TextureTarget textarget, int texture, int level) { }
        public static void FramebufferTextureLayer(FramebufferTarget target, FramebufferAttachment attachment, int texture, int level, int layer) { }
        /// <summary>
        /// This always reports complete, unlike OpenGL, which returns a code naming a missing or
        /// mismatched attachment.
        /// </summary>
        public static FramebufferErrorCode CheckFramebufferStatus(FramebufferTarget target) => FramebufferErrorCode.FramebufferComplete;
        public static void DrawBuffer(DrawBufferMode mode) => DrawBufferList = mode == DrawBufferMode.None ? new[] { DrawBuffersEnum.None } : new[] { (DrawBuffersEnum)(int)mode };
        public static void DrawBuffers(int n, DrawBuffersEnum[] bufs) => DrawBufferList = bufs.Take(n).ToArray();
        public static void ReadBuffer(ReadBufferMode mode) { }
        public static void ClearBuffer(ClearBuffer buffer, int drawbuffer, ref float value) => ClearBuffer(buffer, drawbuffer, new[] { value });
        /// <summary>
        /// This only counts the clear against the bound framebuffer. The clear value and the draw
        /// buffer index are ignored, where OpenGL writes the value into that buffer.
        /// </summary>
        public static void ClearBuffer(ClearBuffer buffer, int drawbuffer, float[] value) { lock (Sync) ClearCount[boundFramebuffer] = ClearCount.GetValueOrDefault(boundFramebuffer) + 1; }

        public static void BlendFunc(BlendingFactorSrc sfactor, BlendingFactorDest dfactor) => BlendFunc((BlendingFactor)(int)sfactor, (BlendingFactor)(int)dfactor);
        public static void BlendFuncSeparate(BlendingFactorSrc srcRgb, BlendingFactorDest dstRgb, BlendingFactorSrc srcAlpha, BlendingFactorDest dstAlpha)
        {
            blendSrcRgb = (int)srcRgb; blendDstRgb = (int)dstRgb; blendSrcAlpha = (int)srcAlpha; blendDstAlpha = (int)dstAlpha;
            BlendFunc((BlendingFactor)(int)srcRgb, (BlendingFactor)(int)dstRgb);
        }
        public static void BlendEquation(BlendEquationMode mode) { }
        public static void BlendEquationSeparate(BlendEquationMode modeRgb, BlendEquationMode modeAlpha) { }
        public static void CullFace(TriangleFace mode) => cullFaceMode = (int)mode;
        public static void DepthMask(bool flag) => depthMask = flag;
        public static void Scissor(int x, int y, int width, int height) { ScissorBox[0] = x; ScissorBox[1] = y; ScissorBox[2] = width; ScissorBox[3] = height; }

        public static int GetInteger(GetPName pname)
        {
            GetInteger(pname, out int value);
            return value;
        }
        public static void GetInteger(GetPName pname, int[] data)
        {
            if (pname == GetPName.Viewport) CurrentViewport.CopyTo(data, 0);
            else GetInteger(pname, out data[0]);
        }
        public static void GetInteger(GetPName pname, out int value)
        {
            switch (pname)
            {
                case GetPName.Viewport: value = CurrentViewport[0]; return;
                case GetPName.FramebufferBinding: value = BoundFramebuffer; return;
                case GetPName.CurrentProgram: value = CurrentProgram; return;
                case GetPName.ActiveTexture: value = activeTexture; return;
                case GetPName.BlendSrcRgb: case GetPName.BlendSrc: value = blendSrcRgb; return;
                case GetPName.BlendDstRgb: case GetPName.BlendDst: value = blendDstRgb; return;
                case GetPName.BlendSrcAlpha: value = blendSrcAlpha; return;
                case GetPName.BlendDstAlpha: value = blendDstAlpha; return;
                case GetPName.CullFaceMode: value = cullFaceMode; return;
                // These are fixed answers where OpenGL reports the driver's version and limits.
                // Code that walks the extensions finds none.
                case GetPName.MajorVersion: value = 4; return;
                case GetPName.MinorVersion: value = 6; return;
                case GetPName.NumExtensions: value = 0; return;
                case GetPName.MaxTextureSize: value = 16384; return;
                case GetPName.MaxArrayTextureLayers: value = 2048; return;
                case GetPName.UniformBufferOffsetAlignment: value = 256; return;
                case GetPName.UnpackAlignment: value = unpackAlignment; return;
                case GetPName.TextureBinding2D: value = BoundTexture((TextureUnit)activeTexture, TextureTarget.Texture2D); return;
                default: value = 0; return;
            }
        }
        /// <summary>
        /// Only the depth write mask is kept. Every other pname reads false, while OpenGL reports
        /// the real state.
        /// </summary>
        public static void GetBoolean(GetPName pname, out bool value) => value = pname == GetPName.DepthWritemask && depthMask;
        public static bool GetBoolean(GetPName pname) { GetBoolean(pname, out bool v); return v; }
        public static void GetFloat(GetPName pname, float[] data) { if (pname == GetPName.ColorClearValue) ClearColorValue.CopyTo(data, 0); }
        public static string GetString(StringName name) => name switch
        {
            StringName.Vendor => "Stand-in", StringName.Renderer => "Stand-in (nothing drawn)", StringName.Version => "4.6 stand-in",
            StringName.ShadingLanguageVersion => "4.60", _ => ""
        };
        public static string GetString(StringNameIndexed name, int index) => "";

        /// <summary>The index of a uniform the linked program declares, or -1.</summary>
        public static int GetUniformLocation(int program, string name)
            => ShaderRegistry.Programs.FirstOrDefault(p => p.ProgramId == program)?.uniformLocations.GetValueOrDefault(name, -1) ?? -1;
        static void SetUniform(int location, object value) => ShaderRegistry.Programs.FirstOrDefault(p => p.ProgramId == currentProgram && currentProgram != 0)?.UniformAt(location, value);
        /// <summary>
        /// Every name gives -1, the int form of OpenGL's invalid index, even for a block the
        /// program declares.
        /// </summary>
        public static int GetUniformBlockIndex(int program, string name) => -1;
        public static void GetActiveUniformBlock(int program, int index, ActiveUniformBlockParameter pname, out int value) => value = 0;
        public static void UniformBlockBinding(int program, int index, int binding) { }
        public static void Uniform1(int location, int v) => SetUniform(location, v);
        public static void Uniform1(int location, float v) => SetUniform(location, v);
        public static void Uniform3(int location, float x, float y, float z) => SetUniform(location, new Vintagestory.API.MathTools.Vec3f(x, y, z));
    }
}
