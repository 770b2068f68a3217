/*
 * Three orientation results: CW is 0, CCW 1, Collinear 2.
 */
namespace Poly2Tri 
{
    public enum Orientation
    {
        CW,
        CCW,
        Collinear
    }
}
