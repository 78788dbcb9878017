// Script-defined enums, structs and class hierarchies, and ordinary C# that compiles to address
// arithmetic, array initializers and host members; run through the interpreter and natively.
using System;
using System.Collections.Generic;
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
public class Holder { public Vector3 V; public static Vector3 S = new Vector3(1, 2, 3); }
public static class Table { public static readonly int[] Data = { 5, 6, 7, 8 }; }

public static class T
{
    public static int Enums(int k) { var c = (Color)k; return c == Color.Green ? 1 : c == Color.Blue ? 2 : 0; }
    public static int EnumArg(Color c) => (int)c * 10 + (c > Color.Red ? 1 : 0);
    /// <summary>
    /// Pt's constructor sets X=2, Y=x and V=(2, x, 0), so V.Y repeats x; for x=3 the result is 200
    /// + 3 + 3000 + 1 = 3204.
    /// </summary>
    public static int StructField(int x) { var b = new Bag(); b.P = new Pt(2, x); b.N = 1; return b.P.X * 100 + b.P.Y + (int)b.P.V.Y * 1000 + b.N; }
    /// <summary>
    /// arr[2].X is written in place in the array, while arr[0] stays default; for x=1 the result is
    /// 1 + 0 + 200 + 3 = 204.
    /// </summary>
    public static int StructArray(int x) { var arr = new Pt[3]; arr[1] = new Pt(x, 2); arr[2].X = x * 2; return arr[1].X + arr[0].Y * 5 + arr[2].X * 100 + arr.Length; }
    /// <summary>
    /// Sum truncates fa, so for x=1 it gives 1 + 3 = 4, and the field initializer leaves s as "x";
    /// the result is 1 + 20 + 350 + 4000 + 1 + 20000 = 24372.
    /// </summary>
    public static float Inherit(int x) { var o = new B(); o.a = x; o.b = 2; o.fa = 3.5f; o.t = "yy"; return o.a + o.b * 10 + o.fa * 100 + o.Sum() * 1000 + o.s.Length + o.t.Length * 10000; }
    public static int Virt(int x) { A o = x > 0 ? new B { b = x } : new A(); return o.V(); }
    public static int Abstract(int k) { Shape s = new Sq(k); return s.Twice() + s.Area(); }
    /// <summary>
    /// C inherits B's override, and base.V() inside C also resolves to B.V, so both calls give 2 +
    /// k; for k=1 the result is 303.
    /// </summary>
    public static int BaseCall(int k) { A o = new C { b = k }; return o.V() * 100 + ((C)o).Base(); }
    /// <summary>
    /// q is a copy of b.P, so neither write reaches the bag; for k=4 the result is 0 + 4 + 0 + 7 =
    /// 11.
    /// </summary>
    public static int CopyField(int k) { var b = new Bag(); var q = b.P; q.X = k; q.I.Z = 7; return b.P.X * 100 + q.X + b.P.I.Z * 1000 + q.I.Z; }
    /// <summary>
    /// Writes to q leave a[1] untouched, and assigning default wipes a[0].X, so the result is just
    /// k.
    /// </summary>
    public static int CopyElem(int k) { var a = new Pt[2]; var q = a[1]; q.X = k; q.I.Z = 3; a[0].X = 5; a[0] = default; return a[1].X * 100 + q.X + a[1].I.Z * 1000 + a[0].X; }
    public static int CopyLocal(int k) { var p = new Pt(); p.I.Z = k; var q = p; q.I.Z = 1; return p.I.Z * 10 + q.I.Z; }
}

public static class L
{
    public static float LocalStruct(float x) { var v = new Vector3(x, 0, 0); v.X += 1; v.Y -= 2; return v.X * 10 + v.Y; }
    /// <summary>
    /// Arguments are evaluated left to right, so the first Distance sees p before p.X becomes 7,
    /// and the second sees (7,0,0) against default; for x=4 the result is 3 * 10 + 7 = 37.
    /// </summary>
    public static float StoreAlias(float x) { var p = new Vector3(x, 0, 0); float a = Vector3.Distance(p, new Vector3(p.X = 7, 0, 0)); return a * 10 + Vector3.Distance(p, p = default); }
    /// <summary>
    /// Each i is added to a[i % 3]; for n=5 the array becomes [3,5,2], then a[1]++ makes 6, so the
    /// result is 3 + 60 + 200 = 263.
    /// </summary>
    public static int ArrayElem(int n) { var a = new int[3]; for (int i = 0; i < n; i++) a[i % 3] += i; a[1]++; return a[0] + a[1] * 10 + a[2] * 100; }
    public static double DoubleElem(double d) { var a = new double[2]; a[1] += d; a[1] *= 3; return a[1]; }
    public static float FieldStruct(float d) { var b = new Holder(); b.V.Y += d; b.V.X = 3; return b.V.Y + b.V.X; }
    /// <summary>
    /// Holder.S is static and updated in place, so Z keeps growing across calls: starting from 3,
    /// d=1 returns 4, then 5.
    /// </summary>
    public static float StaticStruct(float d) { Holder.S.Z += d; return Holder.S.Z; }
    public static int ScriptStruct(int a) { var p = new Pt { X = a, Y = 2 }; p.X += 3; var q = p; q.Y = 9; return p.X * 10 + p.Y + q.Y * 100; }
    /// <summary>
    /// n must be at least 1, since a[n - 1] is indexed; for n=3 the result is 2 + (-1) = 1.
    /// </summary>
    public static float VecArray(int n) { var a = new Vector3[n]; for (int i = 0; i < n; i++) { a[i].X += i; a[i].Z -= 1; } return a[n - 1].X + a[0].Z; }
    public static int Initializer(int i) { var p = new int[] { 2, 3, 5, 7, 11, 13 }; return p[i] + Table.Data[i % 4]; }
    public static double DoubleInit(int i) { var d = new double[] { 0.5, 1.5, 2.5, 3.5 }; return d[i] * 2; }
    public static int ListSum(int n) { var l = new List<int>(); for (int i = 0; i < n; i++) l.Add(i); int s = 0; for (int i = 0; i < l.Count; i++) s += l[i]; return s; }
    public static string Empty(int n) => n > 0 ? string.Empty + n : string.Empty;
    /// <summary>
    /// The list stores copies, so p.X=99 and q.X += 1 leave l[0].X at k; for k=2 the result is
    /// 2003.
    /// </summary>
    public static int StructList(int k) { var l = new List<Pt>(); var p = new Pt { X = k }; l.Add(p); p.X = 99; var q = l[0]; q.X += 1; return l[0].X * 1000 + q.X; }
    /// <summary>
    /// TryGetValue hands out a copy, so d[1] keeps X=k; for k=2 the result is 20 + 3 = 23.
    /// </summary>
    public static int StructDict(int k) { var d = new Dictionary<int, Pt>(); d[1] = new Pt { X = k }; d.TryGetValue(1, out var q); q.X += 1; return d[1].X * 10 + q.X; }
    /// <summary>
    /// A missing x yields -1, and 15 yields 2.
    /// </summary>
    public static int IndexOf(int x) { var a = new int[] { 4, 8, 15, 16, 23, 42 }; return Array.IndexOf(a, x); }
}
