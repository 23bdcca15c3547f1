/*
 * The stream variants the config sizes separately.
 */
namespace Watersheds.Config;

public enum StreamType
{
    Straight,
    Meandering,
    Braided,
    Big,
}
