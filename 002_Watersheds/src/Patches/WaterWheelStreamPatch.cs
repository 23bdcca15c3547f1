/*
 * Lets a mechanical-power water wheel draw drive from stream water when the stock CheckWater found
 * none. After CheckWater runs, the postfix samples points around the wheel's rim through
 * StreamWaterCache and sums the torque their push vectors exert about the wheel's axis. It then
 * writes the flow rate, source count and rotation direction back into the wheel's private fields.
 * Nothing changes when the config is absent, the feature is off, the wheel is already driven,
 * blocked or unfinished, or no stream water is found.
 */
using System;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Vintagestory.GameContent.Mechanics;
using Watersheds.Config;
using Watersheds.WorldGen.Water;

namespace Watersheds.Patches;

// CheckWater is private, so it is targeted by name.
[HarmonyPatch(typeof(BEBehaviorMPWaterWheel), "CheckWater")]
public static class WaterWheelStreamPatch {
    /// <summary>
    /// This is the fixed push length used when stream water is set to act like rapids; every push
    /// is rescaled to it.
    /// </summary>
    private const float RapidsPushMagnitude = 0.004f;

    /// <summary>
    /// This converts summed torque into flow rate: a shear of 0.002 gives a flowRate of 1.5.
    /// </summary>
    private const float FlowRatePerTorque = 750;

    /// <summary>
    /// The triple-underscore parameters are private fields of the wheel that Harmony injects; the
    /// ref ones are written back into the instance.
    /// </summary>
    public static void Postfix(
        BEBehaviorMPWaterWheel __instance,
        BlockFacing ___facing,
        int ___diameter,
        bool ___blocked,
        BEBehaviorRightClickConstructable ___bebconstructable,
        ref float ___flowRate,
        ref float ___dir,
        ref int ___suitablePowerSourceBlockCount
    ) {
        if (WatershedsConfigAccess.InstanceOrNull == null) return;
        if (!WatershedsConfigAccess.STREAMS_MOVE_WATER_WHEELS) return;

        // Never override rapids (or active stream-driven) drive.
        if (___flowRate > 0f || ___blocked) return;
        if (___bebconstructable != null && !___bebconstructable.IsComplete) return;

        int sources = SumRimStreamTorque(__instance, ___facing, ___diameter, out float shear);
        if (sources == 0) return;

        // Pushes on opposite sides can cancel out, so samples can be found and the flow still be
        // zero, which leaves the wheel untouched.
        float flowRate = Math.Abs(shear * FlowRatePerTorque);
        if (flowRate <= 0f) return;

        ___flowRate = flowRate;
        ___suitablePowerSourceBlockCount = sources;

        // Rotation sign from the summed torque, applied only when it changes.
        float rotateDir = Math.Sign(shear) * -1f;
        if (rotateDir == ___dir) return;

        ___dir = rotateDir;

        // A negative direction propagates power from the opposite face.
        BlockFacing rotateFacing = rotateDir < 0f ? ___facing.Opposite : ___facing;
        __instance.SetPropagationDirection(new MechPowerPath(rotateFacing, 1f, __instance.Position, false));
    }

    private static int SumRimStreamTorque(
        BEBehaviorMPWaterWheel wheel,
        BlockFacing facing,
        int diameter,
        out float torque
    ) {
        torque = 0f;
        // The division truncates, so diameters below 2 give radius 0 and no samples are taken.
        int radius = diameter / 2;
        if (radius < 1) return 0;

        BlockFacing cw = facing.GetCW();
        int normalCwX = cw.Normali.X;
        int normalCwZ = cw.Normali.Z;
        FastVec3f normalf = new(facing.Normalf);

        IBlockAccessor blockAccess = wheel.Api.World.BlockAccessor;
        BlockPos wheelPos = wheel.Position;

        int count = 0;
        // The number of samples grows with the radius: radius 2 gives 12 points evenly spaced
        // around the circle.
        int steps = 4 + radius * 4;

        for (int i = 0; i < steps; i++) {
            // Offsets are taken half a block past the radius and truncated toward zero: for radius
            // 2 at i = 3 of 12, a quarter turn, dx is 2 and dy is 0.
            int dx = (int)(GameMath.Sin((float)Math.PI * 2f * i / steps) * (radius + 0.5f));
            int dy = (int)(GameMath.Cos((float)Math.PI * 2f * i / steps) * (radius + 0.5f));

            int dz = dx * normalCwZ;
            dx *= normalCwX;

            if (!StreamWaterCache.TryGet(
                    blockAccess,
                    wheelPos.X + dx,
                    wheelPos.Y + dy,
                    wheelPos.Z + dz,
                    out Vec3d push,
                    out _))
                continue;

            if (push == null) continue;

            // Each sample adds the part of its push that lies along the tangent at that rim point,
            // found as the radial direction crossed with the axis normal.
            FastVec3f normalized = new FastVec3f(dx, dy, dz).Normalize();
            torque += normalized.Cross(normalf).Dot(ToPushVector(push));
            count++;
        }

        // Center torque = sum at rim radius times radius.
        torque *= radius;
        return count;
    }

    private static FastVec3f ToPushVector(Vec3d push) {
        var result = new FastVec3f((float)push.X, (float)push.Y, (float)push.Z);
        // When the rapids option is off, the stream's own push vector is used unscaled.
        if (!WatershedsConfigAccess.STREAM_WATER_POWERS_WHEELS_LIKE_RAPIDS) return result;

        float mag = result.Length();
        // A push of zero length stays zero instead of being divided by zero.
        if (mag > 0f)
            result *= RapidsPushMagnitude / mag;
        return result;
    }
}
