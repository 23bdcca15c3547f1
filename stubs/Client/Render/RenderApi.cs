/*
 * Stand-in for the game client's render API and its frame (not the game): it draws nothing. The
 * render API hands out GL ids for meshes, textures and framebuffers and keeps the GL state its calls
 * set. A frame moves the clock on by its time, puts the camera at the player's eyes, then runs the
 * stages in order; in each, the game's own passes are bound, given their
 * texture and stopped (so patches on ShaderProgramBase run), then the renderers registered for that
 * stage run in ascending RenderOrder.
 */
using OpenTK.Graphics.OpenGL;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.Client.NoObf;

namespace Vintagestory.API.Client
{
    public partial interface IRenderAPI
    {
        int FrameWidth { get; }
        int FrameHeight { get; }
        /// <summary>The game's framebuffers: 0 the primary scene (scene, glow; depth), 1 the transparent pass (accumulation, reveal).</summary>
        List<FrameBufferRef> FrameBuffers { get; }
        FrameBufferRef CurrentFrameBuffer { get; set; }
        IShaderProgram CurrentActiveShader { get; }
        /// <summary>The camera's view rotation, column-major, with the camera at the origin.</summary>
        float[] CameraMatrixOriginf { get; }
        MeshRef UploadMesh(MeshData data);
        void DeleteMesh(MeshRef meshRef);
        void RenderMesh(MeshRef meshRef);
        void GenTexture(RawTexture data);
        void GLDeleteTexture(int textureId);
        FrameBufferRef CreateFrameBuffer(FramebufferAttrs fbAttrs);
        void DestroyFrameBuffer(FrameBufferRef frameBuffer);
        void ClearFrameBuffer(FrameBufferRef framebuffer, float[] clearColor, bool clearDepthBuffer = true, bool clearColorBuffers = true);
        void GLEnableDepthTest();
        void GLDisableDepthTest();
        void GlToggleBlend(bool blend, EnumBlendMode blendMode = EnumBlendMode.Standard);
        void GlViewport(int x, int y, int width, int height);
        void Render2DLoadedTexture(LoadedTexture textTexture, float posX, float posY, float z = 50);
    }

    public partial interface IClientEventAPI
    {
        void RegisterRenderer(IRenderer renderer, EnumRenderStage renderStage, string profilingName = null);
        void UnregisterRenderer(IRenderer renderer, EnumRenderStage renderStage);
    }

    public partial interface ICoreClientAPI
    {
        IRenderAPI Render { get; }
        IShaderAPI Shader { get; }
    }
}

namespace Vintagestory.Common
{
    public partial class StandInGame
    {
        /// <summary>Renders frames on every client; returns the first client's report of what ran.</summary>
        public List<string> RenderFrames(int frames, float deltaTime = 1 / 60f)
        {
            List<string> report = null;
            foreach (var client in Clients) report ??= client.RenderFrames(frames, deltaTime);
            Pump();
            return report ?? new List<string>();
        }
    }
}

namespace Vintagestory.Client.NoObf
{
    public partial class ClientEventManager
    {
        /// <summary>The renderers of each stage with their profiling names, in registration order (read from renderersByStage).</summary>
        public Dictionary<EnumRenderStage, List<(IRenderer Renderer, string Name)>> Renderers
            => Enum.GetValues<EnumRenderStage>().ToDictionary(stage => stage, stage => renderersByStage[(int)stage].Select(h => (h.Renderer, h.ProfilingName)).ToList());

        public void RegisterRenderer(IRenderer renderer, EnumRenderStage renderStage, string profilingName = null)
            => renderersByStage[(int)renderStage].Add(new RenderHandler { Renderer = renderer, ProfilingName = profilingName ?? renderer.GetType().Name });

        public void UnregisterRenderer(IRenderer renderer, EnumRenderStage renderStage)
            => renderersByStage[(int)renderStage].RemoveAll(h => h.Renderer == renderer);
    }

    public partial class ClientCoreAPI
    {
        public IRenderAPI Render => client.RenderApi;
        public IShaderAPI Shader => client.ShaderApi;
    }

    public partial class ClientMain
    {
        ClientRenderAPI renderApi;
        ClientShaderAPI shaderApi;
        bool shadersLoaded;
        public ClientRenderAPI RenderApi => renderApi ??= new ClientRenderAPI(this);
        public ClientShaderAPI ShaderApi => shaderApi ??= new ClientShaderAPI(this);

        /// <summary>
        /// The game's passes drawn in each stage, before that stage's renderers. Which framebuffer
        /// texture a pass reads: the glow texture for findbright and the scene for final; the others
        /// read one shared stand-in texture (the block atlas).
        /// </summary>
        static readonly Dictionary<EnumRenderStage, string[]> GamePassesByStage = new()
        {
            [EnumRenderStage.Opaque] = new[] { "chunkopaque", "chunktopsoil", "entityanimated", "standard", "instanced", "particlescube" },
            [EnumRenderStage.OIT] = new[] { "chunktransparent", "chunkliquid", "particlesquad" },
            [EnumRenderStage.AfterPostProcessing] = new[] { "findbright" },
            [EnumRenderStage.Ortho] = new[] { "particlesquad2d" },
            [EnumRenderStage.AfterFinalComposition] = new[] { "final" },
        };

        /// <summary>Loads the game's shader programs once, before the level is finalized (the mods have started by then).</summary>
        public void EnsureShadersLoaded()
        {
            if (shadersLoaded) return;
            shadersLoaded = true;
            ShaderRegistry.Load(Game.Assets, Logger);
        }

        /// <summary>Renders frames; returns one line per stage that ran something in the last frame, then one per program it used.</summary>
        public List<string> RenderFrames(int frames, float deltaTime = 1 / 60f)
        {
            Activate();
            EnsureShadersLoaded();
            var report = new List<string>();
            for (int i = 0; i < frames; i++)
            {
                // The clock moves on by the frame's time (running what falls due), as the game's does while it renders.
                Game.Tick((int)Math.Round(deltaTime * 1000));
                Activate();
                report.Clear();
                lock (ShaderProgramBase.UsedThisFrame) ShaderProgramBase.UsedThisFrame.Clear();
                PlaceCamera();
                RenderApi.CurrentFrameBuffer = RenderApi.FrameBuffers[0];
                foreach (EnumRenderStage stage in Enum.GetValues<EnumRenderStage>())
                {
                    var ran = new List<string>();
                    BeforeStage(stage, ran);
                    foreach (string pass in GamePassesByStage.GetValueOrDefault(stage, Array.Empty<string>()))
                    {
                        ShaderProgram program = ShaderRegistry.GetProgramByName(pass);
                        if (program == null || program.Disposed) continue;
                        var (_, sampler) = ShaderRegistry.GamePasses.First(p => p.Pass == pass);
                        program.Use();
                        program.BindTexture2D(sampler, TextureOfPass(pass), 0);
                        program.Stop();
                        ran.Add(pass);
                    }
                    var renderers = eventManager.Renderers.GetValueOrDefault(stage);
                    if (renderers != null)
                    {
                        foreach (var (renderer, name) in renderers.OrderBy(r => r.Renderer.RenderOrder).ToList())
                        {
                            try { renderer.OnRenderFrame(deltaTime, stage); }
                            catch (Exception e) { Logger.Error("Renderer {0} threw in {1}: {2}", name, stage, e); }
                            ran.Add($"{name} ({renderer.RenderOrder})");
                        }
                    }
                    if (ran.Count > 0) report.Add($"{stage}: {string.Join(", ", ran)}");
                }
            }
            // Then each program the last frame used, with the uniforms and samplers set on it (a number's or a vec3's value after '=').
            lock (ShaderProgramBase.UsedThisFrame)
            {
                foreach (var (pass, set) in ShaderProgramBase.UsedThisFrame)
                {
                    var values = ShaderRegistry.GetProgramByName(pass)?.UniformValues;
                    static string Number(float f) => f.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
                    string Shown(string u) => values?.GetValueOrDefault(u) switch
                    {
                        float or int => $"{u}={Number(Convert.ToSingle(values[u]))}",
                        Vintagestory.API.MathTools.Vec3f v => $"{u}=({Number(v.X)},{Number(v.Y)},{Number(v.Z)})",
                        _ => u,
                    };
                    report.Add($"  {pass}: {(set.Count == 0 ? "-" : string.Join(" ", set.Select(Shown)))}");
                }
            }
            return report;
        }

        /// <summary>
        /// Before anything of the frame runs, the camera is placed at the player's eyes (first person), and the player's
        /// properties tell how deep the eyes are under the surface of the liquid they are in (the top of its highest block)
        /// and the sun light where the player stands. The shaders' player position is those eyes, in world coordinates
        /// (the shaders' reference origin, playerReferencePos, stays at the world's).
        /// </summary>
        void PlaceCamera()
        {
            if (EntityPlayer is not { } player) return;
            var eyes = player.CameraPos.Set(player.Pos.X + player.LocalEyePos.X, player.Pos.Y + player.LocalEyePos.Y, player.Pos.Z + player.LocalEyePos.Z);
            var uniforms = RenderApi.ShaderUniforms;
            uniforms.PlayerPosForFoam.Set(uniforms.PlayerPos.Set((float)eyes.X, (float)eyes.Y, (float)eyes.Z));
            var pos = new Vintagestory.API.MathTools.BlockPos((int)Math.Floor(eyes.X), (int)Math.Floor(eyes.Y), (int)Math.Floor(eyes.Z));
            int top = pos.Y;
            while (BlockAccessor.GetBlock(pos.Set(pos.X, top, pos.Z), BlockLayersAccess.Fluid).IsLiquid()) top++;
            playerProperties.EyesInWaterDepth = top > (int)Math.Floor(eyes.Y) ? (float)(top - eyes.Y) : 0;
            playerProperties.sunSlight = BlockAccessor.GetLightLevel(player.Pos.AsBlockPos, EnumLightLevelType.OnlySunLight);
        }

        int TextureOfPass(string pass) => pass switch
        {
            "findbright" => RenderApi.FrameBuffers[0].ColorTextureIds[1],
            "final" => RenderApi.FrameBuffers[0].ColorTextureIds[0],
            _ => RenderApi.AtlasTextureId
        };

        /// <summary>Reloads the game's shaders from their sources, then every mod's ReloadShader handler.</summary>
        public bool ReloadShaders()
        {
            Activate();
            EnsureShadersLoaded();
            bool ok = ShaderRegistry.ReloadShaders();
            return eventManager.TriggerReloadShader() && ok;
        }
    }

    public partial class ClientShaderAPI : IShaderAPI
    {
        readonly ClientMain client;
        public ClientShaderAPI(ClientMain client) { this.client = client; }
        public IShaderProgram NewShaderProgram() => new ShaderProgram();
        public IShader NewShader(EnumShaderType shaderType) => new Shader(shaderType);
        public int RegisterMemoryShaderProgram(string name, IShaderProgram program) => ShaderRegistry.RegisterShaderProgram(name, (ShaderProgram)program);
        public IShaderProgram GetProgramByName(string name) => ShaderRegistry.GetProgramByName(name);
        public bool ReloadShaders() => client.ReloadShaders();
    }

    public partial class ClientRenderAPI : IRenderAPI
    {
        readonly ClientMain client;
        FrameBufferRef current;
        public int FrameWidth { get; set; } = 1280;
        public int FrameHeight { get; set; } = 720;
        /// <summary>The platform's list of the game's framebuffers.</summary>
        public List<FrameBufferRef> FrameBuffers => client.Platform.FrameBuffers;
        public int AtlasTextureId { get; }
        /// <summary>Meshes drawn since the start, as nothing shows them.</summary>
        public long MeshesRendered { get; private set; }

        public ClientRenderAPI(ClientMain client)
        {
            this.client = client;
            // The game's frame buffers at their EnumFrameBuffer index: primary (colour, glow, normal, position),
            // transparent, the liquid depth at 5, god rays at 7, the shadow maps at 11 and 12, SSAO and its two blur targets at 13 to 15.
            FrameBuffers.Clear();
            FrameBuffers.Add(MakeGameFrameBuffer("primary", 4, true));
            FrameBuffers.Add(MakeGameFrameBuffer("transparent", 2, true));
            for (int i = 2; i < 16; i++)
            {
                FrameBuffers.Add(i switch
                {
                    5 => MakeGameFrameBuffer("buffer5", 1, true),
                    7 => MakeGameFrameBuffer("godrays", 1, false),
                    11 => MakeGameFrameBuffer("shadowmapfar", 0, true),
                    12 => MakeGameFrameBuffer("shadowmapnear", 0, true),
                    13 => MakeGameFrameBuffer("ssao", 1, false),
                    14 => MakeGameFrameBuffer("ssaoblurv", 1, false),
                    15 => MakeGameFrameBuffer("ssaoblurh", 1, false),
                    _ => MakeGameFrameBuffer("buffer" + i, 1, false),
                });
            }
            AtlasTextureId = GL.GenTexture();
            GL.Viewport(0, 0, FrameWidth, FrameHeight);
        }

        FrameBufferRef MakeGameFrameBuffer(string name, int colorTextures, bool depth) => new FrameBufferRef
        {
            Name = name,
            FboId = GL.GenFramebuffer(),
            Width = FrameWidth,
            Height = FrameHeight,
            ColorTextureIds = Enumerable.Range(0, colorTextures).Select(_ => GL.GenTexture()).ToArray(),
            DepthTextureId = depth ? GL.GenTexture() : 0
        };

        public FrameBufferRef CurrentFrameBuffer
        {
            get => current;
            set { current = value; GL.BindFramebuffer(FramebufferTarget.Framebuffer, value?.FboId ?? 0); }
        }

        public IShaderProgram CurrentActiveShader => ShaderProgramBase.CurrentShaderProgram as IShaderProgram;

        /// <summary>Built from the local player's yaw and pitch (radians): yaw 0 looks along +X, pitch up is positive.</summary>
        public float[] CameraMatrixOriginf
        {
            get
            {
                var pos = client.EntityPlayer?.Pos;
                double yaw = pos?.Yaw ?? 0, pitch = pos?.Pitch ?? 0;
                double fx = Math.Cos(pitch) * Math.Cos(yaw), fy = Math.Sin(pitch), fz = Math.Cos(pitch) * Math.Sin(yaw);
                // right = forward x worldUp, up = right x forward; the third row holds -forward.
                double rx = -fz, rz = fx, rl = Math.Sqrt(rx * rx + rz * rz);
                rx /= rl; rz /= rl;
                double ux = -rz * fy, uy = rz * fx - rx * fz, uz = rx * fy;
                return new float[]
                {
                    (float)rx, (float)ux, (float)-fx, 0,
                    0, (float)uy, (float)-fy, 0,
                    (float)rz, (float)uz, (float)-fz, 0,
                    0, 0, 0, 1
                };
            }
        }

        public MeshRef UploadMesh(MeshData data) => new MeshRef { VerticesCount = data.VerticesCount, IndicesCount = data.IndicesCount };
        public void DeleteMesh(MeshRef meshRef) => meshRef.Disposed = true;
        public void RenderMesh(MeshRef meshRef)
        {
            if (meshRef == null || meshRef.Disposed) return;
            MeshesRendered++;
            GL.Drawn();
        }

        public void GenTexture(RawTexture data) => data.TextureId = GL.GenTexture();
        public void GLDeleteTexture(int textureId) => GL.DeleteTexture(textureId);

        public FrameBufferRef CreateFrameBuffer(FramebufferAttrs fbAttrs)
        {
            var fb = new FrameBufferRef { Name = fbAttrs.Name, FboId = GL.GenFramebuffer(), Width = fbAttrs.Width, Height = fbAttrs.Height };
            var colors = new List<int>();
            foreach (var attachment in fbAttrs.Attachments ?? Array.Empty<FramebufferAttrsAttachment>())
            {
                if (attachment.Texture.TextureId == 0) GenTexture(attachment.Texture);
                if (attachment.AttachmentType == EnumFramebufferAttachment.DepthAttachment) fb.DepthTextureId = attachment.Texture.TextureId;
                else colors.Add(attachment.Texture.TextureId);
            }
            fb.ColorTextureIds = colors.ToArray();
            return fb;
        }

        public void DestroyFrameBuffer(FrameBufferRef frameBuffer)
        {
            if (current == frameBuffer) CurrentFrameBuffer = FrameBuffers[0];
            GL.DeleteFramebuffer(frameBuffer.FboId);
        }

        public void ClearFrameBuffer(FrameBufferRef framebuffer, float[] clearColor, bool clearDepthBuffer = true, bool clearColorBuffers = true)
        {
            int previous = current?.FboId ?? 0;
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, framebuffer.FboId);
            GL.ClearColor(clearColor[0], clearColor[1], clearColor[2], clearColor[3]);
            GL.Clear((clearColorBuffers ? ClearBufferMask.ColorBufferBit : 0) | (clearDepthBuffer ? ClearBufferMask.DepthBufferBit : 0));
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, previous);
        }

        public void GLEnableDepthTest() => GL.Enable(EnableCap.DepthTest);
        public void GLDisableDepthTest() => GL.Disable(EnableCap.DepthTest);

        /// <summary>Glow adds the source onto what is there; standard blends by the source's alpha.</summary>
        public void GlToggleBlend(bool blend, EnumBlendMode blendMode = EnumBlendMode.Standard)
        {
            if (!blend) { GL.Disable(EnableCap.Blend); return; }
            GL.Enable(EnableCap.Blend);
            if (blendMode == EnumBlendMode.Glow) GL.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.One);
            else GL.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);
        }

        public void GlViewport(int x, int y, int width, int height) => GL.Viewport(x, y, width, height);
        public void Render2DLoadedTexture(LoadedTexture textTexture, float posX, float posY, float z = 50) { }
    }
}
