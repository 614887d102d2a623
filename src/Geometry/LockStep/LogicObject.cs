/*
 * Base for game objects with a Fix64 position and angle that keep cached right and up vectors and
 * a collider polygon placed at their pose. Awake registers the object with LogicObjectMgr, and
 * Destroy clears the collider and obj and unregisters it. UpdateCollider has to be called to move
 * the polygon points, and it skips work when the pose has not changed since the last rebuild.
 */
using System;

namespace JalvaDor.Geometry.LockStep
{
    public abstract class LogicObject
    {
        /// <summary>
        /// 角度
        /// </summary>
        private Fix64 m_Angle;

        public object obj;

        private Collider m_collider;

        public Vector2 MyPosition { get; set; }
        public Fix64 Angle
        {
            get
            {
                return m_Angle;
            }
            set
            {
                // Only a changed angle recomputes right and up.
                if (m_Angle != value)
                {
                    m_Angle = value;
                    UpdateDir();
                }
            }
        }

        private Vector2 m_right = Vector2.right;

        public Vector2 right { get { return m_right; } }

        private Vector2 m_up = Vector2.up;

        public Vector2 up { get { return m_up; } }

        public virtual void Awake()
        {
            LogicObjectMgr.AddLogicObjec(this);
            UpdateCollider();
        }

        public void Destroy()
        {
            collider = null;
            obj = null;
            LogicObjectMgr.RemoveLogicObjec(this);
        }

        public Collider collider
        {
            get { return m_collider; }
            set
            {
                m_collider = value;
                // Setting firstFrame makes the next UpdateCollider rebuild the points even if the
                // pose matches the one cached for the previous collider.
                firstFrame = true;
                if (m_collider != null)
                {
                    UpdateCollider();
                }
            }
        }

        public event Action<LogicObject> CollisionEvt;
        public void Collision(LogicObject other)
        {
            if(CollisionEvt != null)
            {
                CollisionEvt(other);
            }
        }

        private Vector2 lastPosition;
        private Fix64 lastAngle;
        private bool firstFrame = true;
        public void UpdateCollider()
        {
            if(collider == null)
            {
                return;
            }

            // An unchanged angle and position mean the cached points still hold.
            if (!firstFrame && lastAngle == Angle && lastPosition == MyPosition)
            {
                return;
            }

            collider.ploy.Center = MyPosition;
            int count = collider.ploy.oriPoints.Length;

            // The point buffer is sized from oriPoints once and then reused.
            if (collider.ploy.pointers == null)
                collider.ploy.pointers = new Vector2[count];

            for (int i = 0; i < count; i++)
            {
                // Each point comes from Vector2.Rotate with Center, its original point and Angle.
                collider.ploy.pointers[i] = Vector2.Rotate(collider.ploy.Center, collider.ploy.oriPoints[i], Angle);
            }

            firstFrame = false;
            lastAngle = Angle;
            lastPosition = MyPosition;
        }

        public void UpdateDir()
        {
            // Both vectors come from the fixed axes rotated about Zero by Angle.
            m_right = Vector2.Rotate(Vector2.Zero, Vector2.right, Angle);
            m_up = Vector2.Rotate(Vector2.Zero, Vector2.up, Angle);
        }
    }
}
