/*
 * Sets up the mod on both sides. On the server it only starts the config relay. On the client it
 * creates the shared client instance first, then applies every Harmony patch. It adds the
 * PlayerModelLib patches only when a mod with that ID is loaded.
 */
using HarmonyLib;
using Vanity.Gui;
using Vanity.Net;
using Vanity.Patch.PlayerModelLib;
using Vanity.System;
using Vanity.Util;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace Vanity
{
	public sealed class VanitySystem : ModSystem
	{
		public static string ModId { get; private set; }

		/// <summary>
		/// Set only in StartClientSide. The injected render checks call through it, so it is
		/// created before PatchAll runs.
		/// </summary>
		public static VanitySystemClient Client { get; private set; }

		Harmony harmony;

		public override void Start(ICoreAPI api)
		{
			ModId = Mod.Info.ModID;
		}

		public override void StartClientSide(ICoreClientAPI api)
		{
			Client = new(api);

			harmony = new Harmony(ModId);
			harmony.PatchAll();

			// Only patch PlayerModelLib if it is loaded
			if (api.ModLoader.GetMod("playermodellib") == null)
				return;

			PlayerSkinBehaviorPatch.Apply(harmony);
			WearablesTesselatorBehaviorPatch.Apply();
		}

		public override void StartServerSide(ICoreServerAPI api)
		{
			new VanitySystemServer(api);
		}

		public override void Dispose()
		{
			// harmony is only assigned on the client, so on the server the null check skips
			// unpatching.
			harmony?.UnpatchAll(ModId);
		}

		public static string GetLang(string path, params object[] args) => Lang.Get(CreateKey(path), args);

		public static string CreateKey(string path) => $"{ModId}:{path}";
	}
}
