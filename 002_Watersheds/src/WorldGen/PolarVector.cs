using Vintagestory.API.MathTools;

namespace Watersheds.WorldGen;

/// <param name="Angle">In Degrees</param>
public readonly record struct PolarVector(float Angle, float Length)
{
}
