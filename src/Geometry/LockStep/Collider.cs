/*
 * Tests this collider's shape against another with the separating axis theorem. It gathers
 * candidate axes: the edge normals of each polygon and, when a circle is involved, the direction
 * from the circle center to the nearest polygon vertex. It projects both shapes onto each axis,
 * widens circle projections by their radius, and reports a collision only when no axis separates
 * the two intervals. Two circles skip this and use Circle.intersect.
 */
using System.Collections.Generic;

namespace JalvaDor.Geometry.LockStep
{
    /// <summary>
    /// 碰撞体组件
    /// </summary>
    public class Collider
    {
        /// <summary>
        /// LogicObjectMgr skips any collider whose Enable is false.
        /// </summary>
        public bool Enable { get; set; }
        /// <summary>
        /// 二维多边形碰撞体(碰撞检测时注意逆时针获取的坐标间才能检测)
        /// </summary>
        public Ploy ploy { get; }
        public Collider(Ploy ploy)
        {
            this.ploy = ploy;
        }
        /// <summary>
        /// 将多边形根据坐标系投影为线段
        /// </summary>
        /// <param name="axis">坐标系比如:X、Y</param>
        /// <param name="points">多边形角顶点</param>
        /// <returns>返回(min,max)</returns>
        private Vector2 GetDotSegment(Vector2 axis, Vector2[] points)
        {
            //预设最小值
            var min = Vector2.Dot(points[0], axis);
            // The interval is returned packed into a Vector2 as (min, max). points must hold at
            // least one entry, since points[0] is read unconditionally.
            var max = min;
            int len = points.Length;
            for (int i = 1; i < len; i++)
            {
                var v = Vector2.Dot(points[i], axis);
                if (v < min)
                {
                    min = v;
                }
                if (v > max)
                {
                    max = v;
                }
            }
            return new Vector2(min, max);
        }
        /// <summary>
        /// 多边形各边(含首尾相连的边)的法线,作为分离轴
        /// </summary>
        private static void AddEdgeNormals(List<Vector2> list, Vector2[] points)
        {
            int num = points.Length;
            for (int i = 0; i < num; i++)
            {
                // The modulo wraps the last vertex back to the first, so a polygon of n vertices
                // yields n edges.
                var edge = points[(i + 1) % num] - points[i];
                // Rotating the edge by 90 degrees gives a perpendicular axis without normalizing
                // it; edge (2, 0) gives axis (0, 2). The sign does not matter because only
                // interval overlap is tested.
                list.Add(new Vector2(-edge.y, edge.x));
            }
        }
        /// <summary>
        /// 碰撞检测(分离轴定理)
        /// 还是积极检测碰撞,比如:相离转向相交
        /// 相夹问题解决-设计为解决相切并排除相切的问题(相切)
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public bool CheckCollsion(Ploy other)
        {
            int num;
            List<Vector2> list = new List<Vector2>();
            //对图形进行分析,能简化的例如圆心分离轴检查简化
            if (other is Circle)
            {
                //当圆形与圆形的碰撞
                if (this.ploy is Circle)
                {
                    /* 
                     圆圆碰撞检测  
                     方法1：圆心xy距离是否小于半径和  
                     方法2：圆心到线段的最短距离是否小于等于圆形半径  
                     */
                    return (other as Circle).intersect(this.ploy as Circle);
                }
                //圆形与多边形碰撞时,轴为圆心到最近顶点的方向和多边形各边的法线
                var pnt = Vector2.GetNearPointer(other.Center, this.ploy.pointers);
                // This axis is needed besides the edge normals because a circle can lie beyond a
                // polygon corner where no edge normal separates the two shapes.
                list.Add(pnt - other.Center);
                AddEdgeNormals(list, this.ploy.pointers);
            }
            else
            {
                //当碰撞元素另一半为圆形(同理)
                if (this.ploy is Circle)
                {
                    var pnt = Vector2.GetNearPointer(this.ploy.Center, other.pointers);
                    list.Add(pnt - this.ploy.Center);
                    AddEdgeNormals(list, other.pointers);
                }
                else
                {
                    //添加两个多边形各边的法线
                    AddEdgeNormals(list, this.ploy.pointers);
                    AddEdgeNormals(list, other.pointers);
                }
            }

            //这里开始实现集合分离轴检测的碰撞算法，实则是集合投影分离轴获取Min与Max值.然后比较value
            num = list.Count;
            // Any axis whose intervals do not overlap ends the test with false. Intervals that
            // merely touch count as overlapping, so touching shapes collide here.
            for (int i = 0; i < num; i++)
            {
                // For a circle, pointers holds only its center, so this gives a zero-width
                // interval at the center's projection before the radius is added.
                var self_minmax = GetDotSegment(list[i], this.ploy.pointers);
                var o_minmax = GetDotSegment(list[i], other.pointers);
                if (this.ploy is Circle)
                {
                    // Axes are not unit length, so projected distances are scaled by the axis
                    // length, and the radius is scaled the same way: R = 1 on axis (0, 2) widens
                    // the center's projection by 2 on each side.
                    Fix64 r = (this.ploy as Circle).R * list[i].magnitude;
                    self_minmax += new Vector2(-r, r);
                }
                if (other is Circle)
                {
                    Fix64 r = (other as Circle).R * list[i].magnitude;
                    o_minmax += new Vector2(-r, r);
                }
                //分离条件:一个线段的x的值大于另一个的y的值。相互间即可.
                if (o_minmax.x > self_minmax.y || self_minmax.x > o_minmax.y)
                {
                    //不可能碰撞
                    return false;
                }
            }
            //可能碰撞
            return true;
        }
    }
}
