/*
 * Declares two empty classes, BitmapW and Graphics, in the LansaLin namespace.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace LansaLin
{
    public class BitmapW
    {
    }

    public class Graphics
    {
    }
}
