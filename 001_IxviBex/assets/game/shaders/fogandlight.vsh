// IxviBex: vendored engine fogandlight.vsh
// Placeholder for the game's include "fogandlight.vsh" as IxviBex ships it: the uniforms the mod's features set through it; no effect code.
