namespace IxviBex.Features.BlockLight.Rays;

/// Ray-occluder shape approximation.
internal enum LightShape : byte
{
    /// No recorded shape (no block at this id); treated as solid.
    None,

    /// Treat every candidate cell as a full cube.
    FullCube,

    /// Use the block's partial shape.
    Partial
}
