/*
 * Contract every effect implements: an id, a config check, a settings page, a Register step that
 * hooks it onto the shared ModContext, and an optional config-change callback.
 */
using Vintagestory.API.Client;
using IxviBex.Gui;

namespace IxviBex.Core;

// A self-contained effect with its own config gate, settings page and registration.
public interface IModFeature : IDisposable
{
	string Id { get; }

	// True when enabled in config.
	bool IsEnabled(ConfigLoader c);

	// Config page for this feature.
	GuiInterface Page { get; }

	// Compile, allocate and hook onto the shared scope + hook.
	void Register(ModContext ctx);

	// Called after the config changes.
	void OnConfigChanged(ConfigLoader c) { }
}
