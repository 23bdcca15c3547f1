// The game's stand-in (see README). Each game client is its own process, so a mod's static fields and
// Harmony patches belong to one client. The stand-in runs its clients in one process: before a client's
// code runs, the host puts that client's values of its mods' static fields in place (keeping those of
// the client that ran before); and when a client's mods start, they patch the game afresh.
using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace Vintagestory.Client.NoObf
{
    public partial class ClientCoreAPI
    {
        public void Activate() => client.Activate();
    }

    public partial class ClientMain
    {
        static ClientMain activeClient;
        Dictionary<FieldInfo, object> statics;

        public void Activate()
        {
            if (activeClient == this) return;
            activeClient?.SaveStatics();
            if (statics != null)
                foreach (var (field, value) in statics) field.SetValue(null, value);
            activeClient = this;
        }

        void SaveStatics()
        {
            statics = ModLoader.Mods.Where(mod => mod.Info.ModID != "game")
                .SelectMany(mod => mod.assemblies).Distinct()
                .SelectMany(TypesOf)
                .Where(type => type != null && !type.ContainsGenericParameters)
                .SelectMany(type => type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Where(field => !field.IsInitOnly && !field.IsLiteral && Loads(field))
                .ToDictionary(field => field, field => field.GetValue(null));
        }

        static Type[] TypesOf(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types; }
        }

        /// <summary>A field of a type from a mod that is not loaded (an optional dependency) is left alone.</summary>
        static bool Loads(FieldInfo field)
        {
            try { return field.FieldType != null; }
            catch (FileNotFoundException) { return false; }
        }

        /// <summary>The patches in place when a client's mods start: its mods patch the game afresh,
        /// then those of the set-aside patches that they did not apply again are put back.</summary>
        static List<(MethodBase original, Patch patch, HarmonyPatchType type)> setAside = [];

        internal static void SetPatchesAside()
        {
            setAside = [];
            foreach (MethodBase original in Harmony.GetAllPatchedMethods().ToList())
            {
                Patches patches = Harmony.GetPatchInfo(original);
                setAside.AddRange(patches.Prefixes.Select(patch => (original, patch, HarmonyPatchType.Prefix)));
                setAside.AddRange(patches.Postfixes.Select(patch => (original, patch, HarmonyPatchType.Postfix)));
                setAside.AddRange(patches.Transpilers.Select(patch => (original, patch, HarmonyPatchType.Transpiler)));
                setAside.AddRange(patches.Finalizers.Select(patch => (original, patch, HarmonyPatchType.Finalizer)));
            }
            foreach (var (original, patch, _) in setAside) new Harmony(patch.owner).Unpatch(original, patch.PatchMethod);
        }

        internal static void PutBackPatches()
        {
            foreach (var (original, patch, type) in setAside)
            {
                Patches now = Harmony.GetPatchInfo(original);
                if (now != null && now.Prefixes.Concat(now.Postfixes).Concat(now.Transpilers).Concat(now.Finalizers)
                                       .Any(applied => applied.owner == patch.owner && applied.PatchMethod == patch.PatchMethod)) continue;
                HarmonyMethod method = new(patch.PatchMethod, patch.priority, patch.before, patch.after, patch.debug);
                new Harmony(patch.owner).Patch(original,
                    type == HarmonyPatchType.Prefix ? method : null,
                    type == HarmonyPatchType.Postfix ? method : null,
                    type == HarmonyPatchType.Transpiler ? method : null,
                    type == HarmonyPatchType.Finalizer ? method : null);
            }
            setAside = [];
        }
    }

    /// <summary>A client's mods start with their own static fields in place, and patch the game afresh.</summary>
    public class ClientStaticsSystem : ModSystem
    {
        public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Client;

        public override double ExecuteOrder() => double.MaxValue;

        public override void StartPre(ICoreAPI api)
        {
            ((ClientCoreAPI)api).Activate();
            ClientMain.SetPatchesAside();
        }

        public override void StartClientSide(ICoreClientAPI api) => ClientMain.PutBackPatches();
    }
}
