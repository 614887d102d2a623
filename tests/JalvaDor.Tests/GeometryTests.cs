/*
 * Checks the lockstep geometry layer on hand-worked figures: Fix64 fixed-point arithmetic against
 * double results, circle containment and crossing tests, collider overlap between circles,
 * rectangles and arbitrary polygons, and objects whose rotation moves their collider points. Make
 * places a shape at a position and angle on a new object. The manager test registers objects with
 * Awake, relies on the shared manager to find them, and unregisters them with Destroy in finally.
 */
using System;
using System.Collections.Generic;
using JalvaDor.Geometry.LockStep;
using Xunit;

namespace JalvaDor.Tests
{
    public class GeometryTests
    {
        /// <summary>The caller's part: LogicObject is abstract.</summary>
        class Obj : LogicObject { }

        /// <summary>The caller's part: a shape given by its points, for triangles.</summary>
        class Polygon : Ploy
        {
            public Vector2 Center { get; set; }
            public Vector2[] pointers { get; set; }
            public Vector2[] oriPoints { get { return pointers; } }
        }

        /// <summary>
        /// Converts through double, so values such as 2.3 carry Fix64's rounding.
        /// </summary>
        static Vector2 V(double x, double y) { return new Vector2((Fix64)x, (Fix64)y); }

        static Obj Make(Ploy ploy, Vector2 position, int angle = 0, bool enable = true)
        {
            return new Obj { MyPosition = position, Angle = angle, collider = new Collider(ploy) { Enable = enable } };
        }

        [Fact]
        public void Fix64KeepsSignPrecisionAndRefusesZeroDivisor()
        {
            // Sign survives multiplication and division: -1.5 × 2 = -3 and -7 / 2 = -3.5.
            Assert.Equal(-3, (double)((Fix64)(-1.5) * 2));
            Assert.Equal(-3.5, (double)((Fix64)(-7) / 2));
            Assert.True((Fix64)(-2) < 1 && -(Fix64)0.25 == (Fix64)(-0.25));
            // 40000² = 1.6e9 and 1e6 × 1024 = 1.024e9 come out exact, so these large products and
            // quotients stay in range.
            Assert.Equal(1.6e9, (double)((Fix64)40000 * (Fix64)40000));
            Assert.Equal(1.024e9, (double)((Fix64)1000000 / (Fix64)(1.0 / 1024)));
            // 1/3 is rounded, so 1/3 × 3 only matches 1 to 9 decimal places.
            Assert.Equal(1, (double)((Fix64)1 / 3 * 3), 9);
            Assert.Throws<DivideByZeroException>(() => (Fix64)1 / 0);
            Assert.Equal("2.5", ((Fix64)2.5).ToString());

            // Integer degrees at quarter turns give exactly 0, 1 or -1, including negative angles
            // and angles past 360.
            foreach (int a in new[] { -90, 0, 90, 180, 270, 450 })
            {
                Assert.Equal(Math.Round(Math.Sin(a * Math.PI / 180)), (double)Fix64.Sin(a));
                Assert.Equal(Math.Round(Math.Cos(a * Math.PI / 180)), (double)Fix64.Cos(a));
            }
            // Fractional Fix64 angles agree with Math.Sin and Math.Cos to 6 decimal places.
            foreach (double a in new[] { 30, 45, 123.4, -200, 359.9 })
            {
                Assert.Equal(Math.Sin(a * Math.PI / 180), (double)Fix64.Sin((Fix64)a), 6);
                Assert.Equal(Math.Cos(a * Math.PI / 180), (double)Fix64.Cos((Fix64)a), 6);
            }
            Assert.Equal(Math.Sqrt(2), (double)Fix64.Sqrt(2), 9);
            Assert.Equal(5, (double)V(3, 4).magnitude);
        }

        [Fact]
        public void CircleContainsTouchesAndCrosses()
        {
            var c = new Circle(Vector2.Zero, 2);
            // (1,1) is √2 ≈ 1.41 from the centre, inside radius 2, and (2,1) is √5 ≈ 2.24 away,
            // outside it.
            Assert.True(c.Internal(V(1, 1)));
            Assert.False(c.Internal(V(2, 1)));
            Assert.True(c.Internal(new Segment(V(-1, 0), V(1, 0))));
            var tangent = new Segment(V(-5, 2), V(5, 2));
            // The line y = 2 touches the circle only at (0, 2), so it counts as tangent and as
            // neither intersecting nor apart.
            Assert.True(c.Tangent(tangent));
            Assert.False(c.Intersect(tangent) || c.Apart(tangent));
            Assert.True(c.Intersect(new Segment(V(-5, 1), V(5, 1))));
            Assert.True(c.Apart(new Segment(V(-5, 3), V(5, 3))));
            // the line through it crosses the circle, the segment stops short
            Assert.True(c.Apart(new Segment(V(3, 0), V(5, 0))));

            // Centres 3 apart with radii 2 + 1.5 = 3.5 overlap, while centres 4 apart do not.
            Assert.True(c.intersect(new Circle(V(3, 0), (Fix64)1.5)));
            Assert.False(c.intersect(new Circle(V(4, 0), (Fix64)1.5)));
            // The 2×2 rectangle centred at (2.5, 0) reaches x = 1.5, inside the circle; the one at
            // (3, 3) is nearest at (2, 2), √8 ≈ 2.83 away; the one at (3, 0) only touches at (2,
            // 0), which does not count.
            Assert.True(c.intersect(new Rect(V(2.5, 0), 2, 2)));
            Assert.False(c.intersect(new Rect(V(3, 3), 2, 2)));
            Assert.False(c.intersect(new Rect(V(3, 0), 2, 2)));
        }

        [Fact]
        public void ColliderSeparatesCirclesAndPolygons()
        {
            var circle = Make(new Circle(Vector2.Zero, 2), Vector2.Zero);
            // The same circle pairs as above, now tested through colliders placed by position.
            Assert.True(circle.collider.CheckCollsion(Make(new Circle(Vector2.Zero, (Fix64)1.5), V(3, 0)).collider.ploy));
            Assert.False(circle.collider.CheckCollsion(Make(new Circle(Vector2.Zero, (Fix64)1.5), V(4, 0)).collider.ploy));

            var square = Make(new Rect(Vector2.Zero, 2, 2), Vector2.Zero);
            // Unrotated squares 2.3 apart leave a 0.3 gap because their half widths sum to 2;
            // turning one by 45 degrees extends its reach to √2 ≈ 1.41, and 1 + 1.41 > 2.3.
            Assert.False(square.collider.CheckCollsion(Make(new Rect(Vector2.Zero, 2, 2), V(2.3, 0)).collider.ploy));
            Assert.True(square.collider.CheckCollsion(Make(new Rect(Vector2.Zero, 2, 2), V(2.3, 0), 45).collider.ploy));

            // a square turned by 45 whose left corner (1.5, 0) lies inside the circle
            var diamond = Make(new Rect(Vector2.Zero, 2, 2), V(1.5 + Math.Sqrt(2), 0), 45);
            // Overlap is checked from both sides to confirm that the result holds whichever shape
            // asks.
            Assert.True(circle.collider.CheckCollsion(diamond.collider.ploy));
            Assert.True(diamond.collider.CheckCollsion(circle.collider.ploy));
            // A square centred at x = 4 starts at x = 3, beyond the circle's radius of 2.
            Assert.False(circle.collider.CheckCollsion(Make(new Rect(Vector2.Zero, 2, 2), V(4, 0)).collider.ploy));

            // apart only across a slanted edge: the triangles' own, then the other shape's closing one
            var triangle = new Collider(new Polygon { pointers = new[] { V(0, 0), V(4, 0), V(0, 4) } });
            // The first triangle fills x + y ≤ 4, and the second starts at x + y = 6.
            Assert.False(triangle.CheckCollsion(new Polygon { pointers = new[] { V(3, 3), V(5, 3), V(3, 5) } }));
            // The square spans 3 to 5 on both axes, and its nearest corner (3,3) lies on x + y =
            // 6, beyond the triangle's edge x + y = 4, which is the closing edge from its last
            // point back to its first.
            Assert.False(new Collider(new Rect(V(4, 4), 2, 2)).CheckCollsion(new Polygon { pointers = new[] { V(0, 4), V(0, 0), V(4, 0) } }));
            // This triangle overlaps the first one around (1,1).
            Assert.True(triangle.CheckCollsion(new Polygon { pointers = new[] { V(1, 1), V(5, 1), V(1, 5) } }));
            // a circle over the middle of a long edge, off its corners
            var plank = Make(new Rect(Vector2.Zero, 20, 2), Vector2.Zero);
            var above = Make(new Circle(Vector2.Zero, 1), V(3, 2.5));
            // The 20×2 plank spans y from −1 to 1; a unit circle at height 2.5 stays 0.5 clear of
            // it, while at height 1.5 it dips to 0.5 and overlaps.
            Assert.False(plank.collider.CheckCollsion(above.collider.ploy));
            Assert.False(above.collider.CheckCollsion(plank.collider.ploy));
            Assert.True(Make(new Circle(Vector2.Zero, 1), V(3, 1.5)).collider.CheckCollsion(plank.collider.ploy));
        }

        [Fact]
        public void LineGivesXAndY()
        {
            // The arguments are a, b and c of ax + by + c = 0, so for (1, 5): 2·1 − 5 + 3 = 0.
            var line = new Line(2, -1, 3); // y = 2x + 3
            Assert.Equal(5, (double)line.GetY(1));
            Assert.Equal(1, (double)line.GetX(5));
        }

        [Fact]
        public void LogicObjectTurnsDirectionAndCollider()
        {
            var obj = Make(new Rect(Vector2.Zero, 2, 2), V(10, 0));
            // UpdateCollider is called after Angle changes so the collider's points are rotated
            // and moved to the object's position.
            obj.Angle = 90;
            obj.UpdateCollider();
            // A 90-degree turn is counterclockwise: right becomes (0, 1) and up becomes (−1, 0).
            Assert.True(obj.right == Vector2.up);
            Assert.True(obj.up == V(-1, 0));
            // The square's corner offsets turn with the object and are added to (10, 0), giving
            // (11, −1) and (9, 1).
            Assert.True(obj.collider.ploy.pointers[0] == V(11, -1));
            Assert.True(obj.collider.ploy.pointers[2] == V(9, 1));
        }

        [Fact]
        public void ManagerRaisesBothEventsAndFindsObjectsInShape()
        {
            var a = Make(new Circle(Vector2.Zero, 1), Vector2.Zero);
            var b = Make(new Rect(Vector2.Zero, 2, 2), V(1.5, 0));
            // off has a disabled collider and bare has none, so neither may hit or be hit,
            // although both sit inside a.
            var off = Make(new Circle(Vector2.Zero, 1), V(0.5, 0), enable: false);
            var bare = new Obj { MyPosition = V(0.5, 0) };
            var hits = new List<string>();
            a.CollisionEvt += o => hits.Add("a-" + (o == b ? "b" : "?"));
            b.CollisionEvt += o => hits.Add("b-" + (o == a ? "a" : "?"));
            off.CollisionEvt += o => hits.Add("off");
            // Awake registers each object with the shared manager.
            foreach (var o in new[] { a, b, off, bare }) o.Awake();
            try
            {
                LogicObjectMgr.CheckCollision();
                // Only a and b overlap, since a reaches x = 1 and b starts at x = 0.5; each gets
                // the event naming the other.
                Assert.Equal(new[] { "a-b", "b-a" }, hits);
                // The query circle covers x from 1.7 to 2.7, reaching b, which extends to 2.5, but
                // not a, which ends at 1.
                Assert.Equal(new LogicObject[] { b }, LogicObjectMgr.CheckCollision(new Circle(V(2.2, 0), (Fix64)0.5)));
                Assert.Empty(LogicObjectMgr.CheckCollision(new Rect(V(0.5, 5), 1, 1)));
            }
            finally
            {
                // Destroy unregisters the objects so they do not remain in the static manager for
                // other tests.
                foreach (var o in new[] { a, b, off, bare }) o.Destroy();
            }
        }
    }
}
