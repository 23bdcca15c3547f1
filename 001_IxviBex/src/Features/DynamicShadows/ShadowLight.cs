/*
 * One light entry with world position, range, brightness and placed/own flags; any light that is
 * not placed counts as movable.
 */
using IxviBex.Features.DynamicShadows.Shading;


namespace IxviBex.Features.DynamicShadows;

internal struct ShadowLight
{
    internal double WorldX, WorldY, WorldZ;
    internal float Range, Bright;
    internal bool Placed;
    internal bool IsOwn;
    internal readonly bool IsMovable => !Placed;
}
