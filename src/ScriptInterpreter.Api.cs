/*
 * The interpreter's own state and public surface: Load parses and lowers a script assembly,
 * Find names a method as Type.Method, and the Invoke* methods run it on the VM.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace IlInterpreter.Interpreter
{
    internal sealed partial class ScriptInterpreter : IDisposable
    {
        private readonly IFrameAllocator _allocator = new NativeFrameAllocator();
        private readonly Vm _vm;
        private ParsedAssembly _parsed;
        /// <summary>The default instance that instance methods run on.</summary>
        private ScriptInstance _instance;

        /// <summary>IR instructions one top-level call may run before it is stopped.</summary>
        public int StepLimit { get; set; } = 100_000_000;

        public ScriptInterpreter() { _vm = new Vm(this); }

        /// <summary>Reads the script assembly at path, lowers every method body and runs the
        /// static constructors.</summary>
        public void Load(string path)
        {
            var asm = ParsedAssembly.Read(path);
            foreach (var m in asm.Methods)
                if (m.IL.Length > 0) IrLowerer.Lower(asm, m);
            asm.IrList.AddRange(new uint[4]);
            asm.Ir = asm.IrList.ToArray();
            _parsed = asm;
            _instance = null;
            foreach (var m in asm.Methods.Where(m => m.Name == ".cctor"))
                _vm.InvokeTyped(m);
        }

        /// <summary>Every method of the loaded script as Type.Method.</summary>
        public IReadOnlyList<string> Methods =>
            _parsed?.Methods.Select(m => m.Type.FullName + "." + m.Name).ToList() ?? new List<string>();

        public ParsedMethod Find(string typeDotMethod)
        {
            var parsed = _parsed ?? throw new ScriptRuntimeException("No script loaded — call Load() first");
            return parsed.Methods.FirstOrDefault(m => m.IL.Length > 0 &&
                       (m.Type.FullName + "." + m.Name == typeDotMethod || m.Type.Name + "." + m.Name == typeDotMethod))
                ?? throw new ScriptRuntimeException($"Unknown method '{typeDotMethod}'");
        }

        /// <summary>Runs a method; an instance method runs on the default instance of its class,
        /// made (and constructed) on first use.</summary>
        public object Invoke(string typeDotMethod, params object[] args) => _vm.Invoke(Prepare(typeDotMethod), args ?? Array.Empty<object>());
        public object InvokeTyped(string typeDotMethod) => _vm.InvokeTyped(Prepare(typeDotMethod));
        public object InvokeTyped<T1>(string typeDotMethod, T1 a1) => _vm.InvokeTyped(Prepare(typeDotMethod), a1);
        public object InvokeTyped<T1, T2>(string typeDotMethod, T1 a1, T2 a2) => _vm.InvokeTyped(Prepare(typeDotMethod), a1, a2);
        public object InvokeTyped<T1, T2, T3>(string typeDotMethod, T1 a1, T2 a2, T3 a3) => _vm.InvokeTyped(Prepare(typeDotMethod), a1, a2, a3);
        /// <summary>Runs an instance method on the given receiver instead of the default instance.</summary>
        public object InvokeReceiver(string typeDotMethod, object receiver) => _vm.InvokeReceiver(Find(typeDotMethod), receiver);

        /// <summary>A copy of the default instance, for <see cref="InvokeReceiver"/>.</summary>
        public ScriptInstance CloneInstance() => _instance?.Clone();

        private ParsedMethod Prepare(string typeDotMethod)
        {
            var m = Find(typeDotMethod);
            if (!m.IsStatic && _instance?.Type != m.Type)
            {
                _instance = new ScriptInstance(m.Type);
                var ctor = _parsed.Methods.FirstOrDefault(c => c.Type == m.Type && c.Name == ".ctor" && c.ParamTypes.Length == 0);
                if (ctor != null) _vm.InvokeReceiver(ctor, _instance);
            }
            return m;
        }

        public void Dispose() => _vm.Dispose();
    }
}
