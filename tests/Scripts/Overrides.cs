// Overrides of object's virtual methods, and host generic constructors that take the type's own
// parameter (IEnumerable<T>, IDictionary<K, V>).
using System.Collections.Generic;

namespace Overrides
{
    /// <summary>
    /// D2 pads the cents to two digits, so 5 gives "0.05" and 1234 gives "12.34".
    /// </summary>
    public class Money { public int Cents; public override string ToString() => (Cents / 100) + "." + (Cents % 100).ToString("D2"); }
    public class Pt { public int X, Y; public override string ToString() => "(" + X + "," + Y + ")"; public override int GetHashCode() => X * 31 + Y; }
    /// <summary>
    /// base.ToString runs Pt's override, so X = 1, Z = 5 prints "(1,0)5".
    /// </summary>
    public class Pt3 : Pt { public int Z; public override string ToString() => base.ToString() + Z; }
    /// <summary>
    /// base.ToString here is object's, which returns the type name, giving "Plain:Overrides.Plain".
    /// </summary>
    public class Plain { public override string ToString() => "Plain:" + base.ToString(); }
    public class Tip : Money { }
    public class Bare { }
    public static class W
    {
        public static Money Pay(int c) => new Money { Cents = c };
        public static string Show(int x) { object o = new Pt { X = x, Y = 2 }; return o.ToString() + "|" + new Pt3 { X = 1, Z = x } + "|" + new Plain() + "|" + Pay(x); }
        public static int Hash(int a) { object p = new Pt { X = a, Y = 1 }; return p.GetHashCode(); }
        /// <summary>
        /// `?.` skips ToString on null, and `??` then turns the missing length into -1.
        /// </summary>
        public static int Maybe(int n) { Money m = n > 0 ? Pay(n) : null; return m?.ToString().Length ?? -1; }
        /// <summary>
        /// For n = 5 the array is 0,1,2,0,1: list 5, set 3 distinct, queue 5, giving 535.
        /// </summary>
        public static int FromArray(int n) { var a = new int[n]; for (int i = 0; i < n; i++) a[i] = i % 3; var l = new List<int>(a); var s = new HashSet<int>(l); var q = new Queue<int>(a); return l.Count * 100 + s.Count * 10 + q.Count; }
        /// <summary>
        /// For n = 3: e has 3 entries, d[0] stays 0, and e[0] becomes 99, giving 3099; the copy
        /// does not write back into d.
        /// </summary>
        public static int CopyDict(int n) { var d = new Dictionary<int, int>(); for (int i = 0; i < n; i++) d[i] = i * i; var e = new Dictionary<int, int>(d); e[0] = 99; return e.Count * 1000 + d[0] + e[0]; }
        public static Money Tipped(int c) => new Tip { Cents = c };
        public static Bare Bare(int c) => new Bare();
        /// <summary>
        /// For n = 4 this gives "0,1,2,3/3".
        /// </summary>
        public static string Joined(int n) { var l = new List<int>(); for (int i = 0; i < n; i++) l.Add(i); return string.Join<int>(",", l) + "/" + l.IndexOf(n - 1); }
    }
}
