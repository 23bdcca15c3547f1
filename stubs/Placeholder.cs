// The game's stand-in (see README): the core is being written.
namespace Vintagestory.API.Common { }
