/*
 * What the erosion debug map draws of the ridge and gully filter.
 */
namespace Watersheds.DebugMaps;

public enum ErosionDebugMode
{
    HeightDisplacement,
    RidgeMap,
    Combined,
}
