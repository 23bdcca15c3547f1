using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace IxviBex.Features.WaterRipples;

/// Which reveals the ripple frame renders.
[JsonConverter(typeof(StringEnumConverter))]
public enum RippleMode
{
    /// Water-surface reveal only.
    Surface,

    /// Seabed reveal.
    Ssr,

    /// Both.
    Both
}
