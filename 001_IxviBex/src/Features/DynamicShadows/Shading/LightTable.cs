/*
 * Packs the shadow-casting lights that are ready and visible into one float buffer, uploads it to
 * a GPU buffer texture, and binds it and the three face arrays to a shader. Each frame, Pack fills
 * _table, _fade, _packedSlot, Count and the bounding sphere from the slots. Upload then sends only
 * what changed, creating the GL objects on first use. Push then hands the textures and uniforms to
 * a pass. VerifyPacked reads the same records back through _packedSlot and checks them against the
 * slots. Pack must run before both Upload and Push, with the same camera position that
 * VerifyPacked is later given.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using OpenTK.Graphics.OpenGL;
using IxviBex.Features.DynamicShadows.Casting;
using IxviBex.Features.DynamicShadows.Scheduling;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;

namespace IxviBex.Features.DynamicShadows.Shading
{
    // The packed light list the shaders read through a buffer texture (texelFetch). Each light has one
    // record of FloatsPerLight floats: its position, reach, brightness, first layer and flags. A fading
    // light also has a fade record in a second region of the same buffer. MaxPacked is how many lights
    // fit.
    internal sealed class LightTable : IDisposable
    {
        /// <summary>
        /// The tier takes bits 0-1, so it can be 0 to 3, and the flags start at bit 2. All bits
        /// together stay below 128, so the meta value is exact when stored as a float and cast back
        /// to int.
        /// </summary>
        private const int TierMask = 3;
        private const int FlagFoliage = 4;
        private const int FlagFakeSway = 8;
        private const int FlagEntities = 16;
        private const int FlagFade = 32;
        private const int FlagOwn = 64;

        internal const int MaxPacked = 384;
        internal const int FloatsPerLight = 8;

        // The texel where the fade records begin, right after the light records (two texels per light).
        // A fade record is four floats, one texel, so record i sits at FadeTexelBase + i.
        private const int FadeTexelBase = 768;
        private const int FadeFloats = 4;

        // Which sampler the shader pack calls each face by. They are identical in every pass, so the
        // names are fixed here once rather than carried by every caller.
        private static readonly string[] FaceSamplers = { "dl_faces0", "dl_faces1", "dl_faces2" };

        private const string LightDataSampler = "dl_lightData";

        /// <summary>
        /// 384 × 8 = 3072 floats, but only the first Count × FloatsPerLight of them are current.
        /// </summary>
        private readonly float[] _table = new float[MaxPacked * FloatsPerLight];

        // What is in the buffer object and the texture, so a frame whose table has not changed sends
        // nothing new.
        private readonly float[] _uploaded = new float[MaxPacked * FloatsPerLight];
        /// <summary>
        /// -1 matches no real count, so the first Upload with lights in it always counts as
        /// changed.
        /// </summary>
        private int _uploadedCount = -1;

        private int _tableBuf;
        private int _tableTex;

        // One record per packed light that is fading: the first layer of the slot it fades from, that
        // slot's tier and foliage flag, and the fade weight.
        private readonly float[] _fade = new float[MaxPacked * FadeFloats];

        // Which slot each packed record came from, so the cube list can be walked in the same order as the
        // light list.
        private readonly int[] _packedSlot = new int[MaxPacked];

        // How many packed lights are fading. While any are, the fade records are uploaded every frame even
        // when the light records have not changed.
        private int _fading;

        internal int Count { get; private set; }

        // The buffer's contents, ready to upload: FloatsPerLight floats per packed light. Exposed rather
        // than copied because a copy is paid every frame by every caller, including the ones that only
        // want to read it.
        internal float[] Table => _table;
        /// <summary>
        /// Only the count is reset and the arrays keep old data, but Upload and Push both treat a
        /// zero count as empty.
        /// </summary>
        internal void Clear() => Count = 0;
        // Lay the visible, cubed lights out for the shader, and record each one's slot.
        //
        // The cube is cut off at the light's RANGE, so the bounds have to cover that, not just the centres.
        internal void Pack(ShadowSlots slots, ShadowLight[] lights, int lightCount, Vec3d camPos, CubeTextures targets)
        {
            Count = 0;
            _fading = 0;
            // The extremes start inverted so the first packed light's reach replaces them.
            double pcMinX = double.MaxValue, pcMinY = double.MaxValue, pcMinZ = double.MaxValue;
            double pcMaxX = double.MinValue, pcMaxY = double.MinValue, pcMaxZ = double.MinValue;

            for (int i = 0; i < lightCount; i++)
            {
                int slot = slots.LightSlot[i];
                // Skips a light with no slot, one whose cube is not finished, and one that is not
                // visible. Visibility and fluid are looked up by light index and everything else
                // by slot.
                if (slot < 0 || !slots.Ready(slot) || !slots.IsVisible(i)) continue;
                // The capacity check comes after the filter, so the 385th light that qualifies
                // ends the loop and every later light is dropped.
                if (Count >= MaxPacked) break;

                ref Slot s = ref slots[slot];
                int block = Count * FloatsPerLight;
                // These are relative to the camera, so the float cast keeps precision far from the
                // world origin.
                _table[block]     = (float)(s.X - camPos.X);
                _table[block + 1] = (float)(s.Y - camPos.Y);
                _table[block + 2] = (float)(s.Z - camPos.Z);
                // This is the squared reach, for example range 12 gives 144, stored next to the
                // plain reach.
                _table[block + 3] = s.Range * s.Range;
                _table[block + 4] = s.Range;
                // The sign of the brightness marks placed lights, which are negative, against
                // carried ones.
                _table[block + 5] = s.Placed ? -s.Bright : s.Bright;

                // Where this light's layers begin in its tier's array; the next float holds the tier
                // (bits 0-1) and the flags.
                int tier = slots.TierOf(slot);
                // For example, local layer 3 in a tier with 6 layers per slot starts at layer 18.
                _table[block + 6] = slots.LocalLayer(slot) * targets.LayersPerSlot(tier);

                // For example, tier 2 with foliage and an own light gives 2 | 4 | 64 = 70.
                int meta = tier;

                // Only where the tier has a foliage store and this light's store is not empty.
                if (targets.HasFoliageLayers(tier) && !slots.FoliageStoreEmpty(slot)) meta |= FlagFoliage;
                if (!slots.IsFluid(i)) meta |= FlagFakeSway;
                if (targets.HasEntityLayers(tier) && s.HasEntities) meta |= FlagEntities;
                if (lights[i].IsOwn) meta |= FlagOwn;

                // A negative result means the slot fades from nothing. The fade record is indexed
                // by packed position, so it lands at texel FadeTexelBase + Count.
                int fadeFrom = slots.FadeSourceOf(slot, out float fadeWeight);
                if (fadeFrom >= 0)
                {
                    int fadeTier = slots.TierOf(fadeFrom);
                    int fadeMeta = fadeTier;
                    if (targets.HasFoliageLayers(fadeTier) && !slots.FoliageStoreEmpty(fadeFrom)) fadeMeta |= FlagFoliage;

                    int f = FadeFloats * Count;
                    _fade[f]     = slots.LocalLayer(fadeFrom) * targets.LayersPerSlot(fadeTier);
                    _fade[f + 1] = fadeMeta;
                    _fade[f + 2] = fadeWeight;
                    _fade[f + 3] = 0;       // padding to a full texel
                    meta |= FlagFade;
                    _fading++;
                }

                _table[block + 7] = meta;

                // The box grows by the reach on every axis, not just by the centre.
                double rr = s.Range;
                if (s.X - rr < pcMinX) pcMinX = s.X - rr;
                if (s.Y - rr < pcMinY) pcMinY = s.Y - rr;
                if (s.Z - rr < pcMinZ) pcMinZ = s.Z - rr;
                if (s.X + rr > pcMaxX) pcMaxX = s.X + rr;
                if (s.Y + rr > pcMaxY) pcMaxY = s.Y + rr;
                if (s.Z + rr > pcMaxZ) pcMaxZ = s.Z + rr;

                // This records where the light came from, for the bounding loop below and for
                // VerifyPacked.
                _packedSlot[Count] = slot;
                Count++;
            }

            // With nothing packed, the bounds fields keep their previous values. Push never sends
            // them in that case.
            if (Count == 0) return;

            // The centre is the middle of the box around all the reaches.
            double cx = (pcMinX + pcMaxX) * 0.5;
            double cy = (pcMinY + pcMaxY) * 0.5;
            double cz = (pcMinZ + pcMaxZ) * 0.5;

            // The bounding sphere has to cover every packed light's whole reach around its centre.
            double rMax = 0;
            // The radius is the largest centre distance plus reach. For example, a light 5 from
            // the centre with range 8 needs 13.
            for (int i = 0; i < Count; i++)
            {
                ref Slot s = ref slots[_packedSlot[i]];
                double dx = s.X - cx, dy = s.Y - cy, dz = s.Z - cz;
                double far = Math.Sqrt(dx * dx + dy * dy + dz * dz) + s.Range;
                if (far > rMax) rMax = far;
            }

            // The sphere centre is made camera-relative like the light positions, and the radius
            // is sent squared.
            _boundsX = (float)(cx - camPos.X);
            _boundsY = (float)(cy - camPos.Y);
            _boundsZ = (float)(cz - camPos.Z);
            _boundsRadiusSq = (float)(rMax * rMax);
        }
        private float _boundsX, _boundsY, _boundsZ, _boundsRadiusSq;

        // Check each packed record against the slot it was packed from, read back the way the shader reads
        // it, and add a line to problems for each mismatch, up to max lines.
        internal void VerifyPacked(ShadowSlots slots, CubeTextures targets, Vec3d camPos,
            List<string> problems, int max)
        {
            // Entries already in problems count toward max.
            for (int p = 0; p < Count && problems.Count < max; p++)
            {
                int slot = _packedSlot[p];
                if (!slots.Ready(slot))
                {
                    // A light is only ever packed once its cube is finished, so the table never holds a
                    // slot that could not sample one.
                    problems.Add($"packed {p}: slot {slot} is not a finished cube");
                    continue;
                }

                int block = p * FloatsPerLight;
                int aux = block + 6;

                // These are cast back from float, the same way a shader would read them.
                int layer = (int)_table[aux];
                int meta = (int)_table[aux + 1];
                int tier = meta & TierMask;
                bool foliage = (meta & FlagFoliage) != 0;
                bool entities = (meta & FlagEntities) != 0;

                // The tier the decode reads has to be the slot's own, and so does the first layer.
                int slotTier = slots.TierOf(slot);
                int tierLayers = targets.LayersPerSlot(slotTier);
                int wantLayer = slots.LocalLayer(slot) * tierLayers;
                // Only the first of the tier, layer and array-end mismatches is reported for each
                // record.
                if (tier != slotTier)
                {
                    problems.Add($"packed {p}: decodes to tier {tier}, slot {slot} is in tier {slotTier}");
                }
                else if (layer != wantLayer)
                {
                    problems.Add($"packed {p}: first layer {layer}, slot {slot} starts at {wantLayer}");
                }
                else if (layer + tierLayers > targets.SlotCount(slotTier) * tierLayers)
                {
                    problems.Add($"packed {p}: layers {layer}..{layer + tierLayers - 1} run past tier {slotTier}'s array");
                }

                // A foliage or entity tap is an index into a second array the tier may not have at all.
                if (foliage && !targets.HasFoliageLayers(slotTier))
                    problems.Add($"packed {p}: foliage tap into tier {slotTier}, which has no foliage store");
                if (entities && !targets.HasEntityLayers(slotTier))
                    problems.Add($"packed {p}: entity tap into tier {slotTier}, which has no entity store");

                // A fading light also samples the slot it is fading FROM at that slot's own first layer,
                // through a store on that slot's tier.
                if ((meta & FlagFade) != 0)
                {
                    // The fade source is looked up again from the slot as it is now. The stored
                    // weight is not compared with the current weight.
                    int prev = slots.FadeSourceOf(slot, out _);
                    int b = FadeFloats * p;
                    int prevLayer = (int)_fade[b];
                    int prevMeta = (int)_fade[b + 1];
                    int prevTier = prevMeta & TierMask;
                    float w = _fade[b + 2];

                    if (prev < 0)
                        problems.Add($"packed {p}: flagged fading, but slot {slot} fades from nothing");
                    else if (prevTier != slots.TierOf(prev) ||
                             prevLayer != slots.LocalLayer(prev) * targets.LayersPerSlot(prevTier))
                        problems.Add($"packed {p}: fades from tier {prevTier} layer {prevLayer}, not slot {prev}'s");
                    if (((prevMeta & FlagFoliage) != 0) && !targets.HasFoliageLayers(prevTier))
                        problems.Add($"packed {p}: fading foliage tap into tier {prevTier}, which has no foliage store");
                    // Written as a negation, so a NaN weight is reported too.
                    if (!(w >= 0 && w < 1)) problems.Add($"packed {p}: fade weight {w} outside [0,1)");
                }

                ref Slot s = ref slots[slot];
                double ox = s.X - camPos.X, oy = s.Y - camPos.Y, oz = s.Z - camPos.Z;
                // The tolerance allows for the float cast in Pack. It holds only if camPos is the
                // one Pack was given.
                if (Math.Abs(_table[block]     - ox) > 0.01 ||
                    Math.Abs(_table[block + 1] - oy) > 0.01 ||
                    Math.Abs(_table[block + 2] - oz) > 0.01)
                    problems.Add($"packed {p}: position is not slot {slot}'s");

                if (Math.Abs(_table[block + 4] - s.Range) > 0.001f ||
                    Math.Abs(_table[block + 3] - s.Range * s.Range) > 0.01f)
                    problems.Add($"packed {p}: reach is not slot {slot}'s");
            }
        }

        internal void Upload()
        {
            // The GL objects are created on the first upload. The buffer holds both regions: (3072
            // + 1536) floats × 4 = 18432 bytes.
            if (_tableBuf == 0)
            {
                _tableBuf = GL.GenBuffer();
                GL.BindBuffer(BufferTarget.TextureBuffer, _tableBuf);
                GL.BufferData(BufferTarget.TextureBuffer, (_table.Length + _fade.Length) * 4, IntPtr.Zero, BufferUsageHint.StreamDraw);

                _tableTex = GL.GenTexture();
                GL.BindTexture(TextureTarget.TextureBuffer, _tableTex);
                // With Rgba32f, one texel is four floats, or 16 bytes, which is the unit
                // FadeTexelBase is counted in.
                GL.TexBuffer(TextureBufferTarget.TextureBuffer, SizedInternalFormat.Rgba32f, _tableBuf);
                GL.BindTexture(TextureTarget.TextureBuffer, 0);
                GL.BindBuffer(BufferTarget.TextureBuffer, 0);
                // A new buffer holds nothing yet, so the next comparison has to report a change.
                _uploadedCount = -1;
            }

            int n = Count;
            // An empty table leaves the buffer untouched. Push sends dl_count 0 in that case.
            if (n == 0) return;

            int floats = n * FloatsPerLight;
            // Only the first n records are compared, so stale floats past them never cause an
            // upload.
            bool changed = n != _uploadedCount ||
                           !new ReadOnlySpan<float>(_table, 0, floats).SequenceEqual(_uploaded.AsSpan(0, floats));
            // Fade weights move every frame, so a fading light forces an upload even when the
            // light records are unchanged.
            if (!changed && _fading == 0) return;

            GL.BindBuffer(BufferTarget.TextureBuffer, _tableBuf);
            if (changed)
            {
                GL.BufferSubData(BufferTarget.TextureBuffer, IntPtr.Zero, floats * 4, _table);
                // The shadow copy is updated only after the data has gone to the GPU.
                Array.Copy(_table, _uploaded, floats);
                _uploadedCount = n;
            }
            if (_fading > 0)
            {
                // The fade region starts at byte 768 × 16 = 12288, right after the 3072 table
                // floats, and n records of 16 bytes each are sent.
                GL.BufferSubData(BufferTarget.TextureBuffer, (IntPtr)(FadeTexelBase * 16), n * FadeFloats * 4, _fade);
            }
            GL.BindBuffer(BufferTarget.TextureBuffer, 0);
        }
        // Hand the cubes and the light list to a shader by the name it uses for them. Every option is read
        // from one place so the passes cannot disagree. Returns the first unit left free.
        internal int Push(ShaderProgram s, CubeTextures targets, DynamicShadowsConfig cfg, ShadowStrength strength, float extra, int minUnit)
        {
            // Units are taken past whatever the pass bound for itself, so a pass may bind its own texture
            // first without colliding with these.
            int unit = Math.Max(s.textureLocations.Count, minUnit);
            // The samplers are bound even when the early return below happens, so every pass
            // always points them at some unit.
            for (int f = 0; f < 3; f++)
                BindSampler(s, FaceSamplers[f], unit + f, TextureTarget.Texture2DArray, targets.ArrayTexture(f));
            BindSampler(s, LightDataSampler, unit + 3, TextureTarget.TextureBuffer, _tableTex);
            unit += 4;

            // The early return still gives back the unit advanced by four.
            if (Count <= 0 || !targets.Allocated || _tableTex == 0)
            {
                s.Uniform("dl_count", 0);
                return unit;
            }

            s.Uniform("dl_bounds", _boundsX, _boundsY, _boundsZ, _boundsRadiusSq);
            s.Uniform("dl_extra", extra);
            s.Uniform("dl_strength", strength.Dynamic);
            s.Uniform("dl_strengthPlaced", strength.Placed);
            // The gather's blur reach in each face's own texel size, so sharpening the texture does not
            // silently flatten the shadows around lights.
            s.Uniform("dl_texelScale0", 2f / Math.Max(1, targets.FaceSize(0)));
            s.Uniform("dl_texelScale1", 2f / Math.Max(1, targets.FaceSize(1)));
            s.Uniform("dl_texelScale2", 2f / Math.Max(1, targets.FaceSize(2)));
            s.Uniform("dl_nearPlaced", (float)CubeGeometry.NearPlaneFor(true));
            s.Uniform("dl_nearCarried", (float)CubeGeometry.NearPlaneFor(false));
            s.Uniform("dl_foliageShadows", cfg.GrassShadows ? 1f : 0f);
            s.Uniform("dl_fadeBase", FadeTexelBase);
            s.Uniform("dl_count", Count);
            return unit;
        }

        // Point a sampler uniform at a texture unit and bind the texture there.
        internal static void BindSampler(ShaderProgram s, string name, int unit, TextureTarget target, int texture)
        {
            // The location is cached in the program's own dictionary, so later lookups skip the GL
            // query. A name the program lacks is cached as -1, and GL ignores uniform writes to
            // that location. GL.Uniform1 writes to the program currently in use, so the caller
            // must have made s current.
            if (!s.uniformLocations.TryGetValue(name, out int loc))
            {
                loc = GL.GetUniformLocation(s.ProgramId, name);
                s.uniformLocations[name] = loc;
            }
            GL.Uniform1(loc, unit);
            GL.ActiveTexture(TextureUnit.Texture0 + unit);
            GL.BindTexture(target, texture);
        }

        /// <summary>
        /// The handles are zeroed and the count is cleared, so a later Upload builds fresh objects
        /// and sends the full table again.
        /// </summary>
        public void Dispose()
        {
            if (_tableTex != 0) { GL.DeleteTexture(_tableTex); _tableTex = 0; }
            if (_tableBuf != 0) { GL.DeleteBuffer(_tableBuf); _tableBuf = 0; }
            _uploadedCount = -1;
        }
    }
}
