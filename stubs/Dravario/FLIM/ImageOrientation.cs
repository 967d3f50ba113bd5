// Stand-in for the maker's Dravario.FLIM ImageOrientation: rotation and flips of sensor coordinates.
namespace Dravario.FLIM;

/// <summary>Flips first, then a rotation by 0, 90, 180 or 270 degrees inside [0, domain).</summary>
public readonly record struct ImageOrientation(int Rotation, bool FlipX, bool FlipY)
{
    public void Map(int x, int y, int domain, ref int ox, ref int oy)
    {
        int m = domain - 1;
        if (FlipX) x = m - x;
        if (FlipY) y = m - y;
        switch (((Rotation % 360) + 360) % 360)
        {
            // Bitmaps draw ox as columns and oy as rows: 90 turns the image clockwise on screen.
            case 90: ox = m - y; oy = x; break;
            case 180: ox = m - x; oy = m - y; break;
            case 270: ox = y; oy = m - x; break;
            default: ox = x; oy = y; break;
        }
    }
}
