// The game's stand-in (see README): the render API as the GUI uses it. Nothing is drawn.
namespace Vintagestory.API.Client
{
    public partial interface IRenderAPI
    {
        void Render2DLoadedTexture(LoadedTexture textTexture, float posX, float posY, float z = 50);
    }

    public partial interface ICoreClientAPI
    {
        IRenderAPI Render { get; }
    }
}

namespace Vintagestory.Client.NoObf
{
    public partial class RenderAPIVanity : API.Client.IRenderAPI
    {
        public void Render2DLoadedTexture(API.Client.LoadedTexture textTexture, float posX, float posY, float z = 50) { }
    }

    public partial class ClientCoreAPI
    {
        public API.Client.IRenderAPI Render { get; } = new RenderAPIVanity();
    }
}
