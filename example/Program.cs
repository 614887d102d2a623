// A short tour of JalvaDor: logging, a coroutine and a collision check.
using System;
using System.Collections;
using System.Text;
using JalvaDor.Basic;
using JalvaDor.Debug;
using JalvaDor.Geometry.LockStep;

class Ball : LogicObject { }

static class Program
{
    static IEnumerator CountDown()
    {
        for (int i = 3; i > 0; i--)
        {
            Console.WriteLine("coroutine: " + i);
            yield return new WaitFrame(1);
        }
        Console.WriteLine("coroutine: done");
    }

    static void Main()
    {
        LogPool.Start(new LogConfig());
        JalvaDor.Debug.Debug.Error("example started");
        Console.Write("log: " + LogPool.GetLog(DebugLevel.Error));

        Coroutine.StartCoroutine(CountDown());
        for (int frame = 0; frame < 7; frame++)
        {
            Coroutine.Update(new StringBuilder());
        }

        var a = new Ball { collider = new Collider(new Circle(Vector2.Zero, 1)) { Enable = true } };
        var b = new Ball { MyPosition = new Vector2((Fix64)1.5, 0), collider = new Collider(new Rect(Vector2.Zero, 2, 2)) { Enable = true } };
        b.CollisionEvt += other => Console.WriteLine("collision: the ball at " + other.MyPosition.x + " hit the box");
        a.Awake();
        b.Awake();
        LogicObjectMgr.CheckCollision();
        LogPool.Flush();
    }
}
