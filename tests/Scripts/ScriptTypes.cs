// Script-defined enums, structs and class hierarchies; run through the interpreter and natively.
using System.Numerics;

public enum Color { Red, Green, Blue }
public struct Inner { public int Z; }
public struct Pt
{
    public int X, Y; public Vector3 V; public Inner I;
    public Pt(int x, int y) { X = x; Y = y; V = new Vector3(x, y, 0); }
}
public class Bag { public Pt P; public int N; }
public class A { public int a; public float fa; public string s = "x"; public int Sum() => a + (int)fa; public virtual int V() => 1; }
public class B : A { public int b; public string t; public override int V() => 2 + b + a; }
public class C : B { public int Base() => base.V(); }
public abstract class Shape { public abstract int Area(); public int Twice() => Area() * 2; }
public class Sq : Shape { public int k; public Sq(int k) { this.k = k; } public override int Area() => k * k; }

public static class T
{
    public static int Enums(int k) { var c = (Color)k; return c == Color.Green ? 1 : c == Color.Blue ? 2 : 0; }
    public static int EnumArg(Color c) => (int)c * 10 + (c > Color.Red ? 1 : 0);
    public static int StructField(int x) { var b = new Bag(); b.P = new Pt(2, x); b.N = 1; return b.P.X * 100 + b.P.Y + (int)b.P.V.Y * 1000 + b.N; }
    public static int StructArray(int x) { var arr = new Pt[3]; arr[1] = new Pt(x, 2); arr[2].X = x * 2; return arr[1].X + arr[0].Y * 5 + arr[2].X * 100 + arr.Length; }
    public static float Inherit(int x) { var o = new B(); o.a = x; o.b = 2; o.fa = 3.5f; o.t = "yy"; return o.a + o.b * 10 + o.fa * 100 + o.Sum() * 1000 + o.s.Length + o.t.Length * 10000; }
    public static int Virt(int x) { A o = x > 0 ? new B { b = x } : new A(); return o.V(); }
    public static int Abstract(int k) { Shape s = new Sq(k); return s.Twice() + s.Area(); }
    public static int BaseCall(int k) { A o = new C { b = k }; return o.V() * 100 + ((C)o).Base(); }
    public static int CopyField(int k) { var b = new Bag(); var q = b.P; q.X = k; q.I.Z = 7; return b.P.X * 100 + q.X + b.P.I.Z * 1000 + q.I.Z; }
    public static int CopyElem(int k) { var a = new Pt[2]; var q = a[1]; q.X = k; q.I.Z = 3; a[0].X = 5; a[0] = default; return a[1].X * 100 + q.X + a[1].I.Z * 1000 + a[0].X; }
    public static int CopyLocal(int k) { var p = new Pt(); p.I.Z = k; var q = p; q.I.Z = 1; return p.I.Z * 10 + q.I.Z; }
}

