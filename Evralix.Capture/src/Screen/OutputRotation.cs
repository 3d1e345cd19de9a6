using System.Drawing;

namespace Evralix.Capture.Screen;

public static class OutputRotation
{
    /// <summary>The output's DesktopRect is in LOGICAL (rotated) coordinates; its duplicated USAGE_FRAME texture is PHYSICAL (unrotated). Physical = the rotation of the logical rect.</summary>
    public static Rectangle ToPhysical(Rectangle logical, int logicalW, int logicalH, int rotation) => rotation switch
    {
        2 /*ROTATE90*/  => new Rectangle(logical.Y, logicalW - logical.Right, logical.Height, logical.Width),
        3 /*ROTATE180*/ => new Rectangle(logicalW - logical.Right, logicalH - logical.Bottom, logical.Width, logical.Height),
        4 /*ROTATE270*/ => new Rectangle(logicalH - logical.Bottom, logical.X, logical.Height, logical.Width),
        _ => logical
    };

    /// <summary>Apply the rotation to a tightly-packed top-down BGRA pixel buffer, returning buffer + new dimensions. This is the CPU path.</summary>
    public static byte[] Unrotate(byte[] src, int srcW, int srcH, int rotation, out int dstW, out int dstH)
    {
        // Rotations outside 2..4 return the source array itself, not a copy, with the dimensions
        // unchanged.
        if (rotation is < 2 or > 4) { dstW = srcW; dstH = srcH; return src; }
        // 90 and 270 swap width and height while 180 keeps them, so a 1080x1920 source becomes
        // 1920x1080.
        bool swap = rotation != 3;
        dstW = swap ? srcH : srcW; dstH = swap ? srcW : srcH;
        var dst = new byte[dstW * dstH * 4];
        for (int y = 0; y < srcH; y++) for (int x = 0; x < srcW; x++)
        {
            int dx, dy;
            switch (rotation)
            {
                case 2: dx = srcH - 1 - y; dy = x; break;                       // ROTATE90:  src (x,y) -> dst (H-1-y, x)
                case 3: dx = srcW - 1 - x; dy = srcH - 1 - y; break;            // ROTATE180
                default: dx = y; dy = srcW - 1 - x; break;                      // ROTATE270: src (x,y) -> dst (y, W-1-x)
            }
            // Offsets assume 4 bytes per pixel and no row padding: pixel (2,1) at width 4 starts
            // at byte (1*4+2)*4 = 24.
            Buffer.BlockCopy(src, (y * srcW + x) * 4, dst, (dy * dstW + dx) * 4, 4);
        }
        return dst;
    }
}
