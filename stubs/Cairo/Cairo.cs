// The game's stand-in (see README) for the Cairo 2D drawing library the game ships. Nothing is drawn:
// a surface has a size and a context keeps its colour and path, so the GUI's compose steps run.
namespace Cairo
{
    public enum Format { Argb32 }

    public enum FontWeight { Normal, Bold }

    public partial class ImageSurface : IDisposable
    {
        public ImageSurface(Format format, int width, int height)
        {
            Format = format;
            Width = width;
            Height = height;
        }

        public Format Format { get; }
        public int Width { get; }
        public int Height { get; }

        public void Dispose() { }
    }

    public partial class Context : IDisposable
    {
        public Context(ImageSurface surface)
        {
            Surface = surface;
        }

        public ImageSurface Surface { get; }

        /// <summary>The colour the next fill uses: red, green, blue, alpha.</summary>
        public double[] Source { get; private set; } = [0, 0, 0, 1];

        /// <summary>The rectangles of the current path: x, y, width, height.</summary>
        public List<double[]> Path { get; } = [];

        public void SetSourceRGBA(double r, double g, double b, double a) => Source = [r, g, b, a];

        public void Rectangle(double x, double y, double width, double height) => Path.Add([x, y, width, height]);

        /// <summary>Fills the current path (nothing is drawn) and starts a new one.</summary>
        public void Fill() => Path.Clear();

        public void Dispose() { }
    }
}
