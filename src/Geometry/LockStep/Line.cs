/*
 * Stores a line as a*x + b*y + c = 0 in Fix64 and solves it for one coordinate from the other.
 */
namespace JalvaDor.Geometry.LockStep
{
    public struct Line
    {
        public Fix64 a;
        public Fix64 b;
        public Fix64 c;

        public Line(Fix64 a, Fix64 b, Fix64 c)
        {
            this.a = a;
            this.b = b;
            this.c = c;
        }

        /// <summary>
        /// Needs b nonzero; for a=1, b=-1, c=0 it gives y = x.
        /// </summary>
        public Fix64 GetY(Fix64 x)
        {
            return (a * x + c) / -b;
        }

        public Fix64 GetX(Fix64 y)
        {
            return (b * y + c) / -a;
        }
    }
}
