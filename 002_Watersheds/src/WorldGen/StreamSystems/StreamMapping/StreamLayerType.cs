/*
 * Which band of a stream a map sample falls in, from the bed outwards; unaffected is outside the
 * stream's reach.
 */
namespace Watersheds.WorldGen.StreamSystems.StreamMapping;

public enum StreamLayerType
{
    unaffected,
    bed,
    bank,
    valley,
}
