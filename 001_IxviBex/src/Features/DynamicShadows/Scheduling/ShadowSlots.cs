/*
 * Keeps one Slot record per cubemap layer and ties each frame's light list to those layers.
 * BeginAssign chains the stored cubes: placed ones by the block they sit in, carried ones in one
 * list. Assign matches each light to its stored cube or hands it a free, stale or off-screen slot
 * of its tier. ChooseRefreshes ranks the render slots to redraw and advances the frame counter
 * that sampling, wind queries and dirty windows are measured against. BeginDraw and EndDraw
 * bracket a redraw, and MarkGeometryChanged flags finished cubes near a world change.
 */
using IxviBex.Features.DynamicShadows.Casting;
using static IxviBex.Features.DynamicShadows.Casting.CubeTextures;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace IxviBex.Features.DynamicShadows.Scheduling;

/// <summary>
/// What one cubemap slot remembers about the light it last rendered.
/// </summary>
internal struct Slot
{
    /// <summary>Cube faces drawn into this slot in total. Six means a stored cube.</summary>
    internal int FacesDone;

    /// <summary>Frames since the last redraw.</summary>
    internal int Age;

    /// <summary>Redraws still owed after a geometry change.</summary>
    internal int DirtyFrames;

    /// <summary>Faces dirtied by those changes. Unioned until the redraws resolve them.</summary>
    internal int DirtyFaces;

    /// <summary>First frame of the distant-dirty redraw window, or 0 when unused.</summary>
    internal int DirtyWindowStart;

    /// <summary>Distant-dirty redraws consumed in the current window.</summary>
    internal int DirtyWindowDraws;

    /// <summary>Whether the last finished cube holds a plant face, and so needs the foliage pass.</summary>
    internal bool Foliage;

    /// <summary>See <see cref="WindState"/>.</summary>
    internal WindState Wind;

    /// <summary>Frame the open wind query was issued in.</summary>
    internal int WindQueryFrame;

    internal bool FoliageStoreClear;

    // ============================================================ entity layers

    /// <summary>Frame the entity layer was last drawn or kept in.</summary>
    internal int EntityFrame;

    /// <summary>World position the stored layer was mapped for.</summary>
    internal double EntityX, EntityY, EntityZ;

    /// <summary>Faces this layer has actually been drawn in.</summary>
    internal int EntityFaces;

    internal int EntityFacesClear;

    /// <summary>Whether the stored layer holds any entities.</summary>
    internal bool HasEntities;

    /// <summary>Whether the stored layer was drawn for static inputs and may be reused.</summary>
    internal bool EntityStatic;

    /// <summary>Signature of the inputs the stored layer was drawn for.</summary>
    internal ulong EntitySignature;

    // ============================================================ routing

    /// <summary>
    /// Light this slot is handed to in the current frame, or -1. Unused outside ShadowSlots.
    /// </summary>
    internal int Owner;

    /// <summary>
    /// 1 + the frame this slot was last sampled in, 0 until then. Unused outside ShadowSlots.
    /// </summary>
    internal int SampledFrame;

    /// <summary>
    /// 1 + the slot this one fades in from, 0 while there is none. Unused outside ShadowSlots.
    /// </summary>
    internal int FadeSource;

    /// <summary>
    /// Fraction of the fade from <see cref="FadeSource"/> taken so far. Unused outside ShadowSlots.
    /// </summary>
    internal float FadeIn;

    // ============================================================ stored cube

    internal double X, Y, Z;
    /// <summary>
    /// Range is compared with tolerances in SameLight (5% of the light's range) and SameOrigin
    /// (0.1%). Bright is overwritten by every SampleFrom, so it follows the light without a redraw.
    /// </summary>
    internal float Range, Bright;
    /// <summary>
    /// Selects the chain BeginAssign files the cube under: the per-block chain when true, the
    /// single carried chain when false. It must equal the light's Placed for a match.
    /// </summary>
    internal bool Placed;

    /// <summary>
    /// FacesDone only ever jumps to the full face count in EndDraw and drops back to 0 in BeginDraw
    /// or when a slot is taken over, so a cube is either whole or not ready.
    /// </summary>
    internal readonly bool Ready => FacesDone >= CubeGeometry.Count;

    /// <summary>
    /// Squared distance from the stored origin to the light's current position. Callers compare it
    /// with MatchDistSq (1) for identity, 1e-6 for the same point, and RefreshMoveDistSq (9e-6) for
    /// movement.
    /// </summary>
    internal readonly double DriftSq(in ShadowLight light)
    {
        double dx = X - light.WorldX, dy = Y - light.WorldY, dz = Z - light.WorldZ;
        return dx * dx + dy * dy + dz * dz;
    }

    /// <summary>The stored layer is computed for the exact emitter position the cube was rendered from.</summary>
    internal readonly bool EntityLayersMatchCube => EntityX == X && EntityY == Y && EntityZ == Z;
}

/// <summary>
/// Slot table over the tiered cubemap texture arrays, fed the current light list
/// every frame.
///
/// Each light is matched to the slot it was sampled from last frame before anything
/// is drawn, and everything that follows - which faces to redraw, whether the cube
/// must be drawn at all - is judged against the position the cube was actually
/// rendered from.
/// </summary>
internal sealed class ShadowSlots
{
    internal const int UnconfirmedRedrawFrames = 12;

    /// <summary>
    /// Redraws owed by a geometry change: one once its new geometry is confirmed in the pools
    /// (Cleared), or UnconfirmedRedrawFrames when it is marked before the geometry lands (Draw).
    /// </summary>
    internal static class SlotPlan
    {
        internal const int Cleared = 1;
        internal const int Draw = UnconfirmedRedrawFrames;
    }

    /// <summary>
    /// Squared distance within which a stored cube counts as drawn for the same light.
    /// </summary>
    private const double MatchDistSq = 1d;

    /// <summary>Squared distance within which two positions count as the same point.</summary>
    private const double SamePointSq = 1e-6;

    /// <summary>
    /// Incremented only in ChooseRefreshes. SampleFrom writes _frame + 1, so that value equals
    /// _frame during the next frame's Assign if ChooseRefreshes runs once in between.
    /// </summary>
    private int _frame;
    /// <summary>
    /// Cleared by BeginAssign and set by BuildCandidates, so the candidate lists are built at most
    /// once per frame and only when a slot is actually taken.
    /// </summary>
    private bool _candidatesBuilt;

    /// <summary>
    /// Indexed by flat slot number, across all tiers.
    /// </summary>
    private readonly Slot[] _slots = new Slot[ShaderPipeline.CubeSlotCapacity];
    /// <summary>
    /// _visible and _fluid are indexed by light, not by slot. The light arrays share the slot
    /// capacity, so the light count cannot exceed it.
    /// </summary>
    private readonly bool[] _visible = new bool[ShaderPipeline.CubeSlotCapacity];
    private readonly bool[] _fluid = new bool[ShaderPipeline.CubeSlotCapacity];
    /// <summary>
    /// The tier each light was placed in, carried to the next frame.
    /// </summary>
    private readonly int[] _lightTier = new int[ShaderPipeline.CubeSlotCapacity];
    /// <summary>
    /// The slot each light samples this frame, or -1. It differs from the render slot while a light
    /// migrates into another tier.
    /// </summary>
    internal int[] LightSlot { get; } = new int[ShaderPipeline.CubeSlotCapacity];
    /// <summary>
    /// The slot a light repaints this frame, or -1. It equals LightSlot unless Assign moved the
    /// light into a slot of its new tier.
    /// </summary>
    private readonly int[] _renderSlot = new int[ShaderPipeline.CubeSlotCapacity];

    internal int RenderSlot(int lightIndex) => _renderSlot[lightIndex];
    /// <summary>
    /// Per light: true when the slot it took in SampleFrom was not sampled in the previous frame,
    /// which is what makes TrackFade look for a slot to fade from.
    /// </summary>
    private readonly bool[] _switched = new bool[ShaderPipeline.CubeSlotCapacity];
    /// <summary>
    /// First slot of each tier, with one extra entry holding the total. Every
    /// downstream user works in flat slot numbers; the tier split exists only in
    /// how those are carved out of the shared texture arrays. Refreshed by Reset.
    /// </summary>
    private readonly int[] _tierStart = new int[TierCount + 1];
    /// <summary>
    /// Filled by Reset. Slots beyond Capacity are given the last tier, so TierOf stays valid for
    /// them.
    /// </summary>
    private readonly byte[] _slotTier = new byte[ShaderPipeline.CubeSlotCapacity];

    /// <summary>
    /// Block key of a stored placed cube, mapped to the first slot of that block's chain. _nextCube
    /// continues the chain.
    /// </summary>
    private readonly Dictionary<long, int> _placedHead = [];
    /// <summary>
    /// First slot of the chain of stored carried cubes, or -1 when there are none.
    /// </summary>
    private int _carriedHead = -1;
    /// <summary>
    /// Next slot in the same chain, or -1 at its end. It holds only for the current frame's chains.
    /// </summary>
    private readonly int[] _nextCube = new int[ShaderPipeline.CubeSlotCapacity];

    /// <summary>
    /// Per-tier allocation candidates, pooled and rebuilt only when an allocation
    /// actually runs (BuildCandidates), so a quiet frame does no per-slot work.
    /// Free holds slots with no owner and never written, in slot order.
    /// Stale holds free slots by oldest carried cube, keyed age<<32 | slot so one
    /// Sort yields that order.
    /// </summary>
    private readonly List<int>[] _freeByTier = NewLists<int>();
    /// <summary>
    /// Each long packs a sort key in the high 32 bits and the slot in the low 32 bits, so one
    /// ascending Sort orders the list and the slot is read back with a mask.
    /// </summary>
    private readonly List<long>[] _staleByTier = NewLists<long>();
    /// <summary>Owned slots whose light left the visible set, keyed (INT_MAX-owner)<<32 | slot.
    /// Taken after free and stale slots; see TakeFreeOrStale.</summary>
    private readonly List<long>[] _offScreenByTier = NewLists<long>();
    /// <summary>
    /// The cursors hand out each list entry once. They move only forward until BuildCandidates
    /// zeroes them in the next frame that allocates.
    /// </summary>
    private readonly int[] _freeCursor = new int[TierCount];
    private readonly int[] _staleCursor = new int[TierCount];
    private readonly int[] _offScreenCursor = new int[TierCount];

    /// <summary>
    /// Per-frame counts of the redraws ChooseRefreshes chose, by reason. They are reset at its
    /// start.
    /// </summary>
    internal int RdFresh;
    internal int RdFluid;
    internal int RdMove;
    internal int RdDirty;

    private static List<T>[] NewLists<T>()
    {
        var lists = new List<T>[TierCount];
        for (int t = 0; t < lists.Length; t++) lists[t] = [];
        return lists;
    }

    /// <summary>
    /// Floors each coordinate, so lookups only find cubes stored in the same block. For example, x
    /// = 3.9 and x = 4.1 land in different chains although they lie within MatchDistSq.
    /// </summary>
    private static long BlockKey(double x, double y, double z)
        => CellKey.Pack((int)Math.Floor(x), (int)Math.Floor(y), (int)Math.Floor(z));
    /// <summary>
    /// Total slot count over all tiers, set by Reset. Loops over slots stop here, not at the array
    /// length.
    /// </summary>
    internal int Capacity { get; private set; }

    /// <summary>Tier of a flat slot. Valid for every slot index, live or not.</summary>
    internal int TierOf(int slot) => _slotTier[slot];

    /// <summary>
    /// Zero-based layer within the slot's own tier and resolution - what the shader
    /// takes as its texture index. Not the flat slot number.
    /// </summary>
    internal int LocalLayer(int slot) => slot - _tierStart[_slotTier[slot]];


    /// <summary>
    /// Direct storage access. Returns a reference so callers read and write the
    /// slot in place instead of copying the struct.
    /// </summary>
    internal ref Slot this[int slot] => ref _slots[slot];
    /// <summary>
    /// Whether the slot holds a finished cube. See Slot.Ready.
    /// </summary>
    internal bool Ready(int slot) => _slots[slot].Ready;

    /// <summary>
    /// Per light index. Assign, BuildCandidates and ChooseRefreshes all read it, so it must be set
    /// for this frame's lights before they run.
    /// </summary>
    internal void SetVisible(int lightIndex, bool visible) => _visible[lightIndex] = visible;
    /// <summary>
    /// Whether the light renders waves on a water surface.
    /// </summary>
    internal void SetFluid(int lightIndex, bool fluid) => _fluid[lightIndex] = fluid;
    internal bool IsVisible(int lightIndex) => _visible[lightIndex];
    internal bool IsFluid(int lightIndex) => _fluid[lightIndex];

    /// <summary>
    /// Records the tier a light was placed in this frame, the seed the next frame's
    /// assignment starts from.
    /// </summary>
    internal void SetTier(int lightIndex, int tier) => _lightTier[lightIndex] = tier;

    /// <summary>
    /// Builds prefix sums of tierSlots, which needs TierCount entries. For {4, 6, 8} the starts are
    /// 0, 4, 10, 18, Capacity is 18, slots 0-3 are tier 0, 4-9 tier 1 and 10-17 tier 2.
    /// </summary>
    internal void Reset(int[] tierSlots)
    {
        _tierStart[0] = 0;
        for (int t = 0; t < TierCount; t++) _tierStart[t + 1] = _tierStart[t] + tierSlots[t];
        Capacity = _tierStart[TierCount];
        // t only moves forward, so each slot's tier is found in one sweep. Once t reaches the last
        // tier the while stops, and every remaining slot stays in it.
        for (int t = 0, s = 0; s < _slotTier.Length; s++)
        {
            while (t < TierCount - 1 && s >= _tierStart[t + 1]) t++;
            _slotTier[s] = (byte)t;
        }
        // Wipes every stored cube along with its fade, dirty, wind and entity state, so all lights
        // allocate afresh after a resize.
        Array.Clear(_slots);
    }
    /// <summary>
    /// Ages every stored cube by one frame.
    /// </summary>
    internal void Advance()
    {
        // Only slots holding faces age, and the age stops at int.MaxValue instead of wrapping. Age
        // orders the stale candidates and adds to the refresh score.
        for (int s = 0; s < Capacity; s++)
        {
            if (_slots[s].FacesDone > 0 && _slots[s].Age < int.MaxValue) _slots[s].Age++;
        }
    }

    // ============================================================ assignment

    internal void BeginAssign(int count)
    {
        // Ownership lasts one frame. Every slot starts unowned, and only this frame's matching,
        // allocation and fade claims own it again.
        for (int s = 0; s < Capacity; s++) _slots[s].Owner = -1;
        // Only the first count lights are cleared. Entries past count keep old values and are
        // never read for this frame.
        for (int i = 0;i < count; i++)
        {
            LightSlot[i] = -1;
            _renderSlot[i] = -1;
        }
        // The chains are rebuilt from scratch every frame, because draws and takeovers since the
        // last frame change which slots hold cubes and where.
        _placedHead.Clear();
        _carriedHead = -1;

        // Descending so the head-first chains enumerate in ascending slot order.
        for (int s = Capacity - 1; s >= 0; s--)
        {
            // Slots with no faces join no chain, so a free slot can never be matched to a light.
            ref Slot slot = ref _slots[s];
            if (slot.FacesDone == 0) continue;
            if (slot.Placed)
            {
                long key = BlockKey(slot.X, slot.Y, slot.Z);
                // Pushing at the head while walking downward leaves each chain in ascending slot
                // order. Match's strict comparison therefore keeps the lowest slot among equally
                // near cubes.
                _nextCube[s] = _placedHead.TryGetValue(key, out int head) ? head : -1;
                _placedHead[key] = s;
            }
            else
            {
                // All carried cubes share one chain, so a carried light tests every stored carried
                // cube.
                _nextCube[s] = _carriedHead;
                _carriedHead = s;
            }
        }
        // The allocation candidates are rebuilt lazily, the first time a light
        // actually needs a free slot in this frame.
        _candidatesBuilt = false;
    }

    /// <summary>
    /// First slot to test for a light: the head of its block's chain for a placed
    /// light, or the head of the carried list otherwise.
    /// </summary>
    private int FirstCube(in ShadowLight light)
    {
        // A placed light only searches its own block's chain, so the search costs little even with
        // many stored cubes.
        if (!light.Placed) return _carriedHead;
        return _placedHead.TryGetValue(BlockKey(light.WorldX, light.WorldY, light.WorldZ), out int head) ? head : -1;
    }

    /// <summary>
    /// Tier of the cube the light's stored frame is drawn from, or -1 if there is none.
    /// Of the stored cubes matching this light, the most recently sampled one decides.
    /// </summary>
    internal int CurrentTier(in ShadowLight light)
    {
        // bestFrame starts at -1, so a matching cube that was never sampled (SampledFrame 0) still
        // qualifies, and any sampled match then replaces it.
        int best = -1, bestFrame = -1;
        for (int s = FirstCube(in light); s >= 0; s = _nextCube[s])
        {
            if (_slots[s].SampledFrame <= bestFrame || !IsCubeOf(s, in light, out _)) continue;
            best = s;
            bestFrame = _slots[s].SampledFrame;
        }
        // The tier of the slot, not of the light. It seeds AssignTiers' hysteresis.
        return best >= 0 ? _slotTier[best] : -1;
    }

    /// <summary>
    /// Pairs this frame's lights with the slots they were last drawn into.
    ///
    /// A stored cube stays with its own light while that light is still near the
    /// origin it was drawn from. A light without a matching cube takes a free or
    /// stale slot of its tier, and a light whose cube sits in another tier renders
    /// into a slot of its new tier while it keeps sampling the old one.
    /// </summary>
    internal void Assign(ShadowLight[] lights, int count, float fadeStep)
    {
        // First pass: match each light within last frame's tier.
        for (int light = 0; light < count; light++)
        {
            // A tier of -1 means the light had no tier to carry, so there is no range to search.
            int tier = _lightTier[light];
            if (tier < 0) continue;
            // Only cubes inside last frame's tier qualify, and Match skips slots already owned.
            // Lights earlier in the list win when two lights match the same cube.
            int slot = Match(in lights[light], _tierStart[tier], _tierStart[tier + 1]);
            if (slot >= 0) SampleFrom(slot, light, lights[light].Bright);
        }

        // Second pass: a visible light still unmatched looks at every tier.
        for (int light = 0; light < count; light++)
        {
            // Skipped for lights already matched, for invisible lights, and for lights without a
            // tier.
            if (LightSlot[light] >= 0 || !_visible[light] || _lightTier[light] < 0) continue;
            // The cube it sampled last frame comes first, even from another tier. If another light
            // already owns it, the nearest unowned matching cube in any tier is used.
            int slot = SampledLastFrame(in lights[light], except: -1);
            if (slot < 0 || _slots[slot].Owner >= 0) slot = Match(in lights[light], 0, Capacity);
            if (slot >= 0) SampleFrom(slot, light, lights[light].Bright);
        }

        // Runs after all matching and before any allocation, so the fade sources it claims are
        // owned when BuildCandidates runs and cannot be handed out as stale slots.
        for (int light = 0; light < count; light++)
            if (LightSlot[light] >= 0) TrackFade(LightSlot[light], light, in lights[light], fadeStep);

        for (int light = 0; light < count; light++)
        {
            int sampled = LightSlot[light];
            int tier = _lightTier[light];
            // Invisible or tierless lights render into what they sample, which may be -1, and are
            // never allocated a slot.
            if (!_visible[light] || tier < 0)
            {
                // Rendering the slot now would be a refresh nothing reads; keep what is
                // stored instead of spending a pass repainting it.
                _renderSlot[light] = sampled;
            }
            else if (sampled < 0)
            {
                // Searches the light's own tier and then every coarser one, so a light without a
                // cube gets a slot whenever any tier from its own downward has one.
                int slot = TakeFreeOrStale(tier, TierCount);
                if (slot >= 0) { _slots[slot].Owner = light; LightSlot[light] = slot; _renderSlot[light] = slot; }
            }
            else if (_slotTier[sampled] == tier)
            {
                // Same tier: the light keeps sampling and repainting the cube it already has.
                _renderSlot[light] = sampled;
            }
            else
            {
                // A migrating light already has a cube to show, so it takes a slot only from its
                // own tier. The new slot becomes the render slot while LightSlot still points at
                // the old cube.
                int slot = TakeFreeOrStale(tier, tier + 1);
                if (slot >= 0)
                {
                    _slots[slot].Owner = light;
                    _renderSlot[light] = slot;
                }
                else
                {
                    // No slot of its tier is clear: keep rendering where it samples.
                    _renderSlot[light] = sampled;
                }
            }
        }
    }

    /// <summary>
    /// Sets the ownership, sampling stamp and slot mappings a match implies.
    /// </summary>
    private void SampleFrom(int slot, int light, float bright)
    {
        // Must be read before the next line overwrites SampledFrame. SampledFrame == _frame means
        // the slot was sampled in the previous frame.
        _switched[light] = _slots[slot].SampledFrame != _frame;
        _slots[slot].Owner = light;
        // Stored as frame + 1 so that 0 keeps meaning never sampled.
        _slots[slot].SampledFrame = _frame + 1;
        LightSlot[light] = slot;
        // Brightness follows the light every frame without a redraw.
        _slots[slot].Bright = bright;
    }

    /// <summary>
    /// When a light starts sampling a different slot than last frame, and the slot it
    /// left holds a finished cube from the same origin, the new slot fades in from the
    /// old one instead of cutting over.
    /// </summary>
    private void TrackFade(int s, int light, in ShadowLight l, float fadeStep)
    {
        // s is the slot the light samples this frame.
        ref Slot t = ref _slots[s];
        if (_switched[light])
        {
            // A switch cancels any fade the slot carried from earlier use.
            t.FadeSource = 0;
            // Excluding s finds the slot the light left, the one it sampled last frame.
            int old = SampledLastFrame(in l, except: s);
            if (old >= 0 && SameOrigin(in _slots[old], in t))
            {
                ref Slot o = ref _slots[old];
                // Reversing a fade continues from the complement. If the old slot was 0.3 of the
                // way into fading from s, s now starts at 0.7, so the blend does not jump.
                t.FadeIn = o.FadeSource == s + 1 ? 1 - o.FadeIn : 0;
                t.FadeSource = old + 1;
                // A slot fades in from at most one source, and the pair never fade into each other
                // at once.
                o.FadeSource = 0;
            }
        }

        if (t.FadeSource == 0) return;
        int fadeFrom = t.FadeSource - 1;
        ref Slot fadeSlot = ref _slots[fadeFrom];
        // Owners are reset each frame and this light owns only s so far, so an owned source
        // belongs to another light and the fade ends. A source that is unfinished or from another
        // point also ends it.
        if (fadeFrom == s || fadeSlot.Owner >= 0 || !fadeSlot.Ready || !SameOrigin(in fadeSlot, in t)) { t.FadeSource = 0; return; }

        // Completes after 1 / fadeStep frames. With a step of 0.25 the value runs 0.25, 0.5, 0.75,
        // then reaches 1 and the source is released.
        t.FadeIn += fadeStep;
        if (t.FadeIn >= 1) { t.FadeSource = 0; return; }
        // The source slot stays claimed by this light until the fade completes.
        fadeSlot.Owner = light;
    }

    /// <summary>
    /// The slot this light was sampled from last frame, or -1 if there is none.
    /// </summary>
    private int SampledLastFrame(in ShadowLight light, int except)
    {
        // At this point SampledFrame == _frame marks the previous frame's sampling. Slots already
        // matched this frame carry _frame + 1 and are not found.
        for (int s = FirstCube(in light); s >= 0; s = _nextCube[s])
            if (s != except && _slots[s].SampledFrame == _frame && IsCubeOf(s, in light, out _)) return s;
        return -1;
    }

    /// <summary>
    /// Range must agree within 0.1% of b's range, and at least 0.001. The points must lie within
    /// 0.001 of each other, whose square is SamePointSq.
    /// </summary>
    private static bool SameOrigin(in Slot a, in Slot b)
    {
        // Same kind, range and point. Same tier is not required: a cube
        // migrates between tiers as the light moves.
        if (a.Placed != b.Placed || Math.Abs(a.Range - b.Range) > 0.001f * Math.Max(1, b.Range)) return false;
        double dx = a.X - b.X, dy = a.Y - b.Y, dz = a.Z - b.Z;
        return dx * dx + dy * dy + dz * dz < SamePointSq;
    }

    /// <summary>
    /// The stored cube this slot fades in from, and how far along that fade is in 0..1,
    /// or -1 when nothing needs sampling from anywhere else. Weighted by a smoothstep
    /// rather than linearly.
    /// </summary>
    internal int FadeSourceOf(int s, out float weight)
    {
        // weight starts at 1 so that a -1 return always tells the caller to use this slot alone.
        ref Slot t = ref _slots[s];
        weight = 1;
        if (t.FadeSource == 0) return -1;
        int old = t.FadeSource - 1;
        // Rechecked here because the source could have been redrawn from elsewhere since TrackFade
        // ran.
        if (!_slots[old].Ready || !SameOrigin(in _slots[old], in t)) return -1;
        float f = Math.Clamp(t.FadeIn, 0, 1);
        // Smoothstep: FadeIn 0.25 gives 0.15625 and 0.5 gives 0.5, so the blend eases in and out.
        weight = f * f * (3 - 2 * f);
        return weight >= 1 ? -1 : old;
    }

    /// <summary>
    /// distSq stays double.MaxValue when the kind or range test fails, so such a slot never counts
    /// as a nearer candidate.
    /// </summary>
    private static bool SameLight(in Slot slot, in ShadowLight light, out double distSq)
    {
        distSq = double.MaxValue;
        if (slot.Placed != light.Placed) return false;

        float range = slot.Range - light.Range;
        // For a light of range 10, stored ranges from 9.5 to 10.5 are accepted.
        if (Math.Abs(range) > 0.05f * light.Range) return false;

        distSq = slot.DriftSq(in light);
        // The stored origin must lie within 1 of the light (MatchDistSq).
        return distSq < MatchDistSq;
    }

    /// <summary>
    /// Whether the slot holds a cube of that light. The squared distance comes back
    /// as well so Match can prefer the nearer candidate when more than one qualifies.
    /// </summary>
    private bool IsCubeOf(int s, in ShadowLight light, out double distSq)
    {
        // Slots with no faces are never a light's cube, even if stale position data is left in
        // them.
        ref Slot t = ref _slots[s];
        if (t.FacesDone == 0)
        {
            distSq = double.MaxValue;
            return false;
        }
        return SameLight(in t, in light, out distSq);
    }

    /// <summary>
    /// Searches only the light's chain and only slots in [lo, hi) that no light owns yet.
    /// </summary>
    private int Match(in ShadowLight light, int lo, int hi)
    {
        int best = -1;
        // Starting at MatchDistSq, the strict < below keeps the first, lowest-numbered slot among
        // equally near cubes.
        double bestDist = MatchDistSq;
        for (int s = FirstCube(in light); s >= 0; s = _nextCube[s])
        {
            if (s < lo || s >= hi || _slots[s].Owner >= 0 || !IsCubeOf(s, in light, out double d) || d >= bestDist) continue;
            bestDist = d;
            best = s;
        }
        return best;
    }

    /// <summary>
    /// Within each tier it tries free slots, then stale cubes oldest first, then slots held by
    /// off-screen lights, before moving on to the next tier.
    /// </summary>
    private int TakeFreeOrStale(int firstTier, int endTier)
    {
        // The lists are built on first use, after matching and fade claims, so they reflect this
        // frame's ownership.
        if (!_candidatesBuilt) BuildCandidates();
        for (int tier = firstTier; tier < endTier; tier++)
        {
            var free = _freeByTier[tier];
            if (_freeCursor[tier] < free.Count) return free[_freeCursor[tier]++];

            var stale = _staleByTier[tier];
            if (_staleCursor[tier] < stale.Count)
            {
                // The low 32 bits of the key hold the slot number.
                int s = (int)(stale[_staleCursor[tier]++] & 0xFFFFFFFFL);
                // The stale cube is discarded here, so it cannot be matched or faded from again
                // this frame. The caller sets the owner.
                _slots[s].FacesDone = 0;
                return s;
            }

            var offScreen = _offScreenByTier[tier];
            // Each entry is checked again, since its owner was recorded when the lists were built.
            // An entry that no longer qualifies is skipped, and the cursor moves past it for good.
            while (_offScreenCursor[tier] < offScreen.Count)
            {
                int s = (int)(offScreen[_offScreenCursor[tier]++] & 0xFFFFFFFFL);
                int owner = _slots[s].Owner;
                if (owner >= 0 && !_visible[owner]) { ReleaseOffScreen(s, owner); return s; }
            }
        }
        return -1;
    }

    /// <summary>
    /// The slot is one the off-screen owner samples or holds as a fade source. Either way the owner
    /// loses it.
    /// </summary>
    private void ReleaseOffScreen(int s, int owner)
    {
        // When the light samples this slot, it is left with nothing to sample or render this
        // frame.
        if (LightSlot[owner] == s)
        {
            LightSlot[owner] = -1;
            if (_renderSlot[owner] == s) _renderSlot[owner] = -1;
        }
        else
        {
            // Otherwise the slot was the source of a fade into the light's sampled slot, and that
            // fade is cancelled.
            int sampled = LightSlot[owner];
            if (sampled >= 0 && _slots[sampled].FadeSource == s + 1) _slots[sampled].FadeSource = 0;
        }
        _slots[s].Owner = -1;
        // The cube is discarded so the new owner starts with an empty slot.
        _slots[s].FacesDone = 0;
    }

    /// <summary>
    /// Rebuilds the per-tier candidate lists once, for the first allocation of the
    /// frame. Every list is cleared first.
    /// </summary>
    private void BuildCandidates()
    {
        // Each tier's lists are rebuilt from that tier's own slot range, so a taken slot always
        // comes from the tier searched.
        for (int t = 0; t < TierCount; t++)
        {
            var free = _freeByTier[t];
            var stale = _staleByTier[t];
            var offScreen = _offScreenByTier[t];
            free.Clear();
            stale.Clear();
            offScreen.Clear();
            _freeCursor[t] = 0;
            _staleCursor[t] = 0;
            _offScreenCursor[t] = 0;

            for (int s = _tierStart[t]; s < _tierStart[t + 1]; s++)
            {
                ref Slot slot = ref _slots[s];
                if (slot.Owner >= 0)
                {
                    // The key is (INT_MAX - owner) << 32 | slot, so after sorting the highest
                    // light index comes first. With owners 3 and 7, slot of light 7 is taken
                    // first.
                    if (!_visible[slot.Owner])
                    {
                        // Owned by a light that is not visible this frame.
                        offScreen.Add((long)(int.MaxValue - slot.Owner) << 32 | (uint)s);
                    }
                    continue;
                }
                // Empty slots, whether never written or discarded, are handed out in ascending
                // slot order.
                if (slot.FacesDone == 0)
                {
                    // Ascending slot order keeps assignment reproducible.
                    free.Add(s);
                    continue;
                }

                // Unowned slots that still hold a cube. For ages 100 and 5, INT_MAX - 100 is
                // smaller, so the age-100 cube sorts first. Equal ages fall back to slot order.
                stale.Add((long)(int.MaxValue - slot.Age) << 32 | (uint)s);
            }

            // INT_MAX-age puts the largest age first, so the list reads oldest-first.
            stale.Sort();
            offScreen.Sort();
        }
        _candidatesBuilt = true;
    }

    // ============================================================ wind presence

    internal void WindQueryIssued(int s)
    {
        // The query frame is recorded so WindQueryDue and AbandonStaleWindQuery can measure its
        // age.
        _slots[s].Wind = WindState.Pending;
        _slots[s].WindQueryFrame = _frame;
    }

    /// <summary>
    /// A query issued in frame 10 is due from frame 12, measured against the counter
    /// ChooseRefreshes advances.
    /// </summary>
    internal bool WindQueryDue(int s)
        => _slots[s].Wind == WindState.Pending && _frame - _slots[s].WindQueryFrame >= 2;

    /// <summary>
    /// Drops a wind query that has stayed open for too long, so it is asked again.
    /// </summary>
    internal void AbandonStaleWindQuery(int s)
    {
        // The test looks only at the query frame, so after 120 frames without a new query the
        // state returns to Unknown whatever it was.
        if (_frame - _slots[s].WindQueryFrame >= WindQueryGiveUpFrames) _slots[s].Wind = WindState.Unknown;
    }

    internal void SetWind(int s, bool present)
    {
        ref Slot t = ref _slots[s];
        // Turns the slot's wind state from Pending into a settled answer.
        t.Wind = present ? WindState.Present : WindState.None;
    }

    /// <summary>Whether the slot is resolved to have no wind. An unresolved slot is unknown, not none.</summary>
    internal bool WindNone(int s) => _slots[s].Wind == WindState.None;

    /// <summary>The foliage store is empty when the cube has no foliage or is resolved windless.</summary>
    internal bool FoliageStoreEmpty(int s)
        => !_slots[s].Foliage || _slots[s].Wind == WindState.None;

    /// <summary>Counts for the overlay: how many settled foliage cubes answer which way.</summary>
    internal void CountWind(out int none, out int present, out int pending)
    {
        // Counts only finished cubes with foliage. Unknown is counted together with Pending.
        none = present = pending = 0;
        for (int s = 0; s < Capacity; s++)
        {
            ref Slot t = ref _slots[s];
            if (!t.Ready || !t.Foliage) continue;
            if (t.Wind == WindState.None) none++;
            else if (t.Wind == WindState.Present) present++;
            else pending++;
        }
    }

    /// <summary>
    /// Fresh means drawn or kept within maxAgeFrames (0 means this frame only) and mapped from the
    /// cube's own origin. A redraw from a new point therefore makes the layer stale.
    /// </summary>
    internal bool EntityLayersFresh(int s, int maxAgeFrames)
    {
        ref Slot slot = ref _slots[s];
        return _frame - slot.EntityFrame <= maxAgeFrames && slot.EntityLayersMatchCube;
    }

    /// <summary>
    /// A slot refreshes every frame when interval is 1 or less, or when its layer is older than
    /// interval - 1 frames. Otherwise refreshes are staggered by slot: with interval 4, slot 2 is
    /// due when frame + 3 is a multiple of 4, at frames 1, 5, 9.
    /// </summary>
    internal bool EntityRefreshDue(int s, int interval)
        => interval <= 1 || !EntityLayersFresh(s, interval - 1) || (_frame + s + 1) % interval == 0;

    /// <summary>
    /// The layer is stamped with the cube's origin rather than the light's, so
    /// EntityLayersMatchCube holds until BeginDraw moves the cube.
    /// </summary>
    internal void EntityLayersDrawn(int s, bool any, int faces, bool isStatic, ulong signature)
    {
        ref Slot t = ref _slots[s];
        t.HasEntities = any;
        t.EntityFaces = faces;
        t.EntityFrame = _frame;
        t.EntityX = t.X; t.EntityY = t.Y; t.EntityZ = t.Z;
        t.EntityStatic = isStatic;
        t.EntitySignature = signature;
    }

    /// <summary>
    /// True when this slot's stored layer was drawn static, for exactly this
    /// signature and from exactly this cube's emitter position.
    /// </summary>
    internal bool EntityStaticValid(int s, ulong signature)
    {
        // Reuse needs all three: a static layer, a signature equal to this frame's, and an origin
        // equal to the cube's.
        ref Slot t = ref _slots[s];
        return t.EntityStatic && t.EntitySignature == signature && t.EntityLayersMatchCube;
    }

    /// <summary>Records that a stored static layer was reused this frame.</summary>
    internal void EntityStaticKept(int s)
    {
        // Stamping the frame keeps EntityLayersFresh true, and the layer is shown again.
        ref Slot t = ref _slots[s];
        t.EntityFrame = _frame;
        t.HasEntities = true;
    }

    /// <summary>True when the layer already drawn for this slot does not cover every face
    /// of <paramref name="neededFaces"/>.</summary>
    internal bool EntityFacesMissing(int s, int neededFaces) => (neededFaces & ~_slots[s].EntityFaces) != 0;

    /// <summary>
    /// Only the shown flag is cleared. Stored faces, signature and origin stay, so
    /// EntityStaticValid can still allow reuse.
    /// </summary>
    internal void HideAllEntityLayers()
    {
        for (int s = 0; s < Capacity; s++) _slots[s].HasEntities = false;
    }

    /// <summary>Hides every entity layer that is no longer fresh.</summary>
    internal void HideStaleEntityLayers(int maxAgeFrames)
    {
        // Hides by age and origin match, using the same test as EntityLayersFresh.
        for (int s = 0; s < Capacity; s++)
            if (!EntityLayersFresh(s, maxAgeFrames)) _slots[s].HasEntities = false;
    }
    /// <summary>
    /// The lights chosen by ChooseRefreshes for a redraw this frame.
    /// </summary>
    private readonly int[] _renderList = new int[ShaderPipeline.CubeSlotCapacity];
    /// <summary>
    /// Only the first entries, as many as ChooseRefreshes returned, are valid for this frame.
    /// </summary>
    internal int[] RenderList => _renderList;

    /// <summary>
    /// Length, in frames, of the distant-dirty redraw window.
    /// </summary>
    private int _dirtyInterval = 1;
    /// <summary>
    /// Per light. -1 means the light is not a candidate, and double.MaxValue marks an unfinished
    /// cube.
    /// </summary>
    private readonly double[] _score = new double[ShaderPipeline.CubeSlotCapacity];
    private readonly byte[] _reason = new byte[ShaderPipeline.CubeSlotCapacity];
    private const int WindQueryGiveUpFrames = 120;
    /// <summary>
    /// Drift below this distance, 0.003, does not count as movement.
    /// </summary>
    private const double RefreshMoveDist = 0.003;
    private const double RefreshMoveDistSq = RefreshMoveDist * RefreshMoveDist;
    /// <summary>
    /// Fresh draws into the coarsest tier are limited by farFreshPerFrame.
    /// </summary>
    private const int FarTier = TierCount - 1;
    /// <summary>
    /// Redraws a distant dirty cube may take within one dirty window.
    /// </summary>
    private const int DistantDirtyBurst = 2;
    /// <summary>
    /// Values of _reason. 0 means no reason.
    /// </summary>
    private const byte ReasonFresh = 1, ReasonMove = 2, ReasonDirty = 3;

    /// <summary>
    /// Picks which lights may repaint their render slot this frame, within the caller's
    /// caps, and writes them into <see cref="RenderList"/>. Returns how many were chosen.
    /// </summary>
    /// <remarks>
    /// A slot without a finished cube outranks everything. Beyond that the score prefers
    /// the light with the most movement behind it, then dirty cubes, and breaks ties on
    /// how long the cube has stood. Fluid lights with foliage are chosen on their own
    /// interval outside the budget.
    /// </remarks>
    internal int ChooseRefreshes(ShadowLight[] lights, int count, int budget, int fluidInterval,
        int worldCap, int distantDirtyInterval, int farFreshPerFrame)
    {
        // Every cap is raised to at least 1, and budget is at most Capacity, so each call can
        // choose at least one light.
        budget = Math.Clamp(budget, 1, Math.Max(1, Capacity));
        fluidInterval = Math.Max(1, fluidInterval);
        worldCap = Math.Max(1, worldCap);
        _dirtyInterval = Math.Max(1, distantDirtyInterval);
        farFreshPerFrame = Math.Max(1, farFreshPerFrame);
        // Advancing here before any selection makes every frame-based test below, and BeginDraw's
        // window, use the new frame.
        _frame++;

        int chosen = 0, worldRedraws = 0, freshFar = 0;
        RdFresh = RdFluid = RdMove = RdDirty = 0;
        for (int i = 0; i < count; i++) { _score[i] = -1; _reason[i] = 0; }
        for (int light = 0; light < count; light++)
        {
            int s = _renderSlot[light];
            // Lights with no render slot or not visible are never redrawn.
            if (s < 0 || !_visible[light]) continue;
            ref Slot slot = ref _slots[s];
            // An unfinished cube outranks any score and is redrawn whether or not it moved.
            if (!slot.Ready) { _score[light] = double.MaxValue; _reason[light] = ReasonFresh; continue; }

            ref ShadowLight l = ref lights[light];
            double moveSq = slot.DriftSq(in l);
            // Only movable lights count as moved, and only beyond 0.003.
            bool moved = l.IsMovable && moveSq > RefreshMoveDistSq;

            // Fluid lights whose cube has foliage in wind redraw on their own interval.
            if (_fluid[light] && slot.Foliage && slot.Wind != WindState.None)
            {
                // A dirty, unmoved fluid light takes a world redraw and waits when worldCap is
                // used up. Dirty redraws in the ranking below share that cap.
                if (slot.DirtyFrames > 0 && !moved)
                {
                    if (worldRedraws < worldCap)
                    {
                        worldRedraws++;
                        _renderList[chosen++] = light;
                        RdFluid++;
                    }
                }
                else if (moved || fluidInterval <= 1 || (_frame + s) % fluidInterval == 0)
                {
                    _renderList[chosen++] = light;
                    RdFluid++;
                }
                continue;
            }

            // A clean cube that has not moved is never redrawn here.
            if (slot.DirtyFrames <= 0 && !moved)
            {
                continue;
            }
            // A distant dirty cube that has used its burst within the current window
            // waits for the window to end.
            if (!moved && _slotTier[s] > 0 && slot.DirtyWindowStart > 0
                && _frame + 1 - slot.DirtyWindowStart < _dirtyInterval
                && slot.DirtyWindowDraws >= DistantDirtyBurst) continue;

            // Drift 0.2 on a dirty cube aged 50 scores 200 + 500 + 5 = 705. Age is capped at
            // 10000, so it adds at most 1000.
            _score[light] = Math.Sqrt(moveSq) * 1000 + (slot.DirtyFrames > 0 ? 500 : 0) + Math.Min(slot.Age, 10000) * 0.1;
            _reason[light] = moved ? ReasonMove : ReasonDirty;
        }

        // Each pass scans every light and takes the highest score left. The strict > gives ties to
        // the lowest light index.
        for (int i = 0; i < budget; i++)
        {
            int best = -1; double bestScore = 0;
            for (int light = 0; light < count; light++)
            {
                if (_score[light] < 0) continue;
                bool fresh = _reason[light] == ReasonFresh;
                // Dirty redraws stop once worldCap is reached, including those spent on fluid
                // lights above.
                if (_reason[light] == ReasonDirty && worldRedraws >= worldCap) continue;
                // Fresh draws into the far tier stop at farFreshPerFrame. Fresh draws into other
                // tiers have no cap.
                if (fresh && freshFar >= farFreshPerFrame && _slotTier[_renderSlot[light]] == FarTier) continue;
                if (best < 0 || _score[light] > bestScore) { best = light; bestScore = _score[light]; }
            }
            if (best < 0) break;
            // A score of -1 keeps the light from being chosen again.
            _renderList[chosen++] = best; _score[best] = -1;
            if (_reason[best] == ReasonFresh)
            {
                RdFresh++; if (_slotTier[_renderSlot[best]] == FarTier) freshFar++;
            }
            else
            {
                if (_reason[best] == ReasonMove) RdMove++;
                else
                {
                    RdDirty++; worldRedraws++;
                }
            }
        }
        return chosen;
    }

    /// <summary>
    /// True only for a finished, clean cube whose origin is within 0.001 of the light.
    /// </summary>
    internal bool GeometryUnchanged(int s, in ShadowLight light)
        => _slots[s].Ready && _slots[s].DirtyFrames <= 0 && _slots[s].DriftSq(in light) < SamePointSq;

    /// <summary>
    /// The faces a solid pass should draw this frame: the faces dirtied by a change when
    /// the cube is finished and has not moved, otherwise every face.
    /// </summary>
    internal int SolidFacesToDraw(int s, in ShadowLight light)
    {
        // An unfinished or moved cube must redraw all faces, since nothing it stores is valid for
        // the new point.
        ref Slot t = ref _slots[s];
        if (!t.Ready || t.DriftSq(in light) >= SamePointSq) return CubeGeometry.AllFaces;
        // A clean cube asked to redraw also gets every face.
        return t.DirtyFrames > 0 && t.DirtyFaces != 0 ? t.DirtyFaces : CubeGeometry.AllFaces;
    }

    /// <summary>
    /// Prepares a slot for a redraw from the light's current position.
    /// </summary>
    internal void BeginDraw(int s, in ShadowLight light)
    {
        // Rewrites the slot for a draw from the light's current position. FacesDone stays 0 until
        // EndDraw.
        ref Slot t = ref _slots[s];
        // An unfinished slot, or one drawn from another point, drops its fade source.
        if (!t.Ready || t.DriftSq(in light) >= SamePointSq) t.FadeSource = 0;
        // A full draw resolves any owed redraws, so the dirty state and its window start over.
        if (!t.Ready)
        {
            t.DirtyFrames = 0;
            t.DirtyFaces = 0;
            t.DirtyWindowStart = 0;
            t.DirtyWindowDraws = 0;
        }
        else if (t.DirtyFrames > 0)
        {
            // Each draw pays one owed redraw. The dirty faces are cleared only when none remain,
            // so faces unioned from several changes stay until the last redraw.
            t.DirtyFrames--;
            if (t.DirtyFrames == 0) t.DirtyFaces = 0;
            // Opens a new window when there is none or the old one has run _dirtyInterval frames.
            // Since _frame was already advanced, start = _frame + 1 lines up with ChooseRefreshes'
            // test.
            if (t.DirtyWindowStart == 0 || _frame + 1 - t.DirtyWindowStart >= _dirtyInterval)
            {
                t.DirtyWindowStart = _frame + 1;
                t.DirtyWindowDraws = 0;
            }
            t.DirtyWindowDraws++;
        }
        // Until EndDraw the slot is not ready, so ChooseRefreshes treats it as fresh and matching
        // still finds it by its new origin.
        t.FacesDone = 0;
        // Later drift, matching and the entity origin test are all measured from this new origin.
        t.X = light.WorldX; t.Y = light.WorldY; t.Z = light.WorldZ;
        t.Range = light.Range; t.Bright = light.Bright; t.Placed = light.Placed;
    }

    internal void EndDraw(int s, bool foliage)
    {
        // The cube becomes whole at once, and its age restarts at 0, which sends it to the back of
        // the stale order.
        _slots[s].FacesDone = CubeGeometry.Count;
        _slots[s].Age = 0;
        _slots[s].Foliage = foliage;
    }

    /// <summary>
    /// Marks every stored cube within range of the changed box as dirty for at least
    /// <paramref name="redraws"/> redraws, and records which of its faces the box touches.
    /// Returns how many cubes were marked.
    /// </summary>
    internal int MarkGeometryChanged(in ChangeBox box, int redraws)
    {
        // Only finished cubes are marked. A cube being drawn picks up the change anyway when its
        // draw finishes.
        int marked = 0;
        for (int s = 0; s < Capacity; s++)
        {
            ref Slot slot = ref _slots[s];
            if (!slot.Ready) continue;
            // The reach test is squared.
            if (box.DistanceSq(slot.X, slot.Y, slot.Z) > (double)slot.Range * slot.Range) continue;
            // Takes the larger of the two counts, so repeated changes do not pile up redraws.
            if (slot.DirtyFrames < redraws) slot.DirtyFrames = redraws;
            // Where the change reaches the cube's faces; none found means every face.
            int touched = CubeGeometry.FacesTouchedByBox(
                box.MinX - slot.X, box.MaxX - slot.X,
                box.MinY - slot.Y, box.MaxY - slot.Y,
                box.MinZ - slot.Z, box.MaxZ - slot.Z);
            // The box is moved into the cube's local coordinates before the face test.
            slot.DirtyFaces |= touched != 0 ? touched : CubeGeometry.AllFaces;
            marked++;
        }
        return marked;
    }

    /// <summary>
    /// Checks the invariants the slot table depends on - a light never samples a cube
    /// drawn for another light, and no two lights were handed the same slot - and
    /// reports every violation found, up to <paramref name="max"/>.
    /// </summary>
    internal void Verify(ShadowLight[] lights, int count, CubeTextures targets,
        List<string> problems, int max)
    {
        // A tier's layer count must be its slot count.
        for (int tier = 0; tier < TierCount; tier++)
        {
            // The table's slot count per tier, to be compared with the layers the texture array
            // holds.
            int inTable = _tierStart[tier + 1] - _tierStart[tier];
            if (inTable != targets.SlotCount(tier) && problems.Count < max)
                problems.Add($"tier {tier}: {inTable} slots in the table, {targets.SlotCount(tier)} in its array");
        }

        for (int light = 0; light < count && problems.Count < max; light++)
        {
            int sampled = LightSlot[light];
            int rendered = _renderSlot[light];
            // Out-of-range indices are reported and the light's other checks skipped, since they
            // would index past the table.
            if (sampled >= Capacity || rendered >= Capacity)
            {
                problems.Add($"light {light}: slot {sampled} / render {rendered} past capacity {Capacity}");
                continue;
            }

            // A light that samples nothing must not render anywhere.
            if (sampled < 0)
            {
                if (rendered >= 0) problems.Add($"light {light}: renders into slot {rendered} but samples nothing");
                continue;
            }

            ref Slot s = ref _slots[sampled];
            // The sampled slot must be owned by the light sampling it.
            if (s.Owner != light)
                problems.Add($"light {light}: samples slot {sampled}, which is owned by light {s.Owner}");
            // During a migration the render slot must be owned by the same light, and the old cube
            // must be finished.
            if (rendered >= 0 && rendered != sampled)
            {
                if (_slots[rendered].Owner != light)
                    problems.Add($"light {light}: renders into slot {rendered}, which is owned by light {_slots[rendered].Owner}");
                if (!s.Ready) problems.Add($"light {light}: migrates into slot {rendered} while sampling the unfinished slot {sampled}");
            }

            if (s.Ready)
            {
                // A fade source must be another slot, claimed by the same light, finished and from
                // the same point.
                if (s.FadeSource > 0)
                {
                    int old = s.FadeSource - 1;
                    if (old >= Capacity || old == sampled) problems.Add($"light {light}: slot {sampled} fades from slot {old}");
                    else if (_slots[old].Owner != light) problems.Add($"light {light}: fades from slot {old}, which is owned by light {_slots[old].Owner}");
                    else if (!_slots[old].Ready || !SameOrigin(in _slots[old], in s))
                        problems.Add($"light {light}: fades from slot {old}, which is not a finished cube from the same point");
                }
                ref ShadowLight l = ref lights[light];
                // Uses the same kind, range and distance test as matching, so a cube that drifted
                // 1 or more from its light is reported.
                if (!SameLight(in s, in l, out _))
                    problems.Add($"light {light} ({(l.Placed ? "placed" : "carried")} at {l.WorldX:F1},{l.WorldY:F1},{l.WorldZ:F1} reach {l.Range:F1}) " +
                        $"samples slot {sampled} drawn for a {(s.Placed ? "placed" : "carried")} light at {s.X:F1},{s.Y:F1},{s.Z:F1} reach {s.Range:F1}");
            }
        }
    }

}
