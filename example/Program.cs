// A short tour of JalvaDor: logging, a SQLite table, a coroutine and a collision check.
using System;
using System.Collections;
using System.Data.SQLite;
using System.IO;
using System.Text;
using JalvaDor.Basic;
using JalvaDor.DB;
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
            // Each yield suspends the iterator here, and the loop goes on only when whatever
            // drives it calls MoveNext again.
            yield return new WaitFrame(1);
        }
        Console.WriteLine("coroutine: done");
    }

    static void Main()
    {
        LogPool.Start(new LogConfig());
        JalvaDor.Debug.Debug.Error("example started");
        Console.Write("log: " + LogPool.GetLog(DebugLevel.Error));

        string file = Path.Combine(Path.GetTempPath(), "jalvador-example.db");
        // Removing the file first keeps the create table below from meeting a table left by an
        // earlier run; File.Delete does not throw if the file is absent.
        File.Delete(file);
        var sqlite = new SQLite(new SqlConfig { verison = "3" });
        sqlite.ExecuteSql(file, "create table scores (name text, score integer)");
        // The values are bound by name to @name and @score instead of being pasted into the SQL
        // text.
        sqlite.ExecuteSql(file, "insert into scores values (@name, @score)", new[] { new SQLiteParameter("@name", "alice"), new SQLiteParameter("@score", 42) });
        var row = sqlite.Select(file, "scores").Rows[0];
        Console.WriteLine("sqlite: " + row["name"] + " scored " + row["score"]);

        Coroutine.StartCoroutine(CountDown());
        for (int frame = 0; frame < 7; frame++)
        {
            // Seven updates are driven by hand, each with a new StringBuilder.
            Coroutine.Update(new StringBuilder());
        }

        var a = new Ball { collider = new Collider(new Circle(Vector2.Zero, 1)) { Enable = true } };
        // The double 1.5 becomes 1.5 × 2^32 rounded, the exact raw value 6442450944.
        var b = new Ball { MyPosition = new Vector2((Fix64)1.5, 0), collider = new Collider(new Rect(Vector2.Zero, 2, 2)) { Enable = true } };
        b.CollisionEvt += other => Console.WriteLine("collision: the ball at " + other.MyPosition.x + " hit the box");
        a.Awake();
        b.Awake();
        LogicObjectMgr.CheckCollision();
        LogPool.Flush();
    }
}
