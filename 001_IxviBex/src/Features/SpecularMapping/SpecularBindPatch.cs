/*
 * Mirrors each diffuse atlas bind on texture unit 0 with a specular texture on unit 7, and feeds
 * specular uniforms to up to six shader programs. The feature registers programs by slot with
 * Track, calls PublishFrame once per frame to advance the frame counter and store strength, map
 * flag, eye and sun vectors, and calls PublishStatics when the bloom scale changes. The Harmony
 * postfix on ShaderProgramBase.BindTexture2D finds the bound program among the slots and pushes
 * any owed uniforms if that program is current. It then binds the specular id looked up from
 * SpecularByAtlasTexId, or the black fallback. A pending count lets the postfix return early once
 * the atlas is inactive and every tracked program has this frame's values.
 */
using System.Collections.Generic;
using HarmonyLib;
using OpenTK.Graphics.OpenGL;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;
using IxviBex.Core;

namespace IxviBex.Features.SpecularMapping;

/// <summary>
/// Follows every atlas bind at unit 0 on a tracked program with the matching specular texture on
/// <see cref="SpecularTextureUnit"/>, and pushes the specular uniforms to that program once per frame.
/// </summary>
[HarmonyPatch(typeof(ShaderProgramBase), "BindTexture2D", new[] { typeof(string), typeof(int), typeof(int) })]
[EngineBinding(ModFeature.Specular)]
internal static class SpecularBindPatch
{
    // Texture unit the specular map is bound to; it is also written into the specularTex sampler
    // uniform, so the bind and the sampler always agree.
    internal const int SpecularTextureUnit = 7;

    // Slot numbers for Track, in the same order as the Programs array and the slots the
    // feature passes.
    internal const int Chunkopaque = 0;
    internal const int Chunktopsoil = 1;
    internal const int Entityanimated = 2;
    internal const int Standard = 3;
    internal const int FpHands = 4;
    internal const int FpItems = 5;

    /// <summary>True while the specular atlas is built.</summary>
    internal static bool Active;

    /// <summary>Black 1x1 GL id bound when a block has no specular. 0 = atlas unbuilt.</summary>
    internal static int FallbackBlackTexId;

    /// <summary>Diffuse GL id to specular GL id. See <see cref="SpecularAtlasBuilder"/>.</summary>
    internal static readonly Dictionary<int, int> SpecularByAtlasTexId = new();

    // One entry per slot; only slot 0 resolves no sunPosition location, the other five push it.
    private static readonly SpecularProgram[] Programs =
        [
            new(false),
            new(true),
            new(true),
            new(true),
            new(true),
            new(true),
        ];

    /// <summary>Counts the published frames.</summary>
    private static int _frame;

    /// <summary>Bumped when <c>sm_BloomScale</c> changes, so that it gets pushed again.</summary>
    private static int _staticVersion;

    private static float _strength;
    private static float _mapOn;
    private static float _bloomScale;
    private static float _eyeX, _eyeY, _eyeZ;
    private static float _sunX, _sunY, _sunZ;

    /// <summary>Tracked programs still owed their per frame uniforms, so the patch body can stop.</summary>
    private static int _pending;

    // Slot must be 0 to 5. Replacing the program (a no-op when both object and GL id are
    // unchanged) changes what is owed, so the pending count is redone.
    internal static void Track(int slot, ShaderProgramBase? program)
    {
        Programs[slot].Track(program);
        RecountPending();
    }

    // Clearing a slot also resets its sent markers; with no slot tracked nothing can be pending,
    // so the count is set directly.
    internal static void Untrack()
    {
        foreach (SpecularProgram p in Programs)
        {
            p.Track(null);
        }

        _pending = 0;
    }

    // After this the postfix neither binds textures nor, with no programs tracked, pushes
    // uniforms.
    internal static void Reset()
    {
        Active = false;
        Untrack();
        _strength = _mapOn = 0f;
    }

    /// <summary>Published by the feature once per frame.</summary>
    internal static void PublishFrame(float strength, float mapOn, Vec3f camera, Vec3f sun)
    {
        // Advancing the counter makes every tracked program owe a new push, because WaitsFor and
        // Push compare their marker against it.
        _frame++;
        _strength = strength;
        _mapOn = mapOn;
        _eyeX = camera.X;
        _eyeY = camera.Y;
        _eyeZ = camera.Z;
        _sunX = sun.X;
        _sunY = sun.Y;
        _sunZ = sun.Z;
        RecountPending();
    }

    internal static void PublishStatics(float bloomScale)
    {
        // A new version makes every program's statics marker stale, so each rewrites specularTex
        // and sm_BloomScale on its next push.
        _staticVersion++;
        _bloomScale = bloomScale;
    }

    [HarmonyPostfix]
    private static void Postfix(ShaderProgramBase __instance, int textureId, int textureNumber)
    {
        // Only unit 0 carries the diffuse atlas; binds to other units are left alone.
        if (textureNumber != 0)
        {
            return;
        }

        // Fast path: no atlas to mirror and no program owes uniforms.
        if (!Active && _pending == 0)
        {
            return;
        }

        SpecularProgram? program = Find(__instance);
        if (program == null)
        {
            return;
        }

        // Uniforms can only be set on the program in use, so pushing waits for a bind while
        // __instance is current; true means this frame's values went out, which lowers the pending
        // count.
        if (ReferenceEquals(ShaderProgramBase.CurrentShaderProgram, __instance) && program.Push())
        {
            RecountPending();
        }

        // Past this point only texture binding remains, which needs the built atlas.
        if (!Active)
        {
            return;
        }

        // Diffuse ids without an entry get the black fallback, so the specular unit never keeps a
        // texture from an earlier bind.
        if (!SpecularByAtlasTexId.TryGetValue(textureId, out int specGl))
        {
            specGl = FallbackBlackTexId;
        }

        // Selects the specular unit, binds, then makes the unit just bound active again so the
        // engine's following calls hit the unit it expects.
        GL.ActiveTexture(TextureUnit.Texture0 + SpecularTextureUnit);
        GL.BindTexture(TextureTarget.Texture2D, specGl);
        GL.ActiveTexture(TextureUnit.Texture0 + textureNumber);
    }

    private static SpecularProgram? Find(ShaderProgramBase instance)
    {
        foreach (SpecularProgram p in Programs)
        {
            if (ReferenceEquals(p.Program, instance))
            {
                return p;
            }
        }

        return null;
    }

    // Counts programs that are tracked and not yet pushed this frame; for example three tracked
    // with one already pushed gives 2.
    private static void RecountPending()
    {
        int pending = 0;
        foreach (SpecularProgram p in Programs)
        {
            if (p.WaitsFor(_frame))
            {
                pending++;
            }
        }

        _pending = pending;
    }

    /// <summary>One tracked program with its resolved uniform locations.</summary>
    private sealed class SpecularProgram
    {
        /// <summary>
        /// Whether Resolve looks up sunPosition for this program.
        /// </summary>
        private readonly bool _pushSun;

        public ShaderProgramBase? Program;

        /// <summary>
        /// GL id the locations were resolved against, 0 without a program; a differing ProgramId
        /// means the program was relinked.
        /// </summary>
        private int _programId;
        /// <summary>
        /// A location of -1 means the uniform is absent and its write is skipped.
        /// </summary>
        private int _locTex, _locBloom, _locStrength, _locMapOn, _locEye, _locSun;

        /// <summary>-1 until the per frame uniforms have been pushed since the last resolve.</summary>
        private int _frameSent;

        /// <summary>-1 until the two statics have been written against the current program.</summary>
        private int _staticsSent;

        public SpecularProgram(bool pushSun)
        {
            _pushSun = pushSun;
            _locTex = _locBloom = _locStrength = _locMapOn = _locEye = _locSun = -1;
            _frameSent = _staticsSent = -1;
        }

        /// <summary>
        /// The same object with the same GL id keeps its cached locations; anything else
        /// re-resolves, which also forgets what was sent.
        /// </summary>
        public void Track(ShaderProgramBase? program)
        {
            if (ReferenceEquals(program, Program) && (program?.ProgramId ?? 0) == _programId)
            {
                return;
            }

            Program = program;
            Resolve();
        }

        public bool WaitsFor(int frame)
            => Program != null && _frameSent != frame;

        /// <summary>
        /// Program is never null here: the postfix only calls this on a slot whose Program matched
        /// the non-null bound instance.
        /// </summary>
        public bool Push()
        {
            if (Program!.ProgramId != _programId)
            {
                // Relinked: the uniform locations have to be looked up again.
                Resolve();
            }

            // Statics are checked before the frame test, so a bloom change reaches a program even
            // after it already got this frame's values.
            if (_staticsSent != _staticVersion)
            {
                // Once per program: after a reload or the first time the shader is seen.
                _staticsSent = _staticVersion;
                if (_locTex >= 0)
                {
                    GL.Uniform1(_locTex, SpecularTextureUnit);
                }

                if (_locBloom >= 0)
                {
                    GL.Uniform1(_locBloom, _bloomScale);
                }
            }

            // Already pushed this frame; false tells the caller nothing changed in the pending
            // count.
            if (_frameSent == _frame)
            {
                return false;
            }

            _frameSent = _frame;
            if (_locStrength >= 0)
            {
                GL.Uniform1(_locStrength, _strength);
            }

            if (_locMapOn >= 0)
            {
                GL.Uniform1(_locMapOn, _mapOn);
            }

            if (_locEye >= 0)
            {
                GL.Uniform3(_locEye, _eyeX, _eyeY, _eyeZ);
            }

            if (_locSun >= 0)
            {
                GL.Uniform3(_locSun, _sunX, _sunY, _sunZ);
            }

            return true;
        }

        /// <summary>
        /// Resetting both markers forces statics and frame values to be written again on the next
        /// push.
        /// </summary>
        private void Resolve()
        {
            _programId = Program?.ProgramId ?? 0;
            _frameSent = _staticsSent = -1;
            if (Program == null)
            {
                return;
            }

            // Locations are read from the program's uniformLocations map, so names it lacks
            // resolve to -1.
            Dictionary<string, int> locations = Program.uniformLocations;
            _locTex = Location(locations, "specularTex");
            _locBloom = Location(locations, "sm_BloomScale");
            _locStrength = Location(locations, "specularStrength");
            _locMapOn = Location(locations, "sm_specMapOn");
            _locEye = Location(locations, "sm_eyeOffset");
            _locSun = _pushSun ? Location(locations, "sunPosition") : -1;
        }

        private static int Location(Dictionary<string, int> locations, string name)
            => locations.TryGetValue(name, out int location) ? location : -1;
    }
}
