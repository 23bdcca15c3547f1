/*
 * Extension methods that reach client internals from the API: a cast to ClientMain, and reflection
 * on ClientMain's Platform field and the platform's private screenQuad field. Each reflected
 * lookup yields null when the field is absent or holds another type.
 */
using System.Reflection;
using Vintagestory.API.Client;
using Vintagestory.Client.NoObf;

namespace IxviBex.Core.Utils;

/// <summary>
/// Reaches client-internal objects: the ClientMain behind the API's world, its
/// platform, and the platform's screen quad.
/// </summary>
internal static class PlatformAccess
{
    /// <summary>
    /// The client's ClientMain, cast from the API's world.
    /// </summary>
    public static ClientMain? GetClient(this ICoreClientAPI api) => (ClientMain)api.World;

    /// <summary>
    /// The field is looked up by reflection on every call.
    /// </summary>
    public static ClientPlatformWindows? GetClientPlatformWindows(this ICoreClientAPI api) =>
        typeof(ClientMain)
            .GetField("Platform", BindingFlags.Instance | BindingFlags.Public)
            ?.GetValue(api.GetClient()) as ClientPlatformWindows;

    public static MeshRef? GetScreenQuad(this ClientPlatformWindows platform) =>
        typeof(ClientPlatformWindows)
            .GetField("screenQuad", BindingFlags.Instance | BindingFlags.NonPublic)
            ?.GetValue(platform) as MeshRef;
}
