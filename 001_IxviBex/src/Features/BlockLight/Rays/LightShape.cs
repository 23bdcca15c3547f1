namespace IxviBex.Features.BlockLight.Rays;

/// Ray-occluder shape approximation.
internal enum LightShape : byte
{
    /// Treat every candidate cell as a full cube.
    FullCube,

    /// Use the block's partial shape.
    Partial
}
