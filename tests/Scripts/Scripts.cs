// Scripts that the tests run through the interpreter and natively, to compare the results.
using System;
using System.Numerics;
using System.Threading;

public static class Scripts
{
    public static int SumTo(int n) { int s = 0; for (int i = 1; i <= n; i++) s += i; return s; }
    public static string Classify(int x) => x < 0 ? "neg" : x == 0 ? "zero" : "pos";
    public static int Fib(int n) => n < 2 ? n : Fib(n - 1) + Fib(n - 2);
    /// <summary>
    /// (uint)b turns a negative b into 2^32 + b before it is added, and % keeps the sign of r.
    /// </summary>
    public static long Mix(long a, int b) { long r = a * b - (a >> 2); r ^= 0x5555; return r % 1000003 + (uint)b; }
    public static double Poly(double x, float y) { double r = 0; for (int i = 0; i < 5; i++) r = r * x + y / (i + 1); return r; }
    public static int Switch(int k) { switch (k) { case 0: return 10; case 1: return 20; case 2: return 30; default: return -1; } }
    public static int Args(int a, int b) { a += b; b = a * 2; return a + b; }
    /// <summary>
    /// n must be at least 1; for n=3 the result is a[2]=4, plus 4, plus 3, which is 11.
    /// </summary>
    public static int Arrays(int n)
    {
        var a = new int[n];
        for (int i = 0; i < a.Length; i++) a[i] = i * i;
        var d = new double[] { 1.5, 2.5 };
        return a[n - 1] + (int)(d[0] + d[1]) + a.Length;
    }
    /// <summary>
    /// For x=1, w starts as (2,1,0) and becomes (2,10,0), so the result is 12 + Dot = 12 + 22 = 34.
    /// </summary>
    public static float Vectors(float x)
    {
        var v = new Vector3(x, 2, 3);
        var w = -v + new Vector3(1, 1, 1) * 3f;
        w.Y = 10;
        return w.X + w.Y + w.Z + Vector3.Dot(v, w);
    }
    public static int Objects(int n)
    {
        var p = new Point(n, 2);
        p.Move(3);
        // Created is static, so each call raises it and later calls return larger values.
        Point.Created++;
        return p.X * 100 + p.Y + Point.Created;
    }
    /// <summary>
    /// The loop has no exit, so this method never returns.
    /// </summary>
    public static int Loop() { int i = 0; while (true) i++; }
    /// <summary>
    /// There is no base case, so the recursion never ends.
    /// </summary>
    public static int Recurse(int n) => Recurse(n + 1) + 1;
    public static int RefWriteBack()
    {
        int local = 1;
        Interlocked.Increment(ref local);
        var p = new Point(5, 0);
        Interlocked.Add(ref p.X, 10);
        var arr = new int[] { 7, 8 };
        Interlocked.Exchange(ref arr[1], 40);
        int.TryParse("3", out int parsed);
        // The ref and out writes land in the local, the field and the element, giving 2000 + 150 +
        // 40 + 3 = 2193.
        return local * 1000 + p.X * 10 + arr[1] + parsed;
    }
    /// <summary>
    /// x and v are read before the calls change them; for x=5, a = 5 + 6 = 11 and r = 3 + 1 = 4,
    /// then v becomes 9, so the result is 11049.
    /// </summary>
    public static int RefAlias(int x) { int v = 3; int a = x + Interlocked.Increment(ref x); int r = v + (int.TryParse("9", out v) ? 1 : 0); return a * 1000 + r * 10 + v; }
}

public class Point
{
    public static int Created;
    public int X, Y;
    public Point(int x, int y) { X = x; Y = y; }
    public void Move(int d) { X += d; Y -= d; }
}

public class Tally
{
    public int Total = 5;
    /// <summary>
    /// Total persists on the instance, so with a start of 5, Add(2) returns 7 and Add(2) again
    /// returns 9.
    /// </summary>
    public int Add(int k) { Total += k; return Total; }
    public int Get() => Total;
}
