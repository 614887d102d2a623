namespace JalvaDor.Geometry.LockStep
{
    /// <summary>
    /// 线段, from L to R.
    /// </summary>
    public struct Segment
    {
        public Vector2 L;
        public Vector2 R;

        public Segment(Vector2 l, Vector2 r)
        {
            this.L = l;
            this.R = r;
        }

        /// <summary>
        /// 点到线段最短距离的平方,没有开方: the distance to the closest point, clamped to the
        /// segment.
        /// </summary>
        public Fix64 SqrBeeline(Vector2 point)
        {
            Vector2 d = R - L;
            Fix64 len = Vector2.Dot(d, d);
            Fix64 t = len == 0 ? 0 : Vector2.Dot(point - L, d) / len;
            if (t <= 0) return Vector2.SqrDistance(point, L);
            if (t >= 1) return Vector2.SqrDistance(point, R);
            return Vector2.SqrDistance(point, new Vector2(L.x + d.x * t, L.y + d.y * t));
        }
    }
}
