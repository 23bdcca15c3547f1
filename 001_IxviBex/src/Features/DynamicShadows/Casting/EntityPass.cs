/*
 * Each frame, Render filters the visible lights down to those that hold a ready slot whose tier
 * has entity layers. It records the cube faces each of them needs and grows one world-space hull
 * around their ranges. A single Gather over that hull feeds the caster. Each chosen light then
 * runs Select and either records an empty draw, keeps its static layer, keeps its layers until the
 * refresh clock fires, or redraws through DrawLight. Begin runs at most once, before the first
 * redraw, and the finally block pairs it with End even when a draw throws.
 */
using System;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;
using IxviBex.Features.DynamicShadows.Scheduling;

namespace IxviBex.Features.DynamicShadows.Casting
{
    // Entity-proxy pass: for each visible light with entity layers, selects the
    // nearby casters (bodies, players, dropped items) and redraws the light's
    // entity layers only when the selection changed, a player is near, the
    // refresh interval has elapsed or needed faces are missing.
    internal sealed class EntityPass
    {
        // Upper bound for the configured entity and dropped-item caster counts.
        private const int MaxCastersPerLight = 64;

        /// <summary>
        /// Gather fills it, Select reads the gathered set once per light, and its LightsStatic,
        /// LightsAtPlayerRate and LightsKept counters are bumped here.
        /// </summary>
        private readonly EntityCaster _caster;

        // Scratch for the per-frame render list: selected light indices and the
        // cube faces each of them needs.
        private readonly int[] _sel;
        private readonly int[] _selFaces;

        public EntityPass(EntityCaster caster)
        {
            _caster = caster;
            _sel = new int[384];
            _selFaces = new int[384];
        }

        internal void Render(ClientMain game, Vec3d camPos, ShadowLight[] lights, int count,
            DynamicShadowsConfig cfg, bool entityLayers, int interval,
            ShadowSlots slots, CubeTextures targets, ProjectionMask faceMask)
        {
            // Clamping to count caps the selection at the lights actually passed in. For example,
            // EntityLightCount 10 with count 4 gives 4, and a negative setting gives 0, which
            // hides every entity layer below.
            int lightCount = Math.Clamp(cfg.EntityLightCount, 0, count);
            if (!entityLayers || lightCount <= 0 || !_caster.Ready || !targets.AnyEntityLayers)
            {
                slots.HideAllEntityLayers();
                return;
            }

            // This runs before selection, so layers of lights that are not picked this frame can
            // be hidden by the slots' own staleness rule, which is passed interval - 1.
            slots.HideStaleEntityLayers(interval - 1);

            // Hull over the selected lights' boxes, used for the caster gather.
            int selected = 0;
            double minPX = double.MaxValue, minPY = double.MaxValue, minPZ = double.MaxValue;
            double maxPX = double.MinValue, maxPY = double.MinValue, maxPZ = double.MinValue;
            // Lights are taken in array order until lightCount qualify. With lightCount 2, the
            // first two visible, ready, entity-capable lights win and later ones get no entity
            // pass this frame.
            for (int i = 0; i < count && selected < lightCount; i++)
            {
                if (!slots.IsVisible(i)) continue;
                int s = slots.LightSlot[i];
                if (s < 0 || !slots.Ready(s)) continue;
                if (!targets.HasEntityLayers(slots.TierOf(s))) continue;

                ref readonly ShadowLight lt = ref lights[i];
                ref var sl = ref slots[s];
                // Which faces the box can shade. No face proven needed falls back
                // to all six.
                int boxFaces = faceMask.NeededFaces(sl.X, sl.Y, sl.Z, sl.Range);
                if (boxFaces == 0) boxFaces = 0b11_1111;
                _sel[selected] = i;
                _selFaces[selected] = boxFaces;
                selected++;
                // The hull uses the light's world position and range, while the face mask uses the
                // slot's X, Y, Z and Range. For example, a light at x 100 with range 8 widens the
                // hull to at least 92..108 on x.
                if (lt.WorldX - lt.Range < minPX) minPX = lt.WorldX - lt.Range;
                if (lt.WorldX + lt.Range > maxPX) maxPX = lt.WorldX + lt.Range;
                if (lt.WorldY - lt.Range < minPY) minPY = lt.WorldY - lt.Range;
                if (lt.WorldY + lt.Range > maxPY) maxPY = lt.WorldY + lt.Range;
                if (lt.WorldZ - lt.Range < minPZ) minPZ = lt.WorldZ - lt.Range;
                if (lt.WorldZ + lt.Range > maxPZ) maxPZ = lt.WorldZ + lt.Range;
            }

            // Nothing selected: skip the gather entirely; the layers stay hidden and
            // refresh on their normal clock once a light qualifies again.
            if (selected == 0) return;

            // One gather over the chosen hull for all caster kinds.
            _caster.Gather(game, cfg.EntityShadows, cfg.PlayerShadows, cfg.ItemShadows,
                cfg.PlayerFullRateRadius, minPX, minPY, minPZ, maxPX, maxPY, maxPZ);

            // Bodies are clamped to at least 1 while items may be 0, so a configured body count of
            // 0 still allows one body per light; both are capped at 64.
            int maxBodies = Math.Clamp(cfg.EntityShadowCount, 1, MaxCastersPerLight);
            int maxItems = Math.Clamp(cfg.DroppedItemShadowCount, 0, MaxCastersPerLight);

            bool begun = false;
            try
            {
                for (int n = 0; n < selected; n++)
                {
                    int index = _sel[n];
                    int sl = slots.LightSlot[index];
                    int drawnFaces = _selFaces[n];
                    ref readonly ShadowLight lt = ref lights[index];

                    // No casters for this light: record an empty draw and move on.
                    ulong signature;
                    // Select returns how many casters it chose and a signature of that selection.
                    // A zero count means nothing to draw, so the draw is recorded as unchanged
                    // with no static signature.
                    if (_caster.Select(in lt, maxBodies, maxItems, out signature) == 0)
                    {
                        slots.EntityLayersDrawn(sl, false, drawnFaces, false, 0);
                        continue;
                    }

                    // A selection without bodies is static; if the retained static
                    // layer still matches its signature and covers the needed faces,
                    // keep it.
                    bool staticAlone = _caster.SelectedBodies == 0;
                    // Both checks must pass: a matching signature whose needed faces were never
                    // drawn still falls through to the refresh gate and a possible redraw.
                    if (staticAlone && slots.EntityStaticValid(sl, signature)
                        && !slots.EntityFacesMissing(sl, drawnFaces))
                    {
                        slots.EntityStaticKept(sl);
                        _caster.LightsStatic++;
                        continue;
                    }

                    // Refresh-clock gate: a nearby player keeps the light current
                    // every frame; otherwise the light refreshes on its interval or
                    // when needed faces are missing.
                    bool nearPlayer = _caster.AnyPlayerNear(in lt);
                    if (nearPlayer) _caster.LightsAtPlayerRate++;
                    // The faces check lets a light redraw before its interval is up when the view
                    // now needs faces it has not drawn.
                    if (!nearPlayer && !slots.EntityRefreshDue(sl, interval)
                        && !slots.EntityFacesMissing(sl, drawnFaces))
                    { _caster.LightsKept++; continue; }

                    // Begin the caster batch only once a light actually draws.
                    if (!begun)
                    {
                        begun = true;
                        _caster.Begin(game, camPos);
                    }

                    ref var slot = ref slots[sl];
                    // DrawLight returns whether the layer contents changed and writes
                    // EntityFacesClear through the ref, so the update lands in the slot itself.
                    bool changed = _caster.DrawLight(targets, slots.TierOf(sl), slots.LocalLayer(sl),
                        slot.X, slot.Y, slot.Z, slot.Range, slot.Placed, drawnFaces,
                        ref slot.EntityFacesClear);

                    // Only the static component is cached, with the signature of the
                    // static set those faces carry.
                    bool staticChanged = staticAlone && changed;
                    // When bodies were drawn, staticChanged is false and 0 is passed as the
                    // signature, so only static-only redraws update the cached static signature.
                    slots.EntityLayersDrawn(sl, changed, drawnFaces, staticChanged,
                        staticChanged ? signature : 0);
                }
            }
            finally
            {
                if (begun) _caster.End();
            }
        }
    }
}
