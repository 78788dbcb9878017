// An example script: compiled by `dotnet build examples/Example` and run by the interpreter, e.g.
// dotnet run --project src -- examples/Example/bin/Debug/net10.0/Example.dll Example.Fib 20
using System;
using System.Numerics;

public static class Example
{
    public static int Fib(int n) => n < 2 ? n : Fib(n - 1) + Fib(n - 2);

    public static double Hypot(double a, double b) => Math.Sqrt(a * a + b * b);

    public static long Factorial(int n)
    {
        long r = 1;
        for (int i = 2; i <= n; i++) r *= i;
        return r;
    }

    /// <summary>Length of (x, y, z) * 2 + (1, 1, 1).</summary>
    public static float Stretch(float x, float y, float z)
    {
        var v = new Vector3(x, y, z) * 2f + Vector3.One;
        return v.Length();
    }
}

public class Counter
{
    public int Count;
    public float Step = 1.5f;

    public float Add(int times)
    {
        Count += times;
        return Count * Step;
    }
}
