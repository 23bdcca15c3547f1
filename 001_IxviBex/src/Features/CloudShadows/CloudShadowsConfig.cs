/*
 * Holds the cloud-shadow settings: the on switch, a 0..1 darkening strength and a debug
 * visualisation flag.
 */
namespace IxviBex.Features.CloudShadows;

public class CloudShadowsConfig
{
    /// <summary>The master switch; only takes effect with Deferred Lighting.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>0..1: how strongly the cloud shadows darken.</summary>
    public float Strength { get; set; } = 1.0f;

    public bool Debug { get; set; } = false; // cloud-shadow transmittance visualisation: dev mode only (/evvirix debug)
}
