// Stand-in for the maker's Dravario.Base 2-D transform, which no registry serves: an affine map
// x' = a x + b y + tx, y' = c x + d y + ty. Each step added is applied before the steps already
// there.
namespace Dravario.Base.LinearAlgebra;

public class Transform2D
{
    private readonly double _a = 1, _b, _c, _d = 1, _tx, _ty;

    public Transform2D() { }

    private Transform2D(double a, double b, double c, double d, double tx, double ty)
    {
        (_a, _b, _c, _d, _tx, _ty) = (a, b, c, d, tx, ty);
    }

    public (double x, double y) Map(double x, double y) => (_a * x + _b * y + _tx, _c * x + _d * y + _ty);

    /// <summary> This transform after <paramref name="step"/>. </summary>
    public Transform2D Apply(Transform2D step) => new(
        _a * step._a + _b * step._c, _a * step._b + _b * step._d,
        _c * step._a + _d * step._c, _c * step._b + _d * step._d,
        _a * step._tx + _b * step._ty + _tx, _c * step._tx + _d * step._ty + _ty);

    public Transform2D Scale(double factor) => Apply(new(factor, 0, 0, factor, 0, 0));

    public Transform2D Move(double dx, double dy) => Apply(new(1, 0, 0, 1, dx, dy));

    /// <summary> Turns counter-clockwise by an angle in radians. </summary>
    public Transform2D Rotate(double angle) =>
        Apply(new(Math.Cos(angle), -Math.Sin(angle), Math.Sin(angle), Math.Cos(angle), 0, 0));
}
