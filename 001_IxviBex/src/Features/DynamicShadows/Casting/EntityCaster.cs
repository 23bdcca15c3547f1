/*
 * Renders shadows for animated bodies, their held items and dropped stacks into per-light cube
 * shadow maps. Gather runs once per frame and collects candidate bodies and drops inside a
 * bounding box. Then, for each light, Select picks the nearest ones within budget, and DrawLight
 * poses them lazily and draws each into the cube faces its bounding sphere touches. Begin must
 * come before any DrawLight and End after the last one: Begin saves GL state, binds the shader and
 * pushes the model-view matrix, and End undoes each of these. Posed bodies and captured item
 * matrices persist in shared arrays until the next Gather resets them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using OpenTK.Graphics.OpenGL;
using IxviBex.Core;
using IxviBex.Features.DynamicShadows.Engine;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;
using Vintagestory.GameContent;

namespace IxviBex.Features.DynamicShadows.Casting;

/// <summary>
/// Animated actors cast on the six cube shadow maps through the game's own shape renderers: each is drawn
/// once for every cube face its bounding sphere touches, into the cube for its tier. Held items and dropped
/// stacks are drawn as well, each meshed by the renderer the game itself uses and carried to the face by its
/// own posed model matrix.
/// </summary>
/// <remarks>Owned by <see cref="ShadowCasterSystem"/>.</remarks>
internal sealed class EntityCaster : IDisposable
{
    private const string ShaderName = "dynshadowentity";

    // Item value of a drop that has not been posed yet.
    private const int Unposed = -1;

    // Held in the same slot of Drop for a stack whose mesh never came back, so it is not retried.
    private const int NoMesh = -2;

    // Horizontal distance within which a body is taken as the carrier of a movable light.
    private const double CarrierExcludeDist = 0.7;

    // Vertical band around a movable light in which a nearby dropped stack counts as carried.
    private const double DropCarrierBelow = 2.5;
    /// <summary>
    /// A drop counts as carried when its vertical offset from the light lies strictly between -2.5
    /// and +0.5.
    /// </summary>
    private const double DropCarrierAbove = 0.5;

    // Space kept around a body, past its own bounding sphere.
    private const double BodyCullMargin = 1.5;
    /// <summary>
    /// Radius used when an entity has no selection box; the sphere centre is then taken one block
    /// above the feet.
    /// </summary>
    private const double BodyCullFallbackRadius = 2;

    // Where the stack's own geometry sits above its entity position.
    private const double DropCullLift = 0.25;
    /// <summary>
    /// Radius of the fixed culling sphere around a drop, centred DropCullLift above its position.
    /// </summary>
    private const double DropCullRadius = 1;

    // Sixty-fourths of a metre.
    private const double SignaturePosScale = 64;
    /// <summary>
    /// Extra reach added to a light's range in AnyPlayerNear, so a player just outside the range
    /// still counts.
    /// </summary>
    private const double PlayerMargin = 2;

    private readonly ICoreClientAPI _capi;
    /// <summary>
    /// Builds the per-face view matrices that DrawLight loads before drawing each face.
    /// </summary>
    private readonly CubeGeometry _faces = new();
    /// <summary>
    /// Saves GL state in Begin and restores it in End, so the shadow pass leaves the normal render
    /// state untouched.
    /// </summary>
    private readonly GlStateGuard _guard = new();
    /// <summary>
    /// Projection and view are built in double precision; the float arrays below are copies for
    /// shader uniforms and item multiplies.
    /// </summary>
    private readonly double[] _proj = Mat4d.Create();
    private readonly double[] _viewRel = Mat4d.Create();
    private readonly float[] _projFloats = new float[16];
    private readonly float[] _viewFloats = new float[16];
    private readonly float[] _itemMv = new float[16];
    private readonly Matrixf _heldMat = new();
    /// <summary>
    /// Created once in the constructor, so every held-item capture installs the same delegate
    /// instance.
    /// </summary>
    private readonly HeldItemCapturePatch.Sink _heldSink;

    private ShaderProgram? _shader;
    private BoneAtlasUbo? _bones;
    private ClientMain? _game;
    private Vec3d? _camPos;
    /// <summary>
    /// Buffers that double when full and are reused across frames; the counts below mark how much
    /// of each is live.
    /// </summary>
    private Candidate[] _candidates = new Candidate[32];
    private Drop[] _drops = new Drop[32];
    /// <summary>
    /// Flat list of item meshes with model matrices; each body's held items form a contiguous run
    /// starting at HeldFirst.
    /// </summary>
    private ItemDraw[] _items = new ItemDraw[16];
    private int _candidateCount;
    private int _dropCount;
    private int _itemCount;
    private long _selfId;
    /// <summary>
    /// Set in Gather; PoseBody only captures held items when this is true.
    /// </summary>
    private bool _castHeld;

    // Which body each captured held item belongs to.
    private int _captureTarget;

    // Cell and stack pairs already gathered, so each stack kind is cast once per cell.
    private readonly HashSet<(long Cell, int StackRel)> _dropCells = new();

    // The nearest bodies and drops for the current light, nearest first.
    private readonly List<int> _casters = new();
    private readonly List<double> _casterDist = new();
    private readonly List<int> _casterFaces = new();
    private readonly List<int> _dropSel = new();
    private readonly List<double> _dropDist = new();
    private readonly List<int> _dropFaces = new();
    /// <summary>
    /// Positions of the local player and of players within the full-rate radius of the eye, checked
    /// by AnyPlayerNear.
    /// </summary>
    private readonly List<(double X, double Y, double Z)> _players = new();

    // Diagnostics.
    internal int EntityDraws;
    internal int ItemDraws;
    internal int ItemPoses;
    internal int BoneUploads;
    internal double CaptureMs;

    internal int LightsDrawn;
    internal int LightsKept;
    internal int LightsAtPlayerRate;
    internal int LightsStatic;

    internal EntityCaster(ICoreClientAPI capi)
    {
        _capi = capi;
        _heldSink = OnHeldItem;
    }

    /// <summary>
    /// Zeroes every diagnostic counter, including CaptureMs.
    /// </summary>
    internal void ClearProfile()
    {
        EntityDraws = LightsDrawn = LightsKept = 0;
        LightsAtPlayerRate = LightsStatic = BoneUploads = 0;
        ItemDraws = ItemPoses = 0;
        CaptureMs = 0;
    }

    /// <summary>
    /// Both the compiled shader and working entity access are needed before any drawing.
    /// </summary>
    internal bool Ready => _shader is not null && EngineAccess.EntitiesOk;

    internal static bool ItemsAvailable =>
        EngineCompat.IsAvailable(ModFeature.ShadowHeldItems)
        || EngineCompat.IsAvailable(ModFeature.ShadowDroppedItems);

    /// <summary>
    /// Any earlier shader and its buffers are released first. The new shader is kept even when
    /// entity access fails; Ready then stays false.
    /// </summary>
    internal bool Reload()
    {
        ReleaseShader();
        var shader = CasterProgram.Compile(_capi, ShaderName);
        if (shader is null)
        {
            return false;
        }

        // Sized for the maximum bone count at one 4x4 float matrix each: 16 floats of 4 bytes per
        // bone.
        _bones = new BoneAtlasUbo(shader.ProgramId, "Animation",
            GlobalConstants.MaxAnimatedElements * 16 * 4);
        shader.UBOs["Animation"] = _bones;
        _shader = shader;
        return EngineAccess.EnsureEntities(_capi.Logger);
    }

    internal void Begin(ClientMain game, Vec3d camPos)
    {
        _game = game;
        _camPos = camPos;

        // Only the first entity atlas page is bound, to texture unit 0.
        int entityTex = game.EntityAtlasManager.AtlasTextures[0].TextureId;

        if (game.EntityPlayer is not null)
        {
            // Flags the local player's model as being drawn for shadows during this pass; End
            // clears the flag.
            game.EntityPlayer.selfNowShadowPass = true;
        }

        // Prepares the bone buffer for the number of candidates gathered this frame, so Gather
        // must run before Begin.
        _bones?.BeginFrame(_candidateCount);

        long capture = Stopwatch.GetTimestamp();
        // State is captured before any GL change below; the time it takes is added to CaptureMs.
        _guard.Capture();
        CaptureMs += Stopwatch.GetElapsedTime(capture).TotalMilliseconds;

        GL.Disable(EnableCap.Blend);
        GL.Enable(EnableCap.DepthTest);
        GL.DepthMask(true);
        // Face culling is off so that back-facing polygons also write depth.
        GL.Disable(EnableCap.CullFace);
        GL.Disable(EnableCap.ScissorTest);

        _shader!.Use();
        _shader.BindTexture2D("entityTex", entityTex, 0);
        _shader.Uniform("dl_itemMode", 0);

        game.GlMatrixModeModelView();
        // Pushed here and popped in End; every face view is loaded on top of this saved matrix.
        game.GlPushMatrix();
    }

    /// <summary>
    /// Draws one light into its tier's cube layer for the faces in faceMask. facesClear is a
    /// bitmask of faces already holding an empty depth image; it is read and updated so that a face
    /// is not cleared again while it stays empty. Returns whether any caster was drawn.
    /// </summary>
    internal bool DrawLight(CubeTextures targets, int tier, int localLayer, double lx, double ly, double lz,
        float range, bool placed, int faceMask, ref int facesClear)
    {
        LightsDrawn++;

        int used = 0;

        _casterFaces.Clear();
        for (int i = 0; i < _casters.Count; i++)
        {
            ref Candidate c = ref _candidates[_casters[i]];
            // The sphere is tested relative to the light; only faces allowed by faceMask are kept,
            // and a body is posed only if it touches at least one.
            int touch = CubeGeometry.FacesTouchedBySphere(c.CX - lx, c.CY - ly, c.CZ - lz, c.Radius) & faceMask;
            _casterFaces.Add(touch);
            if (touch != 0)
            {
                PoseBody(_casters[i]);
                used |= touch;
            }
        }

        _dropFaces.Clear();
        for (int i = 0; i < _dropSel.Count; i++)
        {
            ref Drop d = ref _drops[_dropSel[i]];
            int touch = CubeGeometry.FacesTouchedBySphere(
                d.X - lx, d.Y + DropCullLift - ly, d.Z - lz, DropCullRadius) & faceMask;
            if (touch != 0)
            {
                PoseDrop(_dropSel[i]);
                // A stack whose posing failed keeps a negative Item, so its touch is zeroed and
                // DrawItems never indexes with it.
                if (d.Item < 0)
                {
                    touch = 0;
                }
            }
            _dropFaces.Add(touch);
            used |= touch;
        }

        // Nothing to draw and no face left to clear.
        if ((used | (faceMask & ~facesClear)) == 0)
        {
            return false;
        }

        ClientMain game = _game!;
        ShaderProgram shader = _shader!;
        Vec3d camPos = _camPos!;

        // The eye sits at the light, relative to the camera origin the renderer's matrices work in.
        double dx = lx - camPos.X;
        double dy = ly - camPos.Y;
        double dz = lz - camPos.Z;

        // The far plane is the light's reach.
        double near = CubeGeometry.NearPlaneFor(placed);
        // A 90 degree vertical field at aspect 1 makes each face frustum a square quarter-turn
        // wedge, so the six faces tile the full sphere.
        Mat4d.Perspective(_proj, System.Math.PI / 2.0, 1.0, near, range);
        for (int i = 0; i < 16; i++)
        {
            _projFloats[i] = (float)_proj[i];
        }
        shader.UniformMatrix("projectionMatrix", _projFloats);

        targets.BindTier(tier);

        for (int tf = 0; tf < 6; tf++)
        {
            int bit = 1 << tf;
            if ((faceMask & bit) == 0)
            {
                continue;
            }

            // An unused face is cleared once and marked empty. Later calls skip it until something
            // draws into it again.
            if ((used & bit) == 0)
            {
                if ((facesClear & bit) == 0)
                {
                    targets.AttachAndClearEntity(tier, localLayer, tf);
                    facesClear |= bit;
                }
                continue;
            }

            // The face is about to hold geometry, so it is no longer marked empty.
            facesClear &= ~bit;

            targets.AttachAndClearEntity(tier, localLayer, tf);
            _faces.BuildView(tf, dx, dy, dz, _viewRel);
            game.GlLoadMatrix(_viewRel);

            bool drewItems = false;

            for (int k = 0; k < _casters.Count; k++)
            {
                if ((_casterFaces[k] & bit) == 0)
                {
                    continue;
                }
                ref Candidate c = ref _candidates[_casters[k]];
                c.Renderer.DoRender3DOpaqueBatched(0, true);
                EntityDraws++;

                // Bodies with captured held items force the item pass for this face.
                if (c.HeldCount > 0)
                {
                    drewItems = true;
                }
            }

            // Items are drawn once any held or dropped stack touches this face.
            for (int k = 0; k < _dropFaces.Count && !drewItems; k++)
            {
                if ((_dropFaces[k] & bit) != 0)
                {
                    drewItems = true;
                }
            }

            if (drewItems)
            {
                DrawItems(shader, bit);
            }
        }

        return used != 0;
    }

    /// <summary>
    /// Shares the current face's view with the item shader. Item mode is switched on only for this
    /// pass and switched back off, so the bodies on the next face render in body mode.
    /// </summary>
    private void DrawItems(ShaderProgram s, int bit)
    {
        for (int i = 0; i < 16; i++)
        {
            // _viewRel was just built for this face by BuildView.
            _viewFloats[i] = (float)_viewRel[i];
        }
        s.Uniform("dl_itemMode", 1);

        for (int k = 0; k < _casters.Count; k++)
        {
            if ((_casterFaces[k] & bit) == 0)
            {
                continue;
            }
            ref Candidate c = ref _candidates[_casters[k]];
            for (int h = 0; h < c.HeldCount; h++)
            {
                DrawItem(s, c.HeldFirst + h);
            }
        }

        for (int k = 0; k < _dropSel.Count; k++)
        {
            if ((_dropFaces[k] & bit) != 0)
            {
                DrawItem(s, _drops[_dropSel[k]].Item);
            }
        }

        s.Uniform("dl_itemMode", 0);
    }

    /// <summary>
    /// The model-view is the face view multiplied by the item's own posed model matrix, both float
    /// arrays of 16 values.
    /// </summary>
    private void DrawItem(ShaderProgram s, int index)
    {
        ref ItemDraw item = ref _items[index];
        Mat4f.Mul(_itemMv, _viewFloats, item.Model);
        s.UniformMatrix("modelViewMatrix", _itemMv);

        _capi.Render.RenderMultiTextureMesh(item.Mesh, "entityTex", 0);
        ItemDraws++;
    }

    /// <summary>
    /// Undoes Begin in reverse order. The shader is stopped only if it is still the current
    /// program, and GL state is restored only if a capture is held. _game and _camPos are cleared,
    /// so another Begin is needed before drawing again.
    /// </summary>
    internal void End()
    {
        if (_bones is not null)
        {
            BoneUploads += _bones.Uploads;
        }

        if (_game?.EntityPlayer is not null)
        {
            _game.EntityPlayer.selfNowShadowPass = false;
        }

        if (_game is not null)
        {
            _game.GlMatrixModeModelView();
            _game.GlPopMatrix();
        }

        if (_shader is not null && ShaderProgram.CurrentShaderProgram == _shader)
        {
            _shader.Stop();
        }

        if (_guard.Held)
        {
            _guard.Release();
            GL.BindTexture(TextureTarget.Texture2D, 0);
        }

        _game = null;
        _camPos = null;
    }

    /// <remarks>
    /// Poses a body at most once per gather; the local player is posed from a zero origin. Held items are
    /// captured afterwards when they cast.
    /// </remarks>
    private void PoseBody(int index)
    {
        ref Candidate c = ref _candidates[index];
        if (c.Posed)
        {
            return;
        }
        c.Posed = true;

        // Held items captured below are appended from this index, which keeps them in one
        // contiguous run.
        c.HeldFirst = _itemCount;
        c.HeldCount = 0;

        var renderer = c.Renderer;

        if (renderer is EntityPlayerShapeRenderer player)
        {
            if (c.IsSelf)
            {
                player.OriginPos.Set(0, 0, 0);
            }

            player.loadModelMatrixForPlayer(player.entity, c.IsSelf, 0, true);
        }
        else
        {
            renderer.loadModelMatrix(renderer.entity, 0, true);
        }

        // Held items are captured at posing time, while the body's model matrix is current,
        // because OnHeldItem reads holder.ModelMat.
        if (_castHeld)
        {
            CaptureHeld(index);
        }
    }

    /// <summary>
    /// Routes the game's held-item rendering into OnHeldItem and records the index of the body
    /// being captured.
    /// </summary>
    private void CaptureHeld(int index)
    {
        EntityShapeRenderer renderer = _candidates[index].Renderer;

        if (!renderer.DoRenderHeldItem || HeldItemCapturePatch.IsSpectator(renderer))
        {
            return;
        }

        // A lying body casts no held items.
        if (renderer.entity.AnimManager?.ActiveAnimationsByAnimCode?.ContainsKey("lie") == true)
        {
            return;
        }

        // OnHeldItem has only the renderer, so this index tells it which candidate's HeldCount to
        // raise.
        _captureTarget = index;
        HeldItemCapturePatch.Capture = _heldSink;

        try
        {
            // Called once with each value of the final flag, so every held stack the game would
            // render is reported.
            HeldItemCapturePatch.RenderHeldItem(renderer, 0, true, false);
            HeldItemCapturePatch.RenderHeldItem(renderer, 0, true, true);
        }
        catch (Exception ex)
        {
            EngineCompat.Failed(ModFeature.ShadowHeldItems, ex);
        }
        finally
        {
            // The sink is always removed, even after a failure, so ordinary held-item rendering is
            // never redirected.
            HeldItemCapturePatch.Capture = null;
        }
    }

    // Fires once per held stack the game would render. Builds the model matrix from the holder, the
    // attachment pose and the stack's transform, and records the model the game would draw.
    private void OnHeldItem(EntityShapeRenderer holder, ItemStack stack, AttachmentPointAndPose apap, ItemRenderInfo renderInfo)
    {
        // A stack with no transform, no model or no attach point is skipped without counting as a
        // pose.
        AttachmentPoint? attach = apap?.AttachPoint;
        if (renderInfo?.Transform is null || renderInfo.ModelRef is null || attach is null)
        {
            return;
        }
        ItemPoses++;

        ModelTransform t = renderInfo.Transform.EnsureDefaultValues();
        FastVec3f origin = t.Origin;
        FastVec3f translation = t.Translation;
        FastVec3f rotation = t.Rotation;
        FastVec3f scale = t.ScaleXYZ;

        // An attach point is placed in 1/16ths of a block.
        _heldMat.Set(holder.ModelMat)
            .Mul(apap!.AnimModelMatrix)
            .Translate(origin.X, origin.Y, origin.Z)
            .Scale(scale.X, scale.Y, scale.Z)
            .Translate(attach.PosX / 16 + translation.X, attach.PosY / 16 + translation.Y, attach.PosZ / 16 + translation.Z)
            .Rotate((float)(attach.RotationX + rotation.X) * GameMath.DEG2RAD,
                (float)(attach.RotationY + rotation.Y) * GameMath.DEG2RAD,
                (float)(attach.RotationZ + rotation.Z) * GameMath.DEG2RAD)
            .Translate(-origin.X, -origin.Y, -origin.Z);

        // AddItem copies the 16 values, so reusing _heldMat for the next stack is harmless.
        AddItem(renderInfo.ModelRef, _heldMat.Values);
        _candidates[_captureTarget].HeldCount++;
    }

    /// <remarks>
    /// A stack that is not rendered on screen is posed at its entity position; the renderer's interpolated
    /// position is put back afterwards so the normal pass is unaffected.
    /// </remarks>
    private void PoseDrop(int index)
    {
        ref Drop d = ref _drops[index];
        if (d.Item != Unposed)
        {
            return;
        }
        // Held up front, since a stack that fails here must not be posed again this frame.
        d.Item = NoMesh;

        EntityItemRenderer renderer = d.Renderer;
        try
        {
            ItemRenderInfo info = _capi.Render.GetItemStackRenderInfo(
                d.Entity.Slot, EnumItemRenderTarget.Ground, 0);
            ItemPoses++;

            if (info.ModelRef is null || info.Transform is null)
            {
                return;
            }

            if (d.OffScreen)
            {
                // The renderer's own position object is overwritten in place, and the finally
                // block restores it even if loading throws.
                Vec3d pos = DroppedItemAccess.LerpedPos(renderer);
                double x = pos.X, y = pos.Y, z = pos.Z;
                pos.Set(d.X, d.Y, d.Z);
                try
                {
                    DroppedItemAccess.LoadModelMatrix(renderer, info, true, 0);
                }
                finally
                {
                    pos.Set(x, y, z);
                }
            }
            else
            {
                DroppedItemAccess.LoadModelMatrix(renderer, info, true, 0);
            }

            // Only a successful pose stores a non-negative index into _items.
            d.Item = AddItem(info.ModelRef, renderer.ModelMat);
        }
        catch (Exception ex)
        {
            EngineCompat.Failed(ModFeature.ShadowDroppedItems, ex);
        }
    }

    /// <summary>
    /// Appends a mesh and a copy of its model matrix, and returns the index. Model arrays of reused
    /// slots survive across gathers and are overwritten rather than reallocated.
    /// </summary>
    private int AddItem(MultiTextureMeshRef mesh, float[] model)
    {
        if (_itemCount == _items.Length)
        {
            Array.Resize(ref _items, _items.Length * 2);
        }

        ref ItemDraw item = ref _items[_itemCount];
        item.Model ??= new float[16];
        Array.Copy(model, item.Model, 16);
        item.Mesh = mesh;
        return _itemCount++;
    }

    public void Dispose() => ReleaseShader();

    /// <summary>
    /// Disposes every UBO attached to the shader, including the bone buffer, then the shader
    /// itself. Calling it with no shader does nothing.
    /// </summary>
    private void ReleaseShader()
    {
        if (_shader is null)
        {
            return;
        }

        foreach (var ubo in _shader.UBOs.Values)
        {
            ubo?.Dispose();
        }
        _shader.UBOs.Clear();
        _shader.Dispose();
        _shader = null;
        _bones = null;
    }

    // ---- scene gathering ----

    internal void Gather(ClientMain game, bool castEntities, bool castPlayer, bool castItems,
        double fullRateRadius, double minX, double minY, double minZ, double maxX, double maxY, double maxZ)
    {
        _candidateCount = 0;
        _dropCount = 0;
        _itemCount = 0;
        _players.Clear();
        _dropCells.Clear();

        // Computed before the early return below, so it always reflects this frame's settings.
        _castHeld = castItems && EngineCompat.IsAvailable(ModFeature.ShadowHeldItems);
        bool castDrops = castItems && EngineCompat.IsAvailable(ModFeature.ShadowDroppedItems);

        // Without entity access or a local player position the lists stay empty, and every later
        // Select finds nothing.
        if (!EngineAccess.EntitiesOk || game.EntityPlayer?.Pos is not { } eye)
        {
            return;
        }
        _selfId = game.EntityPlayer.EntityId;

        // Squared once so the per-player test below avoids a square root.
        double near2 = fullRateRadius * fullRateRadius;

        foreach (var pair in EngineAccess.EntityRenderers(game))
        {
            // Non-shape renderers are checked for dropped stacks; anything else is ignored.
            EntityShapeRenderer? renderer = pair.Value as EntityShapeRenderer;
            if (renderer is null)
            {
                if (castDrops && pair.Value is EntityItemRenderer drop)
                {
                    AddDrop(drop, minX, minY, minZ, maxX, maxY, maxZ);
                }
                continue;
            }

            Entity? e = renderer.entity;
            if (e is null)
            {
                continue;
            }

            bool isSelf = e.EntityId == _selfId;
            // The local player depends on castPlayer, every other body on castEntities.
            if (isSelf ? !castPlayer : !castEntities)
            {
                continue;
            }

            // InternalY is used for height here and for the eye, so the two stay consistent.
            double px = e.Pos.X, py = e.Pos.InternalY, pz = e.Pos.Z;

            // Players near the eye, and the local player, are listed for the full-rate check.
            if (renderer is EntityPlayerShapeRenderer)
            {
                double dx = px - eye.X, dy = py - eye.InternalY, dz = pz - eye.Z;
                if (isSelf || dx * dx + dy * dy + dz * dz <= near2)
                {
                    _players.Add((px, py, pz));
                }
            }

            if (px < minX || px > maxX || py < minY || py > maxY || pz < minZ || pz > maxZ)
            {
                continue;
            }

            AddBody(renderer, e, px, py, pz, isSelf);
        }
    }

    /// <summary>
    /// Builds a culling sphere from the selection box: its centre is the box middle and its radius
    /// is the half-diagonal plus BodyCullMargin. For a 0.6 by 1.8 by 0.6 box starting at the feet,
    /// cy = y + 0.9 and r = sqrt(0.09 + 0.81 + 0.09) + 1.5 = about 2.49.
    /// </summary>
    private void AddBody(EntityShapeRenderer renderer, Entity e, double x, double y, double z, bool isSelf)
    {
        double cx = x, cy = y + 1, cz = z;
        double r = BodyCullFallbackRadius;
        Cuboidf? box = e.SelectionBox;
        if (box is not null)
        {
            cx = x + (box.X1 + box.X2) * 0.5;
            cy = y + (box.Y1 + box.Y2) * 0.5;
            cz = z + (box.Z1 + box.Z2) * 0.5;
            double hx = box.XSize * 0.5, hy = box.YSize * 0.5, hz = box.ZSize * 0.5;
            r = System.Math.Sqrt(hx * hx + hy * hy + hz * hz) + BodyCullMargin;
        }

        if (_candidateCount == _candidates.Length)
        {
            Array.Resize(ref _candidates, _candidates.Length * 2);
        }
        // A new struct resets Posed and the held run, so each body is posed again on the next
        // frame.
        _candidates[_candidateCount++] = new Candidate
        {
            Renderer = renderer, X = x, Y = y, Z = z, CX = cx, CY = cy, CZ = cz, Radius = r, IsSelf = isSelf,
        };
    }

    /// <summary>
    /// Adds a live dropped stack with a collectible code that lies inside the box, keeping one per
    /// cell and stack kind.
    /// </summary>
    private void AddDrop(EntityItemRenderer renderer, double minX, double minY, double minZ, double maxX, double maxY, double maxZ)
    {
        if (renderer.entity is not EntityItem entity || !entity.Alive)
        {
            return;
        }

        ItemStack? stack = entity.Slot?.Itemstack;
        if (stack?.Collectible?.Code is null)
        {
            return;
        }

        // A stack not rendered on screen is taken at its entity position, otherwise at the renderer's
        // interpolated one.
        bool offScreen = !entity.IsRendered;
        double x, y, z;
        if (offScreen)
        {
            x = entity.Pos.X;
            y = entity.Pos.InternalY;
            z = entity.Pos.Z;
        }
        else
        {
            Vec3d lerped = DroppedItemAccess.LerpedPos(renderer);
            x = lerped.X;
            y = lerped.Y;
            z = lerped.Z;
        }

        if (x < minX || x > maxX || y < minY || y > maxY || z < minZ || z > maxZ)
        {
            return;
        }

        // One stack of each kind per block cell.
        long cell = CellKey.Pack((int)System.Math.Floor(x), (int)System.Math.Floor(y), (int)System.Math.Floor(z));
        // Item ids are bit-complemented so that an item and a block with the same id get different
        // keys: block 5 stays 5, item 5 becomes -6.
        if (!_dropCells.Add((cell, stack.Class != EnumItemClass.Block ? ~stack.Id : stack.Id)))
        {
            return;
        }

        if (_dropCount == _drops.Length)
        {
            Array.Resize(ref _drops, _drops.Length * 2);
        }
        _drops[_dropCount++] = new Drop
        {
            Renderer = renderer, Entity = entity, X = x, Y = y, Z = z, OffScreen = offScreen, Item = Unposed,
        };
    }

    // ---- selection ----

    /// <summary>Picks the nearest bodies and drops a local light reaches, each capped at its own budget.</summary>
    /// <remarks>
    /// A movable light skips a body standing right at it, and a drop just around it, as its carrier.
    /// </remarks>
    internal int Select(in ShadowLight light, int bodyCap, int dropCap, out ulong signature)
    {
        _casters.Clear();
        _casterDist.Clear();
        _dropSel.Clear();
        _dropDist.Clear();

        // Range is widened to double before squaring.
        double rangeSq = (double)light.Range * light.Range;
        bool movable = light.IsMovable;

        for (int i = 0; i < _candidateCount; i++)
        {
            ref Candidate c = ref _candidates[i];
            double dxt = c.X - light.WorldX, dyt = c.Y - light.WorldY, dzt = c.Z - light.WorldZ;
            double d2 = dxt * dxt + dyt * dyt + dzt * dzt;
            if (d2 > rangeSq)
            {
                continue;
            }

            // Measured from the body's feet position, not from its sphere centre.
            if (movable && dxt * dxt + dzt * dzt < CarrierExcludeDist * CarrierExcludeDist)
            {
                continue;
            }

            InsertNearest(_casters, _casterDist, i, d2, bodyCap);
        }

        if (dropCap > 0)
        {
            for (int i = 0; i < _dropCount; i++)
            {
                ref Drop d = ref _drops[i];
                double dxt = d.X - light.WorldX, dyt = d.Y - light.WorldY, dzt = d.Z - light.WorldZ;
                double d2 = dxt * dxt + dyt * dyt + dzt * dzt;
                if (d2 > rangeSq)
                {
                    continue;
                }

                if (movable && dxt * dxt + dzt * dzt < CarrierExcludeDist * CarrierExcludeDist
                    && dyt > -DropCarrierBelow && dyt < DropCarrierAbove)
                {
                    continue;
                }

                InsertNearest(_dropSel, _dropDist, i, d2, dropCap);
            }
        }

        // A signature is produced only when the selection is drops alone; any body selected gives
        // 0.
        signature = _casters.Count == 0 && _dropSel.Count > 0 ? DropSignature() : 0;
        return _casters.Count + _dropSel.Count;
    }

    /// <remarks>How many of the selected casters are bodies rather than drops.</remarks>
    internal int SelectedBodies => _casters.Count;

    /// <summary>
    /// Keeps ids and dists sorted by ascending squared distance, holding at most cap entries. A
    /// full list rejects anything not strictly nearer than its last entry, and a new value goes
    /// after existing equal ones. Example with cap 2 and [1, 4]: adding 3 gives [1, 3, 4], which is
    /// trimmed to [1, 3].
    /// </summary>
    private static void InsertNearest(List<int> ids, List<double> dists, int index, double distSq, int cap)
    {
        int n = ids.Count;
        if (n >= cap && distSq >= dists[n - 1])
        {
            return;
        }

        int at = n;
        while (at > 0 && dists[at - 1] > distSq)
        {
            at--;
        }

        ids.Insert(at, index);
        dists.Insert(at, distSq);

        if (ids.Count > cap)
        {
            ids.RemoveAt(ids.Count - 1);
            dists.RemoveAt(dists.Count - 1);
        }
    }

    /// <summary>
    /// A hash over the selected stacks in iteration order, with their ids, positions and rotation, used when
    /// a light selects drops but no bodies.
    /// </summary>
    /// <remarks>Positions are kept at a 64th of a metre.</remarks>
    private ulong DropSignature()
    {
        ulong h = 14695981039346656037;
        // Built in nearest-first selection order, so the same stacks reached in a different order
        // give a different value.
        for (int k = 0; k < _dropSel.Count; k++)
        {
            ref Drop d = ref _drops[_dropSel[k]];
            EntityItemRenderer r = d.Renderer;
            h = Mix(h, d.Entity.EntityId);
            // Flooring at 64 steps per metre means moves smaller than 1/64 m usually leave the
            // value unchanged.
            h = Mix(h, (long)System.Math.Floor(d.X * SignaturePosScale));
            h = Mix(h, (long)System.Math.Floor(d.Y * SignaturePosScale));
            h = Mix(h, (long)System.Math.Floor(d.Z * SignaturePosScale));
            // Angles are rounded to whole units before mixing.
            h = Mix(h, (long)System.MathF.Round(DroppedItemAccess.XAngle(r)));
            h = Mix(h, (long)System.MathF.Round(DroppedItemAccess.YAngle(r)));
            h = Mix(h, (long)System.MathF.Round(DroppedItemAccess.ZAngle(r)));
        }
        return h;
    }

    private static ulong Mix(ulong h, long v)
    {
        // XOR the value in, multiply by the prime, then fold the high bits down by a 31-bit shift.
        h = (h ^ (ulong)v) * 1099511628211;
        return h ^ (h >> 31);
    }

    /// <summary>Whether a player is near enough that their own sub-bone motion is in view at the full rate.</summary>
    /// <remarks>Includes the local player.</remarks>
    internal bool AnyPlayerNear(in ShadowLight light)
    {
        // Example: range 10 gives a radius of 12 and a squared limit of 144.
        double r = light.Range + PlayerMargin;
        double r2 = r * r;
        for (int i = 0; i < _players.Count; i++)
        {
            var (px, py, pz) = _players[i];
            double dx = px - light.WorldX, dy = py - light.WorldY, dz = pz - light.WorldZ;
            if (dx * dx + dy * dy + dz * dz <= r2)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// X, Y, Z are the feet position used for selection distance; CX, CY, CZ and Radius form the
    /// culling sphere used for face tests.
    /// </summary>
    private struct Candidate
    {
        internal EntityShapeRenderer Renderer;
        internal double X, Y, Z;
        internal double CX, CY, CZ, Radius;
        internal bool IsSelf;
        /// <summary>
        /// Set on first pose and kept until the next Gather, so a body shared by several lights is
        /// posed only once.
        /// </summary>
        internal bool Posed;
        internal int HeldFirst;
        internal int HeldCount;
    }

    private struct Drop
    {
        internal EntityItemRenderer Renderer;
        internal EntityItem Entity;
        internal double X, Y, Z;
        internal bool OffScreen;
        /// <summary>
        /// Unposed, NoMesh, or an index into _items after a successful pose.
        /// </summary>
        internal int Item;
    }

    private struct ItemDraw
    {
        internal MultiTextureMeshRef Mesh;
        internal float[] Model;
    }
}
