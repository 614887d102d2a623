/*
 * Describes a rectangle for the Ploy shape interface, given by its centre, width and height.
 * oriPoints works out the four corners fresh on each read. The constructor stores one such set of
 * corners in pointers.
 */
namespace JalvaDor.Geometry.LockStep
{
    /// <summary>
    /// 确定性矩形容器: Width x Height around Center.
    /// </summary>
    public class Rect : Ploy
    {
        public Fix64 Width;
        public Fix64 Height;
        public Vector2 Center { get; set; }
        /// <summary>
        /// 四个角,从左下角开始逆时针
        /// </summary>
        Vector2[] Ploy.oriPoints
        {
            get
            {
                // Width / 2 is exact in Fix64 for any width. For example, centre (0,0) with width
                // 2 and height 2 gives (-1,-1), (1,-1), (1,1), (-1,1).
                Fix64 w = Width / 2;
                Fix64 h = Height / 2;
                return new Vector2[]
                {
                    new Vector2(Center.x - w, Center.y - h),
                    new Vector2(Center.x + w, Center.y - h),
                    new Vector2(Center.x + w, Center.y + h),
                    new Vector2(Center.x - w, Center.y + h)
                };
            }
        }
        Vector2[] Ploy.pointers { get; set; }

        public Rect(Vector2 center, Fix64 width, Fix64 height)
        {
            this.Center = center;
            this.Width = width;
            this.Height = height;
            Ploy ploy = this;
            // pointers holds the corners from construction time; later changes to Width, Height or
            // Center do not reach it unless it is set again.
            ploy.pointers = ploy.oriPoints;
        }
    }
}
