/*
 * Fix maps a rectangle's edges, multiplied by 4096, through DefaultInverse, then chains Default, a
 * scale by 2 over the larger side, a rotation by angle and a move by the negated center.
 */
using System;
using Dravario.Base.LinearAlgebra;

namespace Dravario.DAQ.Utils;

public static class CenterAndRotate
{
    public static Transform2D Default => new Transform2D().Scale(2048).Move(1, 1);
    public static Transform2D DefaultInverse => new Transform2D().Scale(1.0 / 2048).Move(-2048, -2048);

    public static Transform2D Fix(double left, double top, double right, double bottom, double angle = 0)
    {
        var def_inv = DefaultInverse;
        var (l, t) = def_inv.Map(4096 * left, 4096 * top);
        var (r, b) = def_inv.Map(4096 * right, 4096 * bottom);
        var diff_x = r - l;
        var diff_y = b - t;
        // One factor for both axes keeps the rectangle's aspect ratio.
        var max = Math.Max(diff_x, diff_y);

        return new Transform2D().Apply(Default)
            .Scale(2 / max).Rotate(angle).Move(-(r + l) / 2, -(b + t) / 2);
    }
}
