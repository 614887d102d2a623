/*
 * Static registry of logic objects that runs collision detection. CheckCollision() tests every
 * pair of enabled colliders once and records the colliding pairs; only after all tests does it
 * notify both objects of each pair. CheckCollision(Ploy) instead lists the objects whose colliders
 * overlap an arbitrary shape.
 */
using System.Collections.Generic;

namespace JalvaDor.Geometry.LockStep
{
    /// <summary>
    /// 碰撞的管理
    /// 待优化的管理
    /// </summary>
    public static class LogicObjectMgr
    {
        /// <summary>
        /// 所有可碰撞的逻辑对象集合
        /// </summary>
        public static List<LogicObject> logicObjects = new List<LogicObject>();
        /// <summary>
        /// Cleared and rebuilt on every CheckCollision() call, then kept until the next one.
        /// </summary>
        private static List<CollisionCouple> Collided = new List<CollisionCouple>();
        /// <summary>
        /// 添加碰撞对象
        /// </summary>
        /// <param name="logicObject"></param>
        /// <returns></returns>
        public static bool AddLogicObjec(LogicObject logicObject)
        {
            // Rejects null and duplicates, so each object appears once and is never paired with
            // itself.
            if(logicObject==null || logicObjects.Contains(logicObject))
            {
                return false;
            }
            logicObjects.Add(logicObject);
            return true;
        }
        /// <summary>
        /// 移除碰撞对象
        /// </summary>
        /// <param name="logicObject"></param>
        /// <returns></returns>
        public static bool RemoveLogicObjec(LogicObject logicObject)
        {
            return logicObjects.Remove(logicObject);
        }
        /// <summary>
        /// 碰撞检查
        /// </summary>
        public static void CheckCollision()
        {
            //清除上帧碰撞数据
            Collided.Clear();
            int cnt = logicObjects.Count;
            // cnt is read before the loops. Starting j at i + 1 tests each unordered pair exactly
            // once: with 3 objects the pairs are (0,1), (0,2) and (1,2).
            for (int i = 0; i < cnt; i++)
            {
                if (logicObjects[i].collider == null || logicObjects[i].collider.Enable==false)
                {
                    continue;
                }
                for (int j = i + 1; j < cnt; j++)
                {
                    //碰撞管理碰撞器未开启跳过
                    if (logicObjects[j].collider == null || logicObjects[j].collider.Enable == false)
                    {
                        continue;
                    }
                    // The test runs from object i's collider against object j's shape. The pair is
                    // stored rather than handled at once, so handlers run only after every pair
                    // has been tested.
                    if(logicObjects[i].collider.CheckCollsion(logicObjects[j].collider.ploy))
                    {
                        //添加成功碰撞
                        Collided.Add(new CollisionCouple(logicObjects[i], logicObjects[j]));
                    }
                }
            }
            // Collisions are dispatched only after all tests finish, in the order the pairs were
            // found.
            cnt = Collided.Count;
            for(int i=0;i<cnt;i++)
            {
                //分别执行碰撞间的碰撞处理
                Collided[i].DoCollisionEvt();
            }
        }
        /// <summary>
        /// 指定碰撞体,范围外的碰撞体将不会触发碰撞逻辑
        /// </summary>
        /// <param name="ploy"></param>
        public static LogicObject[] CheckCollision(Ploy ploy)
        {
            List<LogicObject> list = new List<LogicObject>();
            int cnt = logicObjects.Count;
            for (int j = 0; j < cnt; j++)
            {
                // An object counts only if it has an enabled collider that overlaps the given
                // shape; the result is an empty array when none do.
                if (logicObjects[j].collider != null && logicObjects[j].collider.Enable && logicObjects[j].collider.CheckCollsion(ploy))
                {
                    list.Add(logicObjects[j]);
                }
            }
            return list.ToArray();
        }
        private class CollisionCouple
        {
            public LogicObject a;
            public LogicObject b;
            /// <summary>
            /// 无视先后顺序
            /// </summary>
            /// <param name="a"></param>
            /// <param name="b"></param>
            public CollisionCouple(LogicObject a, LogicObject b)
            {
                this.a = a;
                this.b = b;
            }
            /// <summary>
            /// 处理相互间的碰撞
            /// </summary>
            public void DoCollisionEvt()
            {
                // Both sides are notified, a with b and then b with a, so the order of a and b in
                // the pair does not decide who receives the event.
                a.Collision(b);
                b.Collision(a);
            }
        }
    }
}
