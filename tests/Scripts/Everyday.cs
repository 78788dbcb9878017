// Everyday C#: an interface, host collections of script classes, a condition on a long and `??`.
using System.Collections.Generic;

namespace Everyday
{
    public interface IShape { float Area(); }
    public class Sq : IShape { public float K; public float Area() => K * K; }
    /// <summary>
    /// The interface call always lands on the explicit implementation, which returns 4, and the
    /// class call on the virtual one. For Ex: 4 + 1 * 10 = 14. Ex2 does not implement IShape again,
    /// so for Ex2: 4 + 2 * 10 = 24.
    /// </summary>
    public class Ex : IShape { float IShape.Area() => 4; public virtual float Area() => 1; }
    public class Ex2 : Ex { public override float Area() => 2; }
    public class Node { public int Val; public Node Next; }
    public static class U
    {
        static readonly string[] Names = { "zero", "one" };
        public static float Iface(float k) { IShape s = new Sq { K = k }; return s.Area(); }
        /// <summary>
        /// For n = 5: 0 + 1 + 2 + 3 + 4 = 10, plus 5 * 100, gives 510. For n = 0 the result is 0.
        /// </summary>
        public static int Nodes(int n) { var l = new List<Node>(); for (int i = 0; i < n; i++) l.Add(new Node { Val = i }); int s = 0; for (int i = 0; i < l.Count; i++) s += l[i].Val; return s + l.Count * 100; }
        public static int Lookup(string k) { var d = new Dictionary<string, Node>(); d["a"] = new Node { Val = 7 }; return d.TryGetValue(k, out var n) ? n.Val : -1; }
        /// <summary>
        /// n = 1 skips the loop and returns 0 steps.
        /// </summary>
        public static long Collatz(long n) { long steps = 0; while (n != 1) { n = n % 2 == 0 ? n / 2 : 3 * n + 1; steps++; } return steps; }
        /// <summary>
        /// Returns null for any index outside Names, which OrDefault then turns into "many".
        /// </summary>
        public static string Name(int i) => i >= 0 && i < Names.Length ? Names[i] : null;
        public static string OrDefault(int i) => (Name(i) ?? "many").ToUpper();
        public static float Explicit(int k) { IShape s = k > 0 ? new Ex2() : new Ex(); return s.Area() + ((Ex)s).Area() * 10; }
    }
}
