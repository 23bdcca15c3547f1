/*
 * Applies a night-vision grade and adaptive light streaks to the screen, drawing full-screen
 * triangles after the game has blitted its frame. Register loads three shader programs and creates
 * the half-resolution framebuffers, then hooks the AfterBlit stage and shader reloads. Each frame,
 * OnRenderFrame smooths the exposure lag, brightness and streak strength read from DarkVisionMod,
 * and writes the smoothed brightness back there. It then runs the grading pass and, when every
 * streak resource exists, a streak pipeline: a seeded first pass, a copy into the seed buffer,
 * three directional blur chains, and an additive composite. Dispose releases everything that
 * Register and the constructor created.
 */
using System;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace DarkVision
{
    public class DarkVisionRenderer : IRenderer, IDisposable
    {
        private ICoreClientAPI capi;
        private MeshRef meshRef;
        private IShaderProgram shader;
        private IShaderProgram streaksShader;

        // Frame-rate-independent smoothing state
        private float smoothedLag;
        /// <summary>
        /// Each value moves toward its target by the factor 1 - exp(-deltaTime * rate), so the
        /// speed depends on elapsed time and not on frame count.
        /// </summary>
        private float smoothedBrightness;

        // ------ Streaks blur shader program ------
        private IShaderProgram streaksBlurShader;

        // ------ Streaks FBO resources ------
        private int fboWidth, fboHeight;
        /// <summary>
        /// Index 0 holds the seeded first pass. Indices 1 and 2 take turns as the output of the
        /// directional blur passes.
        /// </summary>
        private FrameBufferRef[] streaksFbos = new FrameBufferRef[3];
        private FrameBufferRef streaksCompositeFbo;
        /// <summary>
        /// Keeps the first-pass result across frames, so each frame's first pass can read the
        /// previous frame's copy through seedPrevTex.
        /// </summary>
        private FrameBufferRef streaksSeedFbo;
        private const int NUM_PASSES = 4;

        // ------ Streaks adaptation state ------
        private float smoothedStreaks;
        /// <summary>
        /// With zero adapted brightness, streak adaptation still starts at 0.35 before daylight
        /// scaling. The fade time is the time constant, in seconds, for smoothedStreaks.
        /// </summary>
        private const float STREAKS_ADAPT_FLOOR = 0.35f;
        private const float STREAKS_FADE_TIME = 1.5f;

        private DarkVisionConfig config;

        public double RenderOrder => 0.01;
        public int RenderRange => 1;

        /// <summary>
        /// The triangle mesh is uploaded once here. Shaders and framebuffers do not exist until
        /// Register runs, and OnRenderFrame draws nothing while the shader is null.
        /// </summary>
        public DarkVisionRenderer(ICoreClientAPI capi, DarkVisionConfig config)
        {
            this.capi = capi;
            this.config = config;
            meshRef = capi.Render.UploadMesh(CreateFullscreenTriangle());
        }

        public void UpdateConfig(DarkVisionConfig Config)
        {
            this.config = Config;
        }

        /// <summary>
        /// Creates a fullscreen triangle mesh in clip space.
        /// Vertices: (-1,-1), (-1,3), (3,-1) - covers [-1,1] x [-1,1] exactly.
        /// </summary>
        private MeshData CreateFullscreenTriangle()
        {
            var mesh = new MeshData(3, 1, false, false, true, false);
            mesh.xyz = new float[] { -1f, -1f, 0f,   -1f, 3f, 0f,   3f, -1f, 0f };
            mesh.Indices = new int[] { 0, 1, 2 };
            mesh.IndicesCount = 3;
            mesh.VerticesCount = 3;
            return mesh;
        }

        /// <summary>
        /// Create a single FBO with an RGBA16F color texture.
        /// </summary>
        private FrameBufferRef CreateFbo(string name, int width, int height)
        {
            // Half-float channels let additive streak values go above 1. Linear filtering with
            // clamped edges lets the half-size result be sampled at offsets and scaled up without
            // wrapping around the screen edges.
            var tex = new RawTexture
            {
                Width = width,
                Height = height,
                PixelFormat = EnumTexturePixelFormat.Rgba,
                PixelInternalFormat = EnumTextureInternalFormat.Rgba16f,
                MinFilter = EnumTextureFilter.Linear,
                MagFilter = EnumTextureFilter.Linear,
                WrapS = EnumTextureWrap.ClampToEdge,
                WrapT = EnumTextureWrap.ClampToEdge
            };
            capi.Render.GenTexture(tex);

            var attrs = new FramebufferAttrs(name, width, height)
            {
                Attachments = new[] {
                    new FramebufferAttrsAttachment {
                        AttachmentType = EnumFramebufferAttachment.ColorAttachment0,
                        Texture = tex
                    }
                }
            };

            return capi.Render.CreateFrameBuffer(attrs);
        }

        /// <summary>
        /// Creates all FBOs needed for the streaks effect.
        /// 3 blur-pass FBOs for ping-pong, a composite FBO and a seed FBO.
        /// </summary>
        private bool CreateStreaksFbo()
        {
            try
            {
                // The streak buffers are half the game framebuffer size, using integer division.
                // For example, 1920x1081 gives 960x540.
                var gameFbo = capi.Render.FrameBuffers[0];
                fboWidth = gameFbo.Width / 2;
                fboHeight = gameFbo.Height / 2;

                // Create 3 blur-pass FBOs for ping-pong
                for (int i = 0; i < 3; i++)
                {
                    streaksFbos[i] = CreateFbo($"darkvision_streaks_{i}", fboWidth, fboHeight);
                    if (streaksFbos[i] == null) return false;
                }

                // Composite FBO (accumulates all directional results)
                streaksCompositeFbo = CreateFbo("darkvision_streaks_composite", fboWidth, fboHeight);
                if (streaksCompositeFbo == null) return false;

                // Seed FBO (persistent temporal state, starts black)
                streaksSeedFbo = CreateFbo("darkvision_streaks_seed", fboWidth, fboHeight);
                if (streaksSeedFbo == null) return false;

                // Clear seed FBO to black
                capi.Render.ClearFrameBuffer(streaksSeedFbo, new float[] { 0, 0, 0, 0 }, false, true);

                return true;
            }
            catch (Exception e)
            {
                capi.Logger.Error("[DarkVision] Failed to create FBO: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Run a fullscreen shader pass.
        /// </summary>
        private void RunFullscreenPass(IShaderProgram prog, Action bindUniforms)
        {
            // Depth test and blending are turned off only for the draw. Afterwards both are
            // switched on whatever they were before, and this helper is used only for the grading
            // pass.
            prog.Use();
            bindUniforms();
            capi.Render.GLDisableDepthTest();
            capi.Render.GlToggleBlend(false);
            capi.Render.RenderMesh(meshRef);
            capi.Render.GlToggleBlend(true);
            capi.Render.GLEnableDepthTest();
            prog.Stop();
        }

        public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
        {
            // A missing mesh or grading shader skips the whole frame, including the streaks.
            if (meshRef == null || shader == null)
            {
                return;
            }

            // Frame-rate-independent exponential smoothing
            smoothedLag += (DarkVisionMod.Lag - smoothedLag) * (1f - MathF.Exp(-deltaTime * 15f));
            smoothedBrightness += (DarkVisionMod.CurrentMinUnlitBright - smoothedBrightness) * (1f - MathF.Exp(-deltaTime * 60f));
            // Publishes the smoothed brightness through the static DarkVisionMod field so that
            // code outside this renderer reads the same value.
            DarkVisionMod.SmoothedMinUnlitBright = smoothedBrightness;

            // -------- Compute adaptation for streaks --------
            var maxBright = config.MaxBrightness > 0f ? smoothedBrightness / config.MaxBrightness : 0f;
            var baseBright = System.Math.Clamp(maxBright / System.Math.Max(config.MaxExposureAtAdaptation, 0.0001f), 0.0f, 1.0f);
            // Sunlight 0 gives daylight 1. Sunlight 4 halves the streaks. Sunlight of 8 or more
            // gives 0, so the streaks fade out entirely.
            var daylight = 1.0f - System.Math.Clamp(DarkVisionMod.SmoothedSunLight / 8.0f, 0.0f, 1.0f);
            var streaksAdapted = System.Math.Clamp(STREAKS_ADAPT_FLOOR + (1.0f - STREAKS_ADAPT_FLOOR) * baseBright, 0.0f, 1.0f);
            var streaksState = streaksAdapted * daylight;
            // A 1.5 s time constant: at 60 fps, 1 - exp(-0.0111) is about 0.011, so roughly 1.1%
            // of the gap is covered per frame.
            smoothedStreaks += (streaksState - smoothedStreaks) * (1f - MathF.Exp(-deltaTime / STREAKS_FADE_TIME));
            var streaksActivation = smoothedStreaks;

            // -------- Capture current game texture IDs --------
            var gameFbo = capi.Render.FrameBuffers[0];
            var sceneTexId = gameFbo.ColorTextureIds[0];

            int depthTexId = gameFbo.DepthTextureId;
            var glowFbo = capi.Render.FrameBuffers[1];
            int transparentTexId = glowFbo.ColorTextureIds[1];

            // ---- Deactivate the currently active shader during our rendering ----
            var previousShader = capi.Render.CurrentActiveShader;
            // The shader that was active on entry is stopped so these programs can be bound. It is
            // used again at the end of the method.
            previousShader?.Stop();

            // -------- Render grading --------
            RunFullscreenPass(shader, () =>
            {
                shader.BindTexture2D("primaryScene", sceneTexId, 0);
                shader.BindTexture2D("depthTex", depthTexId, 1);
                // A non-null ForcedLag overrides the smoothed lag for this pass only. The
                // smoothing keeps running underneath.
                shader.Uniform("exposureLag", DarkVisionMod.ForcedLag ?? smoothedLag);
                shader.Uniform("exposureMult", DarkVisionMod.ExposureMultiplier);
            });

            // -------- Compute streaks addon (ping-pong spatial blur pipeline) --------
            var glowTexId = DarkVisionMod.CapturedGlowTexId;
            // Streaks run only when both streak shaders and all streak buffers exist and DarkVisionMod
            // has captured a glow texture ID above zero. Otherwise only the grading is drawn.
            if (streaksBlurShader != null && streaksShader != null && streaksFbos[0] != null && streaksCompositeFbo != null && streaksSeedFbo != null && glowTexId > 0)
            {
                // Remembered so that the final composite returns to whatever framebuffer was bound
                // when streak work began.
                var outputFbo = capi.Render.CurrentFrameBuffer;
                capi.Render.GLDisableDepthTest();
                capi.Render.GlToggleBlend(false);

                // PP1: Apply temporal seed blend + luminance/transparent modulation
                capi.Render.CurrentFrameBuffer = streaksFbos[0];
                capi.Render.GlViewport(0, 0, fboWidth, fboHeight);
                // The first pass uses passIndex 0 and stride 0 and writes into buffer 0. Buffer 0
                // becomes the starting input of every directional chain below.
                capi.Render.ClearFrameBuffer(streaksFbos[0], new float[] { 0, 0, 0, 0 }, false, true);
                streaksBlurShader.Use();
                streaksBlurShader.BindTexture2D("prevTex", glowTexId, 0);
                streaksBlurShader.BindTexture2D("glowTex", glowTexId, 1);
                streaksBlurShader.BindTexture2D("primaryScene", sceneTexId, 2);
                streaksBlurShader.BindTexture2D("depthTex", depthTexId, 3);
                streaksBlurShader.BindTexture2D("seedPrevTex", streaksSeedFbo.ColorTextureIds[0], 4);
                streaksBlurShader.BindTexture2D("transparentTex", transparentTexId, 5);
                streaksBlurShader.Uniform("passIndex", 0);
                streaksBlurShader.Uniform("dirIndex", 0);
                streaksBlurShader.Uniform("stride", 0.0f);
                streaksBlurShader.Uniform("streaksLength", config.StreaksLength);
                streaksBlurShader.Uniform("streaksIntensity", config.StreaksIntensity);
                streaksBlurShader.Uniform("streaksActivation", streaksActivation);
                capi.Render.RenderMesh(meshRef);
                streaksBlurShader.Stop();

                // Seed update: copy PP1 result to the seed FBO for temporal accumulation
                capi.Render.CurrentFrameBuffer = streaksSeedFbo;
                capi.Render.GlViewport(0, 0, fboWidth, fboHeight);
                capi.Render.GlToggleBlend(false);
                streaksBlurShader.Use();
                streaksBlurShader.BindTexture2D("prevTex", streaksFbos[0].ColorTextureIds[0], 0);
                streaksBlurShader.Uniform("passIndex", -1);
                streaksBlurShader.Uniform("streaksIntensity", 1.0f);
                capi.Render.RenderMesh(meshRef);
                streaksBlurShader.Stop();

                // Composite: clear composite FBO, directional results accumulate via additive blend
                capi.Render.CurrentFrameBuffer = streaksCompositeFbo;
                capi.Render.GlViewport(0, 0, fboWidth, fboHeight);
                // Cleared every frame because each direction is added into this buffer, not
                // written over it.
                capi.Render.ClearFrameBuffer(streaksCompositeFbo, new float[] { 0, 0, 0, 0 }, false, true);

                capi.Render.GlViewport(0, 0, fboWidth, fboHeight);

                // Three directions, each blurred in NUM_PASSES ping-pong passes with doubling stride
                for (int dirIdx = 0; dirIdx < 3; dirIdx++)
                {
                    float stride = 2.0f;
                    int stageInput = 0;
                    for (int pass = 1; pass <= NUM_PASSES; pass++)
                    {
                        // The output alternates between buffers 2, 1, 2, 1 for passes 1 to 4,
                        // reading 0, 2, 1, 2 in turn, with stride 2, 4, 8, 16. Each direction's
                        // final result therefore ends in buffer 1, and buffer 0 is never
                        // overwritten by the chain.
                        int stageOutput = (pass % 2) + 1;
                        capi.Render.CurrentFrameBuffer = streaksFbos[stageOutput];
                        capi.Render.ClearFrameBuffer(streaksFbos[stageOutput], new float[] { 0, 0, 0, 0 }, false, true);
                        capi.Render.GlToggleBlend(false);
                        streaksBlurShader.Use();
                        streaksBlurShader.BindTexture2D("prevTex", streaksFbos[stageInput].ColorTextureIds[0], 0);
                        streaksBlurShader.Uniform("passIndex", pass);
                        streaksBlurShader.Uniform("dirIndex", dirIdx);
                        streaksBlurShader.Uniform("stride", stride);
                        streaksBlurShader.Uniform("streaksLength", config.StreaksLength);
                        streaksBlurShader.Uniform("streaksIntensity", config.StreaksIntensity);
                        streaksBlurShader.Uniform("streaksActivation", streaksActivation);
                        capi.Render.RenderMesh(meshRef);
                        streaksBlurShader.Stop();

                        stageInput = stageOutput;
                        stride *= 2.0f;
                    }

                    // Composite: additive blend directional result into accumulator
                    capi.Render.CurrentFrameBuffer = streaksCompositeFbo;
                    capi.Render.GlViewport(0, 0, fboWidth, fboHeight);
                    // Glow blend mode adds each direction's result on top of the earlier ones in
                    // the composite buffer.
                    capi.Render.GlToggleBlend(true, EnumBlendMode.Glow);
                    streaksShader.Use();
                    streaksShader.BindTexture2D("streakTex", streaksFbos[stageInput].ColorTextureIds[0], 0);
                    streaksShader.Uniform("streaksIntensity", 1.0f);
                    capi.Render.RenderMesh(meshRef);
                    streaksShader.Stop();
                }

                // Composite to game FBO with additive blend
                capi.Render.CurrentFrameBuffer = outputFbo;
                // Restore full-frame viewport for the game FBO composite below.
                capi.Render.GlViewport(0, 0, capi.Render.FrameWidth, capi.Render.FrameHeight);
                capi.Render.GlToggleBlend(true, EnumBlendMode.Glow);
                streaksShader.Use();
                streaksShader.BindTexture2D("streakTex", streaksCompositeFbo.ColorTextureIds[0], 0);
                // The configured intensity is applied here, in the final add to the screen. The
                // per-direction composites above use 1.0.
                streaksShader.Uniform("streaksIntensity", config.StreaksIntensity);
                capi.Render.RenderMesh(meshRef);
                streaksShader.Stop();
                // Leaves blending and depth testing switched on after the streak work, as the
                // grading pass also does.
                capi.Render.GlToggleBlend(true);
                capi.Render.GLEnableDepthTest();
            }

            // ---- Re-activate the previously active shader ----
            previousShader?.Use();
        }

        /// <summary>
        /// Load all shader programs from assets.
        /// </summary>
        public bool LoadShader()
        {
            try
            {
                shader = LoadShaderProgram("darkvision_desat", "darkvisionfx");
                streaksShader = LoadShaderProgram("darkvision_streaks", "streaks");
                streaksBlurShader = LoadShaderProgram("darkvision_streaksblur", "streaksblur");
                // A reload wipes the temporal history, so the new shaders do not blend with output
                // from the old ones. The guards cover a reload before the buffers exist.
                if (streaksSeedFbo != null)
                    capi.Render.ClearFrameBuffer(streaksSeedFbo, new float[] { 0, 0, 0, 0 }, false, true);
                if (streaksFbos[0] != null)
                    capi.Render.ClearFrameBuffer(streaksFbos[0], new float[] { 0, 0, 0, 0 }, false, true);
                // Reports success only if all three programs compiled. A null grading shader makes
                // OnRenderFrame return early.
                return shader != null && streaksShader != null && streaksBlurShader != null;
            }
            catch (Exception e)
            {
                capi.Logger.Error($"[DarkVision] Error loading shaders: {e.Message}");
                return false;
            }
        }

        public void Register()
        {
            // If shaders fail, the method returns before the renderer and the reload hook are
            // registered. If only the framebuffers fail, the method logs and registers anyway, and
            // the null checks in OnRenderFrame skip the streaks.
            if (!LoadShader())
            {
                capi.Logger.Error("[DarkVision] Failed to load shaders");
                return;
            }
            if (!CreateStreaksFbo())
            {
                capi.Logger.Error("[DarkVision] Failed to create FBO");
            }
            capi.Event.ReloadShader += LoadShader;
            capi.Event.RegisterRenderer(this, EnumRenderStage.AfterBlit, null);
        }

        /// <summary>
        /// Helper method to load a shader program from assets.
        /// </summary>
        private IShaderProgram LoadShaderProgram(string programName, string assetName)
        {
            var prog = capi.Shader.NewShaderProgram();

            var vertexShader = capi.Shader.NewShader(EnumShaderType.VertexShader);
            var fragmentShader = capi.Shader.NewShader(EnumShaderType.FragmentShader);

            var vertexAsset = capi.Assets.TryGet(new AssetLocation($"darkvision:shaders/{assetName}.vsh"));
            var fragmentAsset = capi.Assets.TryGet(new AssetLocation($"darkvision:shaders/{assetName}.fsh"));

            if (vertexAsset == null || fragmentAsset == null)
            {
                capi.Logger.Error($"[DarkVision] Could not find shader files for {assetName}");
                return null;
            }

            vertexShader.Code = vertexAsset.ToText();
            fragmentShader.Code = fragmentAsset.ToText();

            prog.VertexShader = vertexShader;
            prog.FragmentShader = fragmentShader;

            // The program is registered under its name before it is compiled. A failed compile
            // returns null, so the caller's field becomes null.
            capi.Shader.RegisterMemoryShaderProgram(programName, prog);

            if (!prog.Compile())
            {
                capi.Logger.Error($"[DarkVision] Shader compilation failed for {assetName}");
                return null;
            }

            return prog;
        }

        /// <summary>
        /// Textures are deleted explicitly before their framebuffers are destroyed. Fields are
        /// nulled so that later frames or a second Dispose skip them.
        /// </summary>
        public void Dispose()
        {
            shader?.Dispose();
            shader = null;

            streaksShader?.Dispose();
            streaksShader = null;

            streaksBlurShader?.Dispose();
            streaksBlurShader = null;

            if (meshRef != null)
            {
                capi.Render.DeleteMesh(meshRef);
                meshRef = null;
            }

            // Dispose all FBOs and their textures
            for (int i = 0; i < 3; i++)
            {
                if (streaksFbos[i] != null)
                {
                    capi.Render.GLDeleteTexture(streaksFbos[i].ColorTextureIds[0]);
                    capi.Render.DestroyFrameBuffer(streaksFbos[i]);
                    streaksFbos[i] = null;
                }
            }
            if (streaksCompositeFbo != null)
            {
                capi.Render.GLDeleteTexture(streaksCompositeFbo.ColorTextureIds[0]);
                capi.Render.DestroyFrameBuffer(streaksCompositeFbo);
                streaksCompositeFbo = null;
            }
            if (streaksSeedFbo != null)
            {
                capi.Render.GLDeleteTexture(streaksSeedFbo.ColorTextureIds[0]);
                capi.Render.DestroyFrameBuffer(streaksSeedFbo);
                streaksSeedFbo = null;
            }

            capi.Event.ReloadShader -= LoadShader;
            capi.Event.UnregisterRenderer(this, EnumRenderStage.AfterBlit);
        }
    }
}
