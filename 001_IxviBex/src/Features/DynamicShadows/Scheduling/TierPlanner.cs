/*
 * Turns the config into three tier sizes and slot counts and waits until a changed layout has held
 * for 500 ms before committing it. It then resets the slot table whenever the texture arrays were
 * rebuilt. Each frame it gives every visible light a tier from its camera distance and its rank in
 * the list, with the boundaries leaning toward the light's current tier. ShadowSlots.Assign reads
 * that tier next.
 */
using IxviBex.Features.DynamicShadows.Casting;
using static IxviBex.Features.DynamicShadows.Casting.CubeTextures;

namespace IxviBex.Features.DynamicShadows.Scheduling;

/// <summary>
/// Owns the cubemap tier configuration: the array sizes, their slot counts, the resize
/// damping around them, and the boundary decisions that place lights into tiers.
/// </summary>
/// <remarks>
/// <para>
/// A tier resize drops every stored cube in the arrays, so reconfiguring on a slider
/// tick would flush the world on every intermediate value. A changed configuration is
/// applied only once it has stayed unchanged for SettleMs, so flicking a slider pays
/// for its resting place instead of reallocating on every tick of the passage.
/// </para>
/// <para>
/// Tier boundaries carry hysteresis anchored on the tier a light currently stands in,
/// so a light near a boundary does not flip between tiers every frame.
/// </para>
/// </remarks>
internal sealed class TierPlanner
{
    internal static readonly int[] NoSlots = new int[TierCount];

    /// <summary>How long a changed layout must stay unchanged before it is applied.</summary>
    private const long SettleMs = 500L;

    /// <summary>Distance a light must pass a tier's distance boundary by before it changes tier.</summary>
    private const double DistanceHysteresis = 2d;

    /// <summary>Ranks a light must pass a tier's slot boundary by before it changes tier.</summary>
    private const int RankHysteresis = 2;

    /// <summary>
    /// The layout the config last described, the layout it has described since that last
    /// changed, and the one committed to the arrays.
    /// </summary>
    private readonly Layout _wanted = new();
    private readonly Layout _pending = new();
    private readonly Layout _applied = new();

    /// <summary>
    /// Tick count at which _pending last changed. The settle window runs from here.
    /// </summary>
    private long _pendingSinceMs;

    /// <summary>
    /// What each tier's slot array was actually allocated with, which can fall
    /// short of <see cref="_applied"/> when an allocation fails.
    /// </summary>
    private readonly int[] _actualSlots = new int[TierCount];

    /// <summary>
    /// Applies <paramref name="cfg"/> to the cubemap targets. A changed layout waits
    /// until it has been stable for SettleMs, except before the targets are first
    /// allocated. Callers draw only when the return is true.
    /// </summary>
    internal bool Apply(DynamicShadowsConfig cfg, int maxLights, bool entityLayers,
        CubeTextures targets, ShadowSlots slots, out bool rebuilt)
    {
        // maxLights must be at least 1, or Math.Clamp throws. With 16 lights and settings of 4 and
        // 6, the tiers get 4, 6 and 6 slots. A near setting of 20 leaves 16, 0 and 0.
        int near = Math.Clamp(cfg.NearTierLights, 1, maxLights);
        int mid = Math.Clamp(cfg.MidTierLights, 0, maxLights - near);
        _wanted.Sizes[0] = cfg.Resolution; _wanted.Slots[0] = near;
        // Each coarser tier halves the resolution. Resolution 512 gives 512, 256 and 128.
        _wanted.Sizes[1] = cfg.Resolution / 2; _wanted.Slots[1] = mid;
        _wanted.Sizes[2] = cfg.Resolution / 4; _wanted.Slots[2] = maxLights - near - mid;
        _wanted.EntityLayers = entityLayers;

        // A monotonic millisecond count, so changes to the wall clock do not disturb the window.
        long now = Environment.TickCount64;
        // Any difference from the last desired state restarts the window, which
        // is what only resizes once the boundary comes to rest instead of on
        // every tick of the drag.
        if (!_pending.Matches(_wanted))
        {
            // Slider ticks at 0, 200 and 400 ms each restart the window. If nothing changes after
            // 400 ms, the layout is applied at 900 ms.
            _pending.CopyFrom(_wanted);
            _pendingSinceMs = now;
        }
        // Before the first allocation there is nothing to resize, so there is
        // nothing to steady.
        if (!targets.Allocated || now - _pendingSinceMs >= SettleMs)
            _applied.CopyFrom(_pending);

        // A false return means the arrays are not ready and nothing is drawn this frame.
        if (!targets.EnsureTiers(_applied.Sizes, _applied.Slots, _applied.EntityLayers, out rebuilt))
            return false;

        if (rebuilt)
        {
            // Only the slots the arrays actually hold are usable.
            for (int t = 0; t < TierCount; t++) _actualSlots[t] = targets.SlotCount(t);
            // Reset clears every stored cube, so after a rebuild all lights allocate afresh.
            slots.Reset(_actualSlots);
        }
        return true;
    }

    /// <summary>
    /// Records each visible light's tier for this frame. A light's tier is the coarser of
    /// the tier its distance from the camera allows and the tier its rank in the light
    /// list allows, stepped down past tiers that have no slots. Both boundaries lean
    /// toward the tier the light currently stands in. Invisible lights keep the tier of
    /// the cube they were last drawn into.
    /// </summary>
    internal void AssignTiers(ShadowLight[] lights, int count,
        double px, double py, double pz,
        int nearDistance, int midDistance,
        CubeTextures targets, ShadowSlots slots)
    {
        int nearTierSlots = targets.SlotCount(0);
        int midTierSlots = targets.SlotCount(1);
        // Counts only visible lights, in list order.
        int rank = 0;

        for (int i = 0; i < count; i++)
        {
            ref ShadowLight l = ref lights[i];
            // The tier the light's most recently sampled cube sits in, or -1. The hysteresis is
            // measured from it.
            int oldTier = slots.CurrentTier(in l);
            // Invisible lights keep the tier of their stored cube, or -1 when they have none.
            if (!slots.IsVisible(i)) { slots.SetTier(i, oldTier); continue; }

            double dx = l.WorldX - px, dy = l.WorldY - py, dz = l.WorldZ - pz;
            double dist = Math.Sqrt(dx * dx + dy * dy + dz * dz);

            // With nearDistance 16, a light already in tier 0 stays there out to 18, while a light
            // in a coarser tier must come within 14.
            int byDistance = dist <= Lean(nearDistance, 0, oldTier, DistanceHysteresis) ? 0
                : dist <= Lean(midDistance, 1, oldTier, DistanceHysteresis) ? 1 : 2;
            // With 4 near slots, a light in tier 0 stays there through rank 5, while one in tier 2
            // needs rank 0 or 1.
            int byRank = rank < Lean(nearTierSlots, 0, oldTier, RankHysteresis) ? 0
                : rank < Lean(nearTierSlots + midTierSlots, 1, oldTier, RankHysteresis) ? 1 : 2;
            rank++;

            // The coarser of the two tiers wins. Stepping down past empty tiers can still end in
            // tier 0, which always has at least 1 slot in the config.
            int tier = Math.Max(byDistance, byRank);
            while (tier > 0 && targets.SlotCount(tier) == 0) tier--;
            slots.SetTier(i, tier);
        }
    }

    /// <summary>
    /// Moves a boundary between <paramref name="finerTier"/> and the next tier toward the
    /// light's current tier: inward when it stands in a coarser tier, outward when it
    /// stands in this one or a finer one, unchanged when it has no tier yet.
    /// </summary>
    private static double Lean(double boundary, int finerTier, int current, double lean)
    {
        // Without a current tier the boundary is used as it is.
        if (current < 0) return boundary;
        // A coarser current tier pulls the boundary in, so the light must come further inside to
        // move finer. Otherwise it pushes the boundary out, so the light must go further out to
        // move coarser.
        return current > finerTier ? boundary - lean : boundary + lean;
    }

    private sealed class Layout
    {
        internal readonly int[] Sizes = new int[TierCount];
        internal readonly int[] Slots = new int[TierCount];
        internal bool EntityLayers;

        /// <summary>
        /// Every tier's size and slot count and the entity-layer flag must all agree.
        /// </summary>
        internal bool Matches(Layout o)
        {
            if (EntityLayers != o.EntityLayers) return false;
            for (int t = 0; t < TierCount; t++)
                if (Sizes[t] != o.Sizes[t] || Slots[t] != o.Slots[t]) return false;
            return true;
        }

        /// <summary>
        /// Copies the values, so the three layouts never share arrays.
        /// </summary>
        internal void CopyFrom(Layout o)
        {
            Array.Copy(o.Sizes, Sizes, TierCount);
            Array.Copy(o.Slots, Slots, TierCount);
            EntityLayers = o.EntityLayers;
        }
    }
}
