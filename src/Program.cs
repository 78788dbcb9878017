/*
 * Command-line start: loads a compiled script assembly and runs one of its methods.
 * Usage: IlInterpreter <script.dll> <Type.Method> [args...]
 */
using System;
using System.Globalization;
using System.Linq;

namespace IlInterpreter.Interpreter
{
    internal static class Program
    {
        /// <summary>
        /// Exit codes are 2 for a wrong command line, 1 for any failure while loading, lowering,
        /// converting or running, and 0 on success.
        /// </summary>
        private static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: IlInterpreter <script.dll> <Type.Method> [args...]");
                return 2;
            }
            try
            {
                using var interpreter = new ScriptInterpreter();
                interpreter.Load(args[0]);
                var method = interpreter.Find(args[1]);
                // The count must match exactly: for Example.Fib 20 there is one argument after the
                // method name, and Fib takes one parameter.
                if (args.Length - 2 != method.ParamTypes.Length)
                    throw new ScriptRuntimeException($"{args[1]} takes {method.ParamTypes.Length} argument(s), got {args.Length - 2}");
                var values = new object[method.ParamTypes.Length];
                // Each text argument is converted to its parameter's type with the invariant
                // culture, so "1.5" reads as 1.5 for a double on any machine locale.
                for (int i = 0; i < values.Length; i++)
                    values[i] = Convert.ChangeType(args[i + 2], method.ParamTypes[i], CultureInfo.InvariantCulture);
                object result = interpreter.Invoke(args[1], values);
                // A script object prints as its class's ToString override gives it, as .NET prints it.
                for (var t = (result as ScriptInstance)?.Type; t != null; t = t.Base)
                    if (interpreter.Methods.Contains(t.FullName + ".ToString")
                        && interpreter.Find(t.FullName + ".ToString") is { IsVirtual: true, ParamTypes.Length: 0 })
                    {
                        // The walk starts at the result's own class and goes up through Base, so
                        // the nearest class with a parameterless virtual ToString wins.
                        result = interpreter.InvokeReceiver(t.FullName + ".ToString", result);
                        break;
                    }
                // A void method prints nothing, even when a value came back.
                if (!method.IsVoid) Console.WriteLine(Convert.ToString(result, CultureInfo.InvariantCulture));
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"error: {e.Message}");
                return 1;
            }
        }
    }
}
