/*
 * Stand-in for the Cairo drawing library the game ships (not Cairo): a surface has a size and a
 * context records nothing; paths and fills draw nothing, as no one looks at the pixels.
 */
namespace Cairo
{
    public enum Format { Argb32 = 0, Rgb24 = 1, A8 = 2 }
    public enum FontWeight { Normal = 0, Bold = 1 }

    public partial class ImageSurface : IDisposable
    {
        public int Width { get; }
        public int Height { get; }
        public ImageSurface(Format format, int width, int height) { Width = width; Height = height; }
        public void Dispose() { }
    }

    public partial class Context : IDisposable
    {
        public ImageSurface Target { get; }
        public double LineWidth { get; set; } = 1;
        public Context(ImageSurface surface) { Target = surface; }
        public void Save() { }
        public void Restore() { }
        public void Clip() { }
        public void Fill() { }
        public void FillPreserve() { }
        public void Stroke() { }
        public void NewPath() { }
        public void ClosePath() { }
        public void MoveTo(double x, double y) { }
        public void LineTo(double x, double y) { }
        public void Rectangle(double x, double y, double width, double height) { }
        public void Arc(double xc, double yc, double radius, double angle1, double angle2) { }
        public void SetSourceRGBA(double r, double g, double b, double a) { }
        public void Dispose() { }
    }
}
