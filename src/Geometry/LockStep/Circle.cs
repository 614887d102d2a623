/*
 * Circle shape for the lock-step geometry. It tests points, segments, other circles and
 * axis-aligned rectangles by comparing squared distances with the squared radius, so no square
 * root is taken. It exposes its center as the single point that Collider projects onto separating
 * axes.
 */
namespace JalvaDor.Geometry.LockStep
{
    /// <summary>
    /// 确定性圆形容器,相交方法中全部没有开方
    /// </summary>
    public class Circle : Ploy
    {
        /// <summary>
        /// 半径
        /// </summary>
        public Fix64 R;
        public Vector2 Center { get; set; }
        /// <summary>
        /// 这个与下部重复先使用一层
        /// </summary>
        Vector2[] Ploy.oriPoints { get { return new Vector2[] { Center }; } }
        /// <summary>
        /// Set once in the constructor to hold only the center passed there; Collider reads this
        /// array as the shape's vertex list.
        /// </summary>
        Vector2[] Ploy.pointers { get; set; }
        /// <summary>
        /// 平方半径
        /// </summary>
        public Fix64 sqrR { get { return R * R; } }
        /// <summary>
        /// 根据圆心,半径
        /// </summary>
        /// <param name="center"></param>
        /// <param name="r"></param>
        public Circle(Vector2 center, Fix64 r)
        {
            this.Center = center;
            this.R = r;
            ((Ploy)this).pointers = new Vector2[] { center };
        }
        /// <summary>
        /// 点内部
        /// </summary>
        /// <param name="point"></param>
        /// <returns></returns>
        public bool Internal(Vector2 point)
        {
            // The boundary counts as inside: with R = 2, a point at distance 2 gives 4 <= 4, which
            // is true.
            return Vector2.SqrDistance(point, this.Center) <= R * R;
        }
        /// <summary>
        /// 线段内部
        /// </summary>
        public bool Internal(Segment segment)
        {
            // A circle is convex, so both endpoints inside means the whole segment is inside.
            return this.Internal(segment.L) && this.Internal(segment.R);
        }
        /// <summary>
        /// 切线
        /// </summary>
        public bool Tangent(Segment segment)
        {
            // Tangent, Intersect and Apart compare the same value with sqrR by ==, < and >, so
            // exactly one of them is true for any segment.
            return segment.SqrBeeline(Center) == sqrR;
        }
        /// <summary>
        /// 相交
        /// </summary>
        public bool Intersect(Segment segment)
        {
            return segment.SqrBeeline(Center) < sqrR;
        }
        /// <summary>
        /// 相离
        /// </summary>
        public bool Apart(Segment segment)
        {
            return segment.SqrBeeline(Center) > sqrR;
        }
        /// <summary>
        /// 相交
        /// </summary>
        public bool intersect(Circle circle)
        {
            Fix64 t = circle.R + R;
            // Squaring the sum avoids a square root. Contact counts as no intersection: radii 1
            // and 2 with centers 3 apart give 9 < 9, which is false.
            t = t * t;
            //circle.Center 到 Center的距离平方小于半径和的平方则相交,否则相离
            return Vector2.SqrDistance(circle.Center, this.Center) < t;
        }
        /// <summary>
        /// 相交(圆与矩形,矩形按Center轴对齐):矩形上离圆心最近的点到圆心的距离平方小于半径平方则相交
        /// </summary>
        public bool intersect(Rect rect)
        {
            Fix64 w = rect.Width / 2;
            Fix64 h = rect.Height / 2;
            // Clamps the circle center into the rectangle on each axis to get the rectangle point
            // nearest to it. Example: rect center (0,0), width 4, height 2 and circle center (5,
            // 0.5) give x = 2, y = 0.5 and a squared distance of 9.
            Fix64 x = Center.x < rect.Center.x - w ? rect.Center.x - w : Center.x > rect.Center.x + w ? rect.Center.x + w : Center.x;
            Fix64 y = Center.y < rect.Center.y - h ? rect.Center.y - h : Center.y > rect.Center.y + h ? rect.Center.y + h : Center.y;
            return Vector2.SqrDistance(new Vector2(x, y), this.Center) < sqrR;
        }
    }
}
