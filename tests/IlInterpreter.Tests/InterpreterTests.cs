/*
 * Checks that the IL interpreter, loaded with the compiled script assembly, returns the same
 * values as calling those script methods directly in C#. Each test computes the expected value
 * with a native call and compares it to Invoke, InvokeTyped or InvokeReceiver, which take a
 * "Type.Method" name and boxed arguments. xUnit creates a new instance for each test, so every
 * test starts with a freshly loaded interpreter and its own script static state, and disposes it
 * afterwards. Other tests expect a ScriptRuntimeException when Load was skipped, for unknown names
 * and argument counts, at the step limit and on runaway recursion.
 */
using System;
using IlInterpreter.Interpreter;
using Xunit;

public class InterpreterTests : IDisposable
{
    /// <summary>
    /// One interpreter per test instance, shared by every call in that test, so script static
    /// fields carry over between calls within one test.
    /// </summary>
    private readonly ScriptInterpreter _interp = new ScriptInterpreter();

    /// <summary>
    /// Loads the assembly that contains the Scripts class, so the interpreter runs the IL of the
    /// very methods the tests also call natively.
    /// </summary>
    public InterpreterTests() => _interp.Load(typeof(Scripts).Assembly.Location);

    public void Dispose() => _interp.Dispose();

    [Fact]
    public void LoadListsMethodsAndInvokeBeforeLoadFails()
    {
        Assert.Contains("Scripts.Fib", _interp.Methods);
        Assert.Contains("Point.Move", _interp.Methods);
        // A second, never-loaded interpreter shows that Invoke needs Load first and reports this
        // with the exact message below.
        using var fresh = new ScriptInterpreter();
        var e = Assert.Throws<ScriptRuntimeException>(() => fresh.Invoke("Scripts.Fib", 3));
        Assert.Equal("No script loaded — call Load() first", e.Message);
    }

    [Fact]
    public void ScriptsGiveTheNativeResults()
    {
        Assert.Equal(Scripts.SumTo(100), _interp.Invoke("Scripts.SumTo", 100));
        foreach (int x in new[] { -3, 0, 4 }) Assert.Equal(Scripts.Classify(x), _interp.Invoke("Scripts.Classify", x));
        Assert.Equal(Scripts.Fib(15), _interp.Invoke("Scripts.Fib", 15));
        // The large long argument exercises 64-bit arithmetic, which would not fit in an int.
        Assert.Equal(Scripts.Mix(123456789012L, 77), _interp.Invoke("Scripts.Mix", 123456789012L, 77));
        // A double and a float argument check that each keeps its own precision through the call.
        Assert.Equal(Scripts.Poly(1.25, 3.5f), _interp.Invoke("Scripts.Poly", 1.25, 3.5f));
        // Runs k from -1 through 3, one value at a time.
        for (int k = -1; k < 4; k++) Assert.Equal(Scripts.Switch(k), _interp.Invoke("Scripts.Switch", k));
        Assert.Equal(Scripts.Args(3, 4), _interp.Invoke("Scripts.Args", 3, 4));
        Assert.Equal(Scripts.Arrays(6), _interp.Invoke("Scripts.Arrays", 6));
        Assert.Equal(Scripts.Vectors(1.5f), _interp.Invoke("Scripts.Vectors", 1.5f));
    }

    [Fact]
    public void ScriptObjectsKeepTheirFields()
    {
        // Point.Created is static: the interpreter's copy starts from the script's own initial value.
        Assert.Equal(7 * 100 + 2 - 3 + 1, _interp.Invoke("Scripts.Objects", 4));
        // The expected 8 and then 10 show the running state persisting across calls: 8 + 2 = 10,
        // and InvokeTyped sees the state left by Invoke.
        Assert.Equal(8, _interp.Invoke("Tally.Add", 3));
        Assert.Equal(10, _interp.InvokeTyped("Tally.Add", 2));
        // The copy taken at 10 must stay at 10 after the original moves on to 11, so the clone
        // does not share the original's fields.
        var copy = _interp.CloneInstance();
        Assert.Equal(11, _interp.InvokeTyped("Tally.Add", 1));
        Assert.Equal(10, _interp.InvokeReceiver("Tally.Get", copy));
    }

    [Fact]
    public void TypedEntryPointsWriteArguments()
    {
        Assert.Equal(Scripts.Args(5, 6), _interp.InvokeTyped("Scripts.Args", 5, 6));
        Assert.Equal(Scripts.Mix(9L, 2), _interp.InvokeTyped("Scripts.Mix", 9L, 2));
        Assert.Equal(Scripts.SumTo(10), _interp.InvokeTyped("Scripts.SumTo", 10));
    }

    [Fact]
    public void EndlessLoopStopsAtTheStepLimit()
    {
        // A small step budget makes the endless script abort quickly instead of hanging the test
        // run.
        _interp.StepLimit = 10_000;
        var e = Assert.Throws<ScriptRuntimeException>(() => _interp.Invoke("Scripts.Loop"));
        Assert.Contains("Step limit", e.Message);
        // After the abort, the same interpreter must still run other scripts normally.
        Assert.Equal(55, _interp.Invoke("Scripts.SumTo", 10));
    }

    [Fact]
    public void UnboundedRecursionRaisesScriptRuntimeException()
    {
        // Deep script recursion has to surface as a catchable ScriptRuntimeException; a real .NET
        // stack overflow would end the test process. The Fib call afterwards checks that the
        // interpreter still works.
        Assert.Throws<ScriptRuntimeException>(() => _interp.Invoke("Scripts.Recurse", 0));
        Assert.Equal(Scripts.Fib(10), _interp.Invoke("Scripts.Fib", 10));
    }

    [Fact]
    public void HostRefAndOutArgumentsWriteBackToLocalFieldAndElement()
    {
        Assert.Equal(Scripts.RefWriteBack(), _interp.Invoke("Scripts.RefWriteBack"));
        // Checking a second run against the fixed value 2193 (2 * 1000 + 150 + 40 + 3) pins down
        // the native result too and shows that a repeated run gives the same value.
        Assert.Equal(2 * 1000 + 150 + 40 + 3, _interp.Invoke("Scripts.RefWriteBack"));
        Assert.Equal(Scripts.RefAlias(5), _interp.Invoke("Scripts.RefAlias", 5));
    }

    [Fact]
    public void ScriptEnumsStructsAndClassHierarchiesGiveTheNativeResults()
    {
        foreach (int k in new[] { 0, 1, 2 }) Assert.Equal(T.Enums(k), _interp.Invoke("T.Enums", k));
        // The enum parameter is reported as int, so the interpreter is given 2 where the native
        // call passes Color.Blue.
        Assert.Equal(typeof(int), _interp.Find("T.EnumArg").ParamTypes[0]);
        Assert.Equal(T.EnumArg(Color.Blue), _interp.Invoke("T.EnumArg", 2));
        Assert.Equal(T.StructField(5), _interp.Invoke("T.StructField", 5));
        Assert.Equal(T.StructArray(7), _interp.Invoke("T.StructArray", 7));
        Assert.Equal(T.Inherit(5), _interp.Invoke("T.Inherit", 5));
        foreach (int x in new[] { 0, 3 }) Assert.Equal(T.Virt(x), _interp.Invoke("T.Virt", x));
        Assert.Equal(T.Abstract(3), _interp.Invoke("T.Abstract", 3));
    }

    [Fact]
    public void BaseCallsAreNotDispatchedToTheOverride() => Assert.Equal(T.BaseCall(4), _interp.Invoke("T.BaseCall", 4));

    [Fact]
    public void ScriptStructFieldsElementsAndLocalsAreCopiedByValue()
    {
        Assert.Equal(T.CopyField(4), _interp.Invoke("T.CopyField", 4));
        Assert.Equal(T.CopyElem(4), _interp.Invoke("T.CopyElem", 4));
        Assert.Equal(T.CopyLocal(6), _interp.Invoke("T.CopyLocal", 6));
    }

    [Fact]
    public void AddressesArrayInitializersAndHostMembersGiveTheNativeResults()
    {
        Assert.Equal(L.LocalStruct(1.5f), _interp.Invoke("L.LocalStruct", 1.5f));
        // Arguments reach the interpreter as objects, so they are written with the float type the
        // script expects (3f, 1f) instead of relying on a compile-time conversion.
        Assert.Equal(L.StoreAlias(3), _interp.Invoke("L.StoreAlias", 3f));
        foreach (int n in new[] { 0, 7 }) Assert.Equal(L.ArrayElem(n), _interp.Invoke("L.ArrayElem", n));
        Assert.Equal(L.DoubleElem(1.25), _interp.Invoke("L.DoubleElem", 1.25));
        Assert.Equal(L.FieldStruct(2.5f), _interp.Invoke("L.FieldStruct", 2.5f));
        Assert.Equal(L.StaticStruct(1), _interp.Invoke("L.StaticStruct", 1f));
        Assert.Equal(L.ScriptStruct(4), _interp.Invoke("L.ScriptStruct", 4));
        Assert.Equal(L.VecArray(4), _interp.Invoke("L.VecArray", 4));
        foreach (int i in new[] { 2, 5 }) Assert.Equal(L.Initializer(i), _interp.Invoke("L.Initializer", i));
        Assert.Equal(L.DoubleInit(3), _interp.Invoke("L.DoubleInit", 3));
        foreach (int n in new[] { 0, 10 }) Assert.Equal(L.ListSum(n), _interp.Invoke("L.ListSum", n));
        foreach (int n in new[] { 0, 3 }) Assert.Equal(L.Empty(n), _interp.Invoke("L.Empty", n));
        foreach (int x in new[] { 9, 23 }) Assert.Equal(L.IndexOf(x), _interp.Invoke("L.IndexOf", x));
    }

    [Fact]
    public void UnknownMethodAndBadArgumentCountAreReported()
    {
        Assert.Throws<ScriptRuntimeException>(() => _interp.Invoke("Scripts.Nope"));
        // Fib exists but needs one argument, so a call without arguments must be rejected as well.
        Assert.Throws<ScriptRuntimeException>(() => _interp.Invoke("Scripts.Fib"));
    }

    [Fact]
    public void EverydayScriptsGiveTheNativeResults()
    {
        Assert.Equal(Everyday.U.Iface(3), _interp.Invoke("U.Iface", 3f));
        foreach (int n in new[] { 0, 5 }) Assert.Equal(Everyday.U.Nodes(n), _interp.Invoke("U.Nodes", n));
        // "a" is stored and "b" is not, which covers both outcomes of TryGetValue.
        foreach (var k in new[] { "a", "b" }) Assert.Equal(Everyday.U.Lookup(k), _interp.Invoke("U.Lookup", k));
        foreach (long n in new[] { 1L, 27L }) Assert.Equal(Everyday.U.Collatz(n), _interp.Invoke("U.Collatz", n));
        foreach (int i in new[] { 1, 9 }) Assert.Equal(Everyday.U.OrDefault(i), _interp.Invoke("U.OrDefault", i));
    }

    [Fact]
    public void InterfaceCallsRunTheExplicitImplementation()
    {
        // k = 0 runs Ex and k = 1 runs Ex2; interface and class calls reach different methods.
        foreach (int k in new[] { 0, 1 }) Assert.Equal(Everyday.U.Explicit(k), _interp.Invoke("U.Explicit", k));
    }

    [Fact]
    public void ScriptStructsPassedToAndFromTheHostAreCopies()
    {
        Assert.Equal(L.StructList(7), _interp.Invoke("L.StructList", 7));
        Assert.Equal(L.StructDict(3), _interp.Invoke("L.StructDict", 3));
    }

    [Fact]
    public void CallvirtRunsObjectOverridesAndHostConstructorsBindAsNative()
    {
        Assert.Equal(Overrides.W.Show(5), _interp.Invoke("W.Show", 5));
        Assert.Equal(Overrides.W.Hash(3), _interp.Invoke("W.Hash", 3));
        // 250 formats as "2.50", length 4; 0 gives null, so the `??` yields -1.
        foreach (int n in new[] { 250, 0 }) Assert.Equal(Overrides.W.Maybe(n), _interp.Invoke("W.Maybe", n));
        foreach (int n in new[] { 5, 0 }) Assert.Equal(Overrides.W.FromArray(n), _interp.Invoke("W.FromArray", n));
        Assert.Equal(Overrides.W.CopyDict(3), _interp.Invoke("W.CopyDict", 3));
    }

    [Fact]
    public void GenericHostMethodsKeepTheirOwnTypeArguments() => Assert.Equal(Overrides.W.Joined(4), _interp.Invoke("W.Joined", 4));

    [Fact]
    public void TheRunCommandPrintsAScriptObjectAsItsToStringOverride()
    {
        string Run(string call)
        {
            // Console output is redirected so the test can capture it, and it is restored in
            // finally even if the entry point throws.
            var output = new System.IO.StringWriter();
            var stdout = Console.Out;
            Console.SetOut(output);
            // Runs the interpreter assembly's own entry point with the script path, method name
            // and argument text, exactly as on the command line.
            try { typeof(ScriptInterpreter).Assembly.EntryPoint.Invoke(null, new object[] { new[] { typeof(Scripts).Assembly.Location, call, "1234" } }); }
            finally { Console.SetOut(stdout); }
            return output.ToString().Trim();
        }
        // Pay(1234) prints Money's override: 1234 / 100 = 12 and 1234 % 100 = 34 give "12.34"; Tip
        // inherits it, and Bare, with no override, prints its full type name.
        Assert.Equal("12.34", Run("W.Pay"));
        Assert.Equal("12.34", Run("W.Tipped"));
        Assert.Equal("Overrides.Bare", Run("W.Bare"));
    }
}
