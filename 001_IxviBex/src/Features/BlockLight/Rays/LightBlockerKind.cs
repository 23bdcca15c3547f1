/*
 * Byte-sized light-ray flags. The implicit values None 0, Door 1 and Trapdoor 2 are separate bits,
 * so both can combine.
 */
using System;

namespace IxviBex.Features.BlockLight.Rays;

/// Light-ray pass-through contributions by block behavior.
[Flags]
internal enum LightBlockerKind : byte
{
    None,

    /// Doors and gates.
    Door,

    /// Trapdoor families.
    Trapdoor
}
