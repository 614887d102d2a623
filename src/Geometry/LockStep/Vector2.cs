/*
 * Implements a two-component vector on Fix64, so every result is computed without floating point.
 * It provides component arithmetic, equality, dot product and squared distance. GetNearPointer
 * picks the closest point, and Rotate turns a point using Fix64.Sin and Fix64.Cos in degrees.
 */
namespace JalvaDor.Geometry.LockStep
{
    /// <summary>
    /// 确定性二维向量, with Fix64 components.
    /// </summary>
    public struct Vector2
    {
        public Fix64 x;
        public Fix64 y;

        public static readonly Vector2 Zero = new Vector2(0, 0);
        public static readonly Vector2 right = new Vector2(1, 0);
        public static readonly Vector2 up = new Vector2(0, 1);

        public Vector2(Fix64 x, Fix64 y)
        {
            this.x = x;
            this.y = y;
        }

        /// <summary>
        /// 长度
        /// </summary>
        public Fix64 magnitude { get { return Fix64.Sqrt(Dot(this, this)); } }

        public static Vector2 operator +(Vector2 a, Vector2 b) { return new Vector2(a.x + b.x, a.y + b.y); }
        public static Vector2 operator -(Vector2 a, Vector2 b) { return new Vector2(a.x - b.x, a.y - b.y); }
        public static bool operator ==(Vector2 a, Vector2 b) { return a.x == b.x && a.y == b.y; }
        public static bool operator !=(Vector2 a, Vector2 b) { return !(a == b); }
        public override bool Equals(object obj) { return obj is Vector2 && this == (Vector2)obj; }
        /// <summary>
        /// Multiplying y's hash by 31 makes (a,b) and (b,a) hash differently in most cases.
        /// </summary>
        public override int GetHashCode() { return x.GetHashCode() ^ (y.GetHashCode() * 31); }

        public static Fix64 Dot(Vector2 a, Vector2 b)
        {
            return a.x * b.x + a.y * b.y;
        }

        /// <summary>
        /// 距离的平方,没有开方
        /// </summary>
        public static Fix64 SqrDistance(Vector2 a, Vector2 b)
        {
            // Comparing squared distances gives the same order as true distances without calling
            // Fix64.Sqrt.
            Vector2 d = a - b;
            return Dot(d, d);
        }

        /// <summary>
        /// 最近的点: the element of points nearest to point, the first one on a tie.
        /// </summary>
        public static Vector2 GetNearPointer(Vector2 point, Vector2[] points)
        {
            // An empty points array throws IndexOutOfRangeException here. For point (0,0) and
            // points (2,0),(0,1),(1,0), the squared distances are 4, 1 and 1, so (0,1) is
            // returned.
            Vector2 near = points[0];
            Fix64 min = SqrDistance(point, near);
            for (int i = 1; i < points.Length; i++)
            {
                Fix64 d = SqrDistance(point, points[i]);
                if (d < min)
                {
                    min = d;
                    near = points[i];
                }
            }
            return near;
        }

        /// <summary>
        /// Turns point about center by angle degrees, counter-clockwise for a positive angle.
        /// </summary>
        public static Vector2 Rotate(Vector2 center, Vector2 point, Fix64 angle)
        {
            // Sin folds multiples of 90 exactly. Rotating (1,0) about the origin by 90 therefore
            // uses cos 0 and sin 1 and gives exactly (0,1).
            Fix64 cos = Fix64.Cos(angle);
            Fix64 sin = Fix64.Sin(angle);
            Vector2 d = point - center;
            return new Vector2(center.x + d.x * cos - d.y * sin, center.y + d.x * sin + d.y * cos);
        }
    }
}
