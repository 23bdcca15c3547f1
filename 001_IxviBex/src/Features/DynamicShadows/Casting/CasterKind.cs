namespace IxviBex.Features.DynamicShadows.Casting;

/// Classification assigned once when an item enters the caster pool.
internal enum CasterKind : byte
{
    /// Solid terrain blocks and anything classified as such.
    Solid,

    /// Leaves, foliage, etc.
    Foliage,

    /// Windows, glass, rails and transparent solid blocks.
    Transparent
}
