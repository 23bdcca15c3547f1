// The game's stand-in (not the game): the double-precision 2D vector of the math library the game ships, as far as
// the mods use it.
namespace OpenTK.Mathematics
{
    public partial struct Vector2d
    {
        public double X, Y;
        public Vector2d(double x, double y) { X = x; Y = y; }
    }
}
