/*
 * The VM's dispatch loop: one loop over the shared IR, with numeric slots in the unmanaged arena
 * at frame base bp (4-byte cells, 8-byte values unaligned across two) and reference slots in
 * _ref. Script calls push a SavedFrame and move bp past the caller's frame; host calls go through
 * reflection with boxed arguments. Set IL_TRACE=1 to print every executed instruction to stderr.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Reflection.Metadata;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace IlInterpreter.Interpreter
{
    internal sealed partial class ScriptInterpreter
    {
        private sealed unsafe partial class Vm
        {
            /// <summary>
            /// Read once when the type is initialized, so setting IL_TRACE after the process starts
            /// has no effect.
            /// </summary>
            private static readonly bool s_Trace = Environment.GetEnvironmentVariable("IL_TRACE") == "1";

            /// <summary>
            /// Slot abs starts at byte abs * 4 of the arena. Widening to long before multiplying
            /// keeps a large index from overflowing int: abs 600000000 gives offset 2400000000.
            /// </summary>
            private byte* Cell(int abs) => (byte*)_num + (long)abs * 4;

            /// <summary>Reads slot abs as an object, by its kind.</summary>
            private object Load(int abs, SType t, HostBinding.StructLayout lay) => t switch
            {
                SType.I4 => *(int*)Cell(abs),
                SType.R4 => *(float*)Cell(abs),
                SType.I8 => Unsafe.ReadUnaligned<long>(Cell(abs)),
                SType.R8 => Unsafe.ReadUnaligned<double>(Cell(abs)),
                SType.Vt or SType.Str => lay != null ? Marshal.PtrToStructure((IntPtr)Cell(abs), lay.HostType) : null,
                _ => _ref[abs],
            };

            /// <summary>Writes a boxed value into slot abs, coerced to the slot's kind.</summary>
            private void Store(int abs, SType t, HostBinding.StructLayout lay, object v)
            {
                switch (t)
                {
                    // Each numeric case coerces the boxed value to the slot's kind before writing,
                    // so a boxed long stored into an I4 slot goes through CoerceBoxedI4 and is not
                    // reinterpreted.
                    case SType.I4: *(int*)Cell(abs) = CoerceBoxedI4(v); break;
                    case SType.R4: *(float*)Cell(abs) = CoerceBoxedR4(v); break;
                    case SType.I8: Unsafe.WriteUnaligned(Cell(abs), CoerceBoxedI8(v)); break;
                    case SType.R8: Unsafe.WriteUnaligned(Cell(abs), CoerceBoxedR8(v)); break;
                    // A null value leaves the struct cells as they were. Passing false tells
                    // StructureToPtr not to free any old contents at the destination.
                    case SType.Vt: case SType.Str: if (v != null) Marshal.StructureToPtr(v, (IntPtr)Cell(abs), false); break;
                    // Any other kind is an object slot, held in _ref at the same absolute index as
                    // its numeric cells would be.
                    default: _ref[abs] = v; break;
                }
            }

            /// <summary>Copies slot s to slot d: raw cells between numeric slots, boxing or
            /// unboxing when exactly one of them is an object slot.</summary>
            private void Move(int d, SType dt, HostBinding.StructLayout dl, int s, SType st, HostBinding.StructLayout sl)
            {
                if (dt == SType.O && st == SType.O) { _ref[d] = _ref[s]; return; }
                // When exactly one side is an object slot, the value passes through a box: Load
                // reads it as an object and Store coerces it into the destination's kind.
                if (dt == SType.O || st == SType.O) { Store(d, dt, dl, Load(s, st, sl)); return; }
                // The raw copy size follows the destination kind: 8 for I8 and R8, the struct
                // layout size for Vt and Str (the destination's layout, else the source's), and 4
                // otherwise. Bits are copied without conversion, so an I4 copied into an R4 slot
                // keeps its bit pattern.
                int bytes = dt is SType.I8 or SType.R8 ? 8 : dt is SType.Vt or SType.Str ? (dl ?? sl).Size : 4;
                Unsafe.CopyBlockUnaligned(Cell(d), Cell(s), (uint)bytes);
            }

            /// <summary>
            /// Reads a cell of kind t as a 64-bit integer, so 8-byte integer ops accept 4-byte and
            /// floating operands. An I4 holding -5 sign-extends to -5L, and an R8 holding 2.9
            /// truncates to 2.
            /// </summary>
            private static long L(byte* x, SType t) => t switch
            {
                SType.I8 => Unsafe.ReadUnaligned<long>(x), SType.R8 => (long)Unsafe.ReadUnaligned<double>(x),
                SType.R4 => (long)*(float*)x, _ => *(int*)x,
            };

            /// <summary>
            /// Reads a cell of kind t as a double, widening I4, R4 and I8 operands so 8-byte
            /// floating ops and comparisons can mix kinds.
            /// </summary>
            private static double D(byte* x, SType t) => t switch
            {
                SType.R8 => Unsafe.ReadUnaligned<double>(x), SType.R4 => *(float*)x,
                SType.I8 => Unsafe.ReadUnaligned<long>(x), _ => *(int*)x,
            };

            /// <summary>A script struct crosses to or from the host as a copy, as a struct value does.</summary>
            private static object Copy(object v) => v is ScriptInstance { Type.IsValueType: true } sv ? sv.Clone() : v;

            /// <summary>Converts a boxed slot value to the host parameter type it is passed as.</summary>
            private static object ToHost(object v, Type pt)
            {
                // Script structs are cloned first, so the host never gets the script's own
                // instance.
                v = Copy(v);
                // A ref or out parameter takes a value of the type it refers to.
                if (pt.IsByRef) pt = pt.GetElementType();
                if (v == null || pt.IsInstanceOfType(v)) return v;
                // An enum parameter takes the number as its underlying value: a boxed int 2
                // becomes that enum's value 2.
                if (pt.IsEnum) return Enum.ToObject(pt, v);
                // For example, a boxed int 3 passed to a long parameter becomes 3L. The conversion
                // uses the invariant culture.
                if (pt.IsPrimitive && v is IConvertible) return Convert.ChangeType(v, pt, CultureInfo.InvariantCulture);
                // Anything else is passed unchanged, and reflection accepts or rejects it at the
                // call.
                return v;
            }

            /// <summary>
            /// Packs slot abs into a CallReturn. The four numeric kinds keep their raw value in the
            /// matching typed field. Every other kind is reported as O with the value from Load, so
            /// a struct slot comes back as a boxed host struct, or as null when it has no layout.
            /// </summary>
            private CallReturn Return(int abs, SType t, HostBinding.StructLayout lay)
            {
                var cr = new CallReturn { Type = t };
                switch (t)
                {
                    case SType.I4: cr.I4 = *(int*)Cell(abs); break;
                    case SType.R4: cr.R4 = *(float*)Cell(abs); break;
                    case SType.I8: cr.I8 = Unsafe.ReadUnaligned<long>(Cell(abs)); break;
                    case SType.R8: cr.R8 = Unsafe.ReadUnaligned<double>(Cell(abs)); break;
                    default: cr.Type = SType.O; cr.O = Load(abs, t, lay); break;
                }
                return cr;
            }

            /// <summary>Writes a host call's new value of a byref argument back to its source:
            /// kind 0 a frame slot, 1 a script object field, 2 an array element.</summary>
            private void WriteBack(ParsedAssembly parsed, LoweredMethod lm, int bp, object v, int kind, int x, int y)
            {
                v = Copy(v);
                // Kind 0: x is a frame slot, typed by the calling method's slot tables.
                if (kind == 0) { Store(bp + x, lm.SlotTypes[x], lm.SlotStructs[x], v); return; }
                // Kind 2: x is the slot holding the array and y the slot holding the int index.
                // The value is converted to the array's element type.
                if (kind == 2)
                {
                    var arr = (Array)_ref[bp + x];
                    arr.SetValue(ToHost(v, arr.GetType().GetElementType()), *(int*)Cell(bp + y));
                    return;
                }
                // Any other kind is a field. Here y indexes the token table, and the token selects
                // the owning script type, the field and its stored kind. The slot x holds the
                // instance.
                int token = parsed.Tokens[y];
                var (type, field) = parsed.FieldSlots[token];
                var o = (ScriptInstance)_ref[bp + x];
                // For object fields the offset indexes Refs; for all other fields it is a byte
                // offset into Num.
                int off = type.FieldOffsets[field];
                switch (parsed.FieldSTypes[token])
                {
                    case SType.O: o.Refs[off] = v; break;
                    case SType.I4: Unsafe.WriteUnaligned(ref o.Num[off], CoerceBoxedI4(v)); break;
                    case SType.R4: Unsafe.WriteUnaligned(ref o.Num[off], CoerceBoxedR4(v)); break;
                    case SType.I8: Unsafe.WriteUnaligned(ref o.Num[off], CoerceBoxedI8(v)); break;
                    case SType.R8: Unsafe.WriteUnaligned(ref o.Num[off], CoerceBoxedR8(v)); break;
                    // Struct fields are marshalled straight into Num at the offset, with the array
                    // pinned for the call.
                    default: fixed (byte* q = &o.Num[off]) Marshal.StructureToPtr(v, (IntPtr)q, false); break;
                }
            }

            /// <summary>
            /// Runs method with its frame at bp until it returns. With args, the frame is checked,
            /// cleared and filled first ('this' gets the default instance); the typed entry points
            /// have already done that and pass null.
            /// </summary>
            private CallReturn Run(ParsedMethod method, object[] args, ParsedAssembly parsed, int bp)
            {
                var lm = method.Lowered;
                if (args != null)
                {
                    // The frame is checked before anything is cleared or written, so a frame that
                    // would run past the arena fails before any slot changes.
                    if (!FrameFits(bp, lm)) throw new ScriptRuntimeException("Script frame overflow");
                    // Clearing the frame's leading RefClearLen reference slots drops objects left
                    // at the same addresses by an earlier frame.
                    if (lm.RefClearLen > 0) Array.Clear(_ref, bp, lm.RefClearLen);
                    int k = 0;
                    // For an instance method the first ArgSlot is 'this', and it is not counted in
                    // args.
                    if (!method.IsStatic) _ref[bp + lm.ArgSlot[k++]] = _owner._instance;
                    // For example, an instance method with three ArgSlots needs exactly two args,
                    // and any other count throws before any argument is written.
                    if (args.Length + k != lm.ArgSlot.Length)
                        throw new ScriptRuntimeException($"{method.Name} takes {lm.ArgSlot.Length - k} argument(s), got {args.Length}");
                    for (int i = 0; i < args.Length; i++, k++)
                    {
                        int s = lm.ArgSlot[k];
                        // Struct arguments are marshalled into their cells; every other argument
                        // goes through WriteTypedArg.
                        if (lm.SlotTypes[s] == SType.Vt) Store(bp + s, SType.Vt, lm.SlotStructs[s], args[i]);
                        else WriteTypedArg((byte*)_num, _ref, lm.SlotTypes, bp, s, args[i]);
                    }
                }
                // Frames below entryTop belong to outer Run calls that share _frames. A ret that
                // finds _framesTop back at this mark returns from this Run instead of popping a
                // frame.
                int entryTop = _framesTop;
                var refs = _ref;
                byte* num = (byte*)_num;
                // Pinning the IR keeps p valid for the whole loop, including across script calls,
                // which switch methods in place without leaving it.
                fixed (uint* ir = parsed.Ir)
                {
                    int irLen = parsed.Ir.Length, ip = lm.IrStart;
                    // f is the current frame's base byte address. It is recomputed whenever bp
                    // changes on call and return.
                    byte* f = num + (long)bp * 4;
                    SType[] slotT = lm.SlotTypes;
                    HostBinding.StructLayout[] slotS = lm.SlotStructs;
                    while (true)
                    {
                        // The budget in _steps[0] is decremented before each instruction, so with
                        // 2 left two instructions run and the third throws.
                        if (--_steps[0] < 0) throw new ScriptRuntimeException($"Step limit of {_owner.StepLimit} exceeded in {method.Name}");
                        uint* p = ir + ip;
                        var op = (Op)p[0];
                        if (s_Trace) TraceStep(ip, op, ir, irLen, f, refs, slotT, bp, lm, method);
                        // Operand cells as frame addresses; only the ones an op uses are read.
                        byte* a = f + (long)p[1] * 4, b = f + (long)p[2] * 4, c = f + (long)p[3] * 4;
                        // Each case advances ip by its own record length: the op cell plus the
                        // operand cells it uses.
                        switch (op)
                        {
                            // Stores the operand's raw 32 bits, so this one op loads both I4 and
                            // R4 constants.
                            case Op.ldc: *(uint*)a = p[2]; ip += 3; break;
                            // An 8-byte constant arrives as two cells: p[2] goes to the first cell
                            // and p[3] to the second.
                            case Op.ldc8: *(uint*)a = p[2]; *(uint*)(a + 4) = p[3]; ip += 4; break;
                            case Op.ldnull: refs[bp + (int)p[1]] = null; ip += 2; break;
                            // p[2] indexes the token table, and the string comes from
                            // parsed.UserString for that token.
                            case Op.ldstr: refs[bp + (int)p[1]] = parsed.UserString(parsed.Tokens[(int)p[2]]); ip += 3; break;
                            case Op.mov: case Op.MovI4: {
                                int d = (int)p[1], s = (int)p[2];
                                // Move chooses between a raw copy, boxing and unboxing from the
                                // kinds of both slots.
                                Move(bp + d, slotT[d], slotS[d], bp + s, slotT[s], slotS[s]);
                                ip += 3; break;
                            }
                            // The byte count comes from the destination's struct layout, else the
                            // source's.
                            case Op.mov_vt: case Op.Copyblk: Unsafe.CopyBlockUnaligned(a, b, (uint)(slotS[p[1]] ?? slotS[p[2]]).Size); ip += 3; break;
                            // box_vt reads the struct cells of p[2] into a new host struct object.
                            // unbox_vt marshals the object in p[2] back into p[1]'s cells.
                            case Op.box_vt: refs[bp + (int)p[1]] = Load(bp + (int)p[2], SType.Vt, slotS[p[2]]); ip += 3; break;
                            case Op.unbox_vt: Store(bp + (int)p[1], SType.Vt, slotS[p[1]], refs[bp + (int)p[2]]); ip += 3; break;
                            case Op.box:
                                // The loaded value is converted to the type named by the token in
                                // p[3], so boxing an I4 slot for an enum type yields that enum.
                                refs[bp + (int)p[1]] = ToHost(Load(bp + (int)p[2], slotT[p[2]], slotS[p[2]]), parsed.TypeOfToken(parsed.Tokens[(int)p[3]]));
                                ip += 4; break;
                            // A null or non-script object in the source gives null.
                            case Op.clone_sc: refs[bp + (int)p[1]] = (refs[bp + (int)p[2]] as ScriptInstance)?.Clone(); ip += 3; break;
                            case Op.newsc: refs[bp + (int)p[1]] = new ScriptInstance(parsed.Types[(int)p[2]]); ip += 3; break;
                            case Op.ldstatic: refs[bp + (int)p[1]] = parsed.Types[(int)p[2]].Statics; ip += 3; break;
                            // p[2] is a byte count here, not a slot.
                            case Op.initobj: Unsafe.InitBlockUnaligned(a, 0, p[2]); ip += 3; break;

                            case Op.add_i4: *(int*)a = *(int*)b + *(int*)c; ip += 4; break;
                            case Op.sub_i4: *(int*)a = *(int*)b - *(int*)c; ip += 4; break;
                            case Op.mul_i4: *(int*)a = *(int*)b * *(int*)c; ip += 4; break;
                            // Integer division throws DivideByZeroException on a zero divisor, and
                            // int.MinValue / -1 throws OverflowException, as C# does.
                            case Op.div_i4: *(int*)a = *(int*)b / *(int*)c; ip += 4; break;
                            case Op.rem_i4: *(int*)a = *(int*)b % *(int*)c; ip += 4; break;
                            case Op.div_un_i4: *(uint*)a = *(uint*)b / *(uint*)c; ip += 4; break;
                            case Op.rem_un_i4: *(uint*)a = *(uint*)b % *(uint*)c; ip += 4; break;
                            case Op.and_i4: *(int*)a = *(int*)b & *(int*)c; ip += 4; break;
                            case Op.or_i4: *(int*)a = *(int*)b | *(int*)c; ip += 4; break;
                            case Op.xor_i4: *(int*)a = *(int*)b ^ *(int*)c; ip += 4; break;
                            // C# masks int shift counts to their low five bits, so a count of 33
                            // shifts by 1.
                            case Op.shl_i4: *(int*)a = *(int*)b << *(int*)c; ip += 4; break;
                            case Op.shr_i4: *(int*)a = *(int*)b >> *(int*)c; ip += 4; break;
                            // This is a logical shift: reading b as uint fills with zeros, so -8
                            // shifted by 1 gives 0x7FFFFFFC.
                            case Op.shr_un_i4: *(uint*)a = *(uint*)b >> *(int*)c; ip += 4; break;
                            case Op.neg_i4: *(int*)a = -*(int*)b; ip += 3; break;
                            case Op.not_i4: *(int*)a = ~*(int*)b; ip += 3; break;
                            case Op.add_r4: *(float*)a = *(float*)b + *(float*)c; ip += 4; break;
                            case Op.sub_r4: *(float*)a = *(float*)b - *(float*)c; ip += 4; break;
                            case Op.mul_r4: *(float*)a = *(float*)b * *(float*)c; ip += 4; break;
                            case Op.div_r4: *(float*)a = *(float*)b / *(float*)c; ip += 4; break;
                            case Op.rem_r4: *(float*)a = *(float*)b % *(float*)c; ip += 4; break;
                            case Op.neg_r4: *(float*)a = -*(float*)b; ip += 3; break;
                            // Unary 8-byte ops read their operand through L or D, so a 4-byte
                            // operand is widened first. The result is always written as 8 bytes.
                            case Op.neg_i8: Unsafe.WriteUnaligned(a, -L(b, slotT[p[2]])); ip += 3; break;
                            case Op.not_i8: Unsafe.WriteUnaligned(a, ~L(b, slotT[p[2]])); ip += 3; break;
                            case Op.neg_r8: Unsafe.WriteUnaligned(a, -D(b, slotT[p[2]])); ip += 3; break;
                            case Op.add_i8: case Op.sub_i8: case Op.mul_i8: case Op.div_i8: case Op.rem_i8: case Op.div_un_i8:
                            case Op.rem_un_i8: case Op.and_i8: case Op.or_i8: case Op.xor_i8: case Op.shl_i8: case Op.shr_i8: case Op.shr_un_i8: {
                                // Each operand is widened by its own slot kind. For the long
                                // shifts C# masks the count (int)y to its low six bits.
                                long x = L(b, slotT[p[2]]), y = L(c, slotT[p[3]]);
                                Unsafe.WriteUnaligned(a, op switch
                                {
                                    Op.add_i8 => x + y, Op.sub_i8 => x - y, Op.mul_i8 => x * y, Op.div_i8 => x / y, Op.rem_i8 => x % y,
                                    Op.div_un_i8 => (long)((ulong)x / (ulong)y), Op.rem_un_i8 => (long)((ulong)x % (ulong)y),
                                    Op.and_i8 => x & y, Op.or_i8 => x | y, Op.xor_i8 => x ^ y, Op.shl_i8 => x << (int)y,
                                    Op.shr_i8 => x >> (int)y, _ => (long)((ulong)x >> (int)y),
                                });
                                ip += 4; break;
                            }
                            case Op.add_r8: case Op.sub_r8: case Op.mul_r8: case Op.div_r8: case Op.rem_r8: {
                                double x = D(b, slotT[p[2]]), y = D(c, slotT[p[3]]);
                                Unsafe.WriteUnaligned(a, op switch
                                {
                                    Op.add_r8 => x + y, Op.sub_r8 => x - y, Op.mul_r8 => x * y, Op.div_r8 => x / y, _ => x % y,
                                });
                                ip += 4; break;
                            }
                            // Comparisons write 1 or 0 into a 4-byte int cell, which brtrue and
                            // brfalse then test.
                            case Op.ceq_i4: *(int*)a = *(int*)b == *(int*)c ? 1 : 0; ip += 4; break;
                            case Op.cgt_i4: *(int*)a = *(int*)b > *(int*)c ? 1 : 0; ip += 4; break;
                            case Op.clt_i4: *(int*)a = *(int*)b < *(int*)c ? 1 : 0; ip += 4; break;
                            case Op.cgt_un_i4: *(int*)a = *(uint*)b > *(uint*)c ? 1 : 0; ip += 4; break;
                            case Op.clt_un_i4: *(int*)a = *(uint*)b < *(uint*)c ? 1 : 0; ip += 4; break;
                            // The _nn variants share the ordered code.
                            case Op.ceq_r4: case Op.ceq_r4_nn: *(int*)a = *(float*)b == *(float*)c ? 1 : 0; ip += 4; break;
                            case Op.cgt_r4: case Op.cgt_r4_nn: *(int*)a = *(float*)b > *(float*)c ? 1 : 0; ip += 4; break;
                            case Op.clt_r4: case Op.clt_r4_nn: *(int*)a = *(float*)b < *(float*)c ? 1 : 0; ip += 4; break;
                            // These are the unordered forms: !(b <= c) is true when either side is
                            // NaN. NaN against 1 gives 1 here, while cgt_r4 gives 0.
                            case Op.cgt_un_r4: *(int*)a = !(*(float*)b <= *(float*)c) ? 1 : 0; ip += 4; break;
                            case Op.clt_un_r4: *(int*)a = !(*(float*)b >= *(float*)c) ? 1 : 0; ip += 4; break;
                            case Op.ceq_i8: case Op.cgt_i8: case Op.clt_i8: case Op.cgt_un_i8: case Op.clt_un_i8: {
                                long x = L(b, slotT[p[2]]), y = L(c, slotT[p[3]]);
                                *(int*)a = (op switch
                                {
                                    Op.ceq_i8 => x == y, Op.cgt_i8 => x > y, Op.clt_i8 => x < y,
                                    Op.cgt_un_i8 => (ulong)x > (ulong)y, _ => (ulong)x < (ulong)y,
                                }) ? 1 : 0;
                                ip += 4; break;
                            }
                            case Op.ceq_r8: case Op.cgt_r8: case Op.clt_r8: case Op.cgt_un_r8: case Op.clt_un_r8: {
                                double x = D(b, slotT[p[2]]), y = D(c, slotT[p[3]]);
                                *(int*)a = (op switch
                                {
                                    Op.ceq_r8 => x == y, Op.cgt_r8 => x > y, Op.clt_r8 => x < y, Op.cgt_un_r8 => !(x <= y), _ => !(x >= y),
                                }) ? 1 : 0;
                                ip += 4; break;
                            }
                            // This compares reference identity only: two equal numbers in
                            // different boxes give 0.
                            case Op.ceq_o: *(int*)a = ReferenceEquals(refs[bp + (int)p[2]], refs[bp + (int)p[3]]) ? 1 : 0; ip += 4; break;
                            // Writes 1 whenever the references differ, for example an object
                            // against null, and 0 when they are the same object or both null.
                            case Op.cgt_un_o: *(int*)a = ReferenceEquals(refs[bp + (int)p[2]], refs[bp + (int)p[3]]) ? 0 : 1; ip += 4; break;
                            case Op.conv: {
                                // Third cell: source kind << 16 | the IL conv opcode.
                                var sk = (SType)(p[3] >> 16);
                                // Both readings of the source are taken up front, and each case
                                // picks the one it needs. For a floating source lv is already
                                // truncated, so 3.9 reaches the narrow cases as 3.
                                bool fp = sk is SType.R4 or SType.R8;
                                double dv = D(b, sk);
                                long lv = L(b, sk);
                                switch ((ILOpCode)(p[3] & 0xFFFF))
                                {
                                    // Narrow results are truncated, then sign- or zero-extended
                                    // into a 4-byte cell. Conv_u1 of 300 gives 44, and Conv_i1 of
                                    // 200 gives -56.
                                    case ILOpCode.Conv_i1: *(int*)a = (sbyte)lv; break;
                                    case ILOpCode.Conv_u1: *(int*)a = (byte)lv; break;
                                    case ILOpCode.Conv_i2: *(int*)a = (short)lv; break;
                                    case ILOpCode.Conv_u2: *(int*)a = (ushort)lv; break;
                                    // Floating sources truncate toward zero through dv; integer
                                    // sources keep the low 32 bits of lv.
                                    case ILOpCode.Conv_i4: case ILOpCode.Conv_u4: *(int*)a = fp ? (int)dv : (int)lv; break;
                                    case ILOpCode.Conv_i8: case ILOpCode.Conv_i: Unsafe.WriteUnaligned(a, lv); break;
                                    // An I4 source zero-extends, so -1 becomes 4294967295. A
                                    // floating source converts through ulong, and other integer
                                    // sources are copied as is.
                                    case ILOpCode.Conv_u8: case ILOpCode.Conv_u:
                                        Unsafe.WriteUnaligned(a, sk == SType.I4 ? (long)(uint)lv : fp ? (long)(ulong)dv : lv); break;
                                    // Integer sources convert from the 64-bit reading, so an I8
                                    // beyond float precision is rounded.
                                    case ILOpCode.Conv_r4: *(float*)a = fp ? (float)dv : lv; break;
                                    case ILOpCode.Conv_r8: Unsafe.WriteUnaligned(a, fp ? dv : lv); break;
                                    // Any other conv opcode writes an 8-byte double of the source
                                    // read as unsigned: 32 bits for I4, since the uint widens to
                                    // double in the conditional, and 64 bits otherwise. I4 -1
                                    // gives 4294967295.0.
                                    default: Unsafe.WriteUnaligned(a, sk == SType.I4 ? (uint)lv : (double)(ulong)lv); break;
                                }
                                ip += 4; break;
                            }

                            // Branch targets are absolute IR indexes.
                            case Op.br: ip = (int)p[1]; break;
                            // The condition is the 4-byte int in a. When the branch is not taken,
                            // ip skips the three-cell record.
                            case Op.brtrue: ip = *(int*)a != 0 ? (int)p[2] : ip + 3; break;
                            case Op.brfalse: ip = *(int*)a == 0 ? (int)p[2] : ip + 3; break;
                            case Op.brtrue_o: ip = refs[bp + (int)p[1]] != null ? (int)p[2] : ip + 3; break;
                            case Op.brfalse_o: ip = refs[bp + (int)p[1]] == null ? (int)p[2] : ip + 3; break;
                            // The record holds op, value slot and case count, then one target per
                            // case. The unsigned compare sends negative values past the table.
                            // With 3 cases, v=1 jumps to p[4], while v=5 or v=-1 resumes at ip+6.
                            case Op.@switch: { uint v = *(uint*)a; ip = v < p[2] ? (int)p[3 + v] : ip + 3 + (int)p[2]; break; }

                            case Op.call: case Op.callvirt: case Op.callvirt_host: {
                                // callvirt_host has the call_host_byref record; a script override of
                                // the host method runs as a script call with the receiver as 'this'.
                                bool host = op == Op.callvirt_host;
                                // call and callvirt name a script method by its index in p[2].
                                // callvirt_host resolves the host method from its token and looks
                                // for a script override, using the receiver in p[2], or null when
                                // that slot is not an object slot.
                                var callee = !host ? parsed.Methods[(int)p[2]]
                                    : parsed.Override(parsed.Hosts[parsed.Tokens[(int)p[3]]].ResolvedMethod, (int)p[3],
                                        slotT[p[2]] == SType.O ? refs[bp + (int)p[2]] : null);
                                // With no script override, the record runs as a host call with
                                // byref write-backs.
                                if (callee == null) goto case Op.call_host_byref;
                                // callvirt picks the override for the receiver held in the first
                                // argument slot, p[4].
                                if (op == Op.callvirt) callee = parsed.Override(callee, refs[bp + (int)p[4]]);
                                var clm = callee.Lowered;
                                // For callvirt_host, n includes the receiver, because its count in
                                // p[4] excludes it. The callee's frame starts right after the
                                // caller's FrameSize slots.
                                int n = host ? (int)p[4] + 1 : (int)p[3], nbp = bp + lm.FrameSize;
                                // The depth is checked before a frame is pushed, so _frames never
                                // grows past MaxCallDepth entries.
                                if (_framesTop >= MaxCallDepth)
                                    throw new ScriptRuntimeException($"Script call depth over {MaxCallDepth} in {callee.Name}");
                                if (!FrameFits(nbp, clm)) throw new ScriptRuntimeException("Script frame overflow");
                                if (clm.RefClearLen > 0) Array.Clear(refs, nbp, clm.RefClearLen);
                                for (int q = 0; q < n; q++)
                                {
                                    // For callvirt_host, argument 0 is the receiver in p[2], and
                                    // argument q comes from p[4+q]. This matches the call_host
                                    // layout, whose arguments start at p[5].
                                    int s = (int)p[host && q == 0 ? 2 : 4 + q], d = clm.ArgSlot[q];
                                    Move(nbp + d, clm.SlotTypes[d], clm.SlotStructs[d], bp + s, slotT[s], slotS[s]);
                                }
                                // Execution resumes past the whole record. For callvirt_host with
                                // two arguments and one byref entry, n is 3 and resume is ip+5+3+4
                                // = ip+12: five header cells, two argument slots, the count and
                                // four cells.
                                int resume = host ? ip + 5 + n + 4 * (int)p[4 + n] : ip + 4 + n;
                                // Dst is the caller's result slot, which ret reads when the callee
                                // returns.
                                _frames[_framesTop++] = new SavedFrame { Method = method, Ip = resume, Bp = bp, Dst = (int)p[1] };
                                // The loop switches to the callee in place instead of recursing
                                // into Run, so script call depth uses _frames and not the host
                                // stack.
                                method = callee; lm = clm; bp = nbp; f = num + (long)bp * 4;
                                slotT = lm.SlotTypes; slotS = lm.SlotStructs; ip = lm.IrStart;
                                break;
                            }
                            case Op.ret: {
                                int s = (int)p[1];
                                // This returns from the method Run was entered with. A negative
                                // slot means no value and gives a default CallReturn.
                                if (_framesTop == entryTop) return s < 0 ? default : Return(bp + s, slotT[s], slotS[s]);
                                var sf = _frames[--_framesTop];
                                // Clears the popped entry's method reference, so the array does
                                // not keep that method reachable.
                                _frames[_framesTop].Method = null;
                                var clm = sf.Method.Lowered;
                                // The value moves into the caller's Dst slot, typed by the
                                // caller's tables. A negative Dst discards it.
                                if (sf.Dst >= 0) Move(sf.Bp + sf.Dst, clm.SlotTypes[sf.Dst], clm.SlotStructs[sf.Dst], bp + s, slotT[s], slotS[s]);
                                method = sf.Method; lm = clm; bp = sf.Bp; f = num + (long)bp * 4;
                                slotT = lm.SlotTypes; slotS = lm.SlotStructs; ip = sf.Ip;
                                break;
                            }
                            case Op.call_host: case Op.call_host_byref: {
                                // op, result or -1, receiver or -1, token index, n, n argument slots,
                                // then for call_host_byref the byref count and four cells each.
                                int dst = (int)p[1], recv = (int)p[2], n = (int)p[4];
                                // p[3] indexes the token table, and the token selects the resolved
                                // host method or constructor.
                                var mb = parsed.Hosts[parsed.Tokens[(int)p[3]]].ResolvedMethod;
                                var ps = mb.GetParameters();
                                var hargs = new object[n];
                                for (int q = 0; q < n; q++)
                                {
                                    int s = (int)p[5 + q];
                                    // Each argument is converted to its declared parameter type.
                                    // An argument beyond the declared parameters is converted to
                                    // object, which passes it unchanged after Copy.
                                    hargs[q] = ToHost(Load(bp + s, slotT[s], slotS[s]), q < ps.Length ? ps[q].ParameterType : typeof(object));
                                }
                                // With no receiver and a constructor, a new object is built.
                                // Otherwise the receiver is converted to the declaring type, and a
                                // negative receiver calls a static method with null.
                                // DoNotWrapExceptions lets a host exception surface as itself, not
                                // inside TargetInvocationException.
                                object res = recv < 0 && mb is ConstructorInfo ci
                                    ? ci.Invoke(BindingFlags.DoNotWrapExceptions, null, hargs, null)
                                    : mb.Invoke(recv < 0 ? null : ToHost(Load(bp + recv, slotT[recv], slotS[recv]), mb.DeclaringType),
                                        BindingFlags.DoNotWrapExceptions, null, hargs, null);
                                // The result is cloned if it is a script struct, then coerced into
                                // the result slot.
                                if (dst >= 0) Store(bp + dst, slotT[dst], slotS[dst], Copy(res));
                                int next = ip + 5 + n;
                                // callvirt_host without an override also arrives here and reads
                                // the byref section. Reflection leaves ref and out results in
                                // hargs, so each four-cell entry names an argument index, a
                                // WriteBack kind and its two operands.
                                if (op != Op.call_host)
                                {
                                    int cnt = (int)ir[next++];
                                    for (int e = 0; e < cnt; e++, next += 4)
                                        WriteBack(parsed, lm, bp, hargs[ir[next]], (int)ir[next + 1], (int)ir[next + 2], (int)ir[next + 3]);
                                }
                                ip = next; break;
                            }

                            case Op.ldfld_sc_i4: case Op.ldfld_sc_r4: case Op.ldfld_sc_r8: case Op.ldfld_sc_vt: case Op.ldfld_sc_o: {
                                // p[2] holds the instance. p[3] is an index into Refs for
                                // ldfld_sc_o and a byte offset into Num for the other ops.
                                var o = (ScriptInstance)refs[bp + (int)p[2]];
                                int d = (int)p[1], off = (int)p[3];
                                // An object destination receives the field boxed through
                                // BitConverter, with the type chosen by the op.
                                if (op == Op.ldfld_sc_o) refs[bp + d] = o.Refs[off];
                                else if (slotT[d] == SType.O)
                                    refs[bp + d] = op == Op.ldfld_sc_i4 ? BitConverter.ToInt32(o.Num, off)
                                                 : op == Op.ldfld_sc_r4 ? BitConverter.ToSingle(o.Num, off) : BitConverter.ToDouble(o.Num, off);
                                else
                                {
                                    // Otherwise the field's bytes copy raw into the destination
                                    // cells: 8 for _r8, the destination layout's size for _vt, and
                                    // 4 for the rest.
                                    int bytes = op == Op.ldfld_sc_r8 ? 8 : op == Op.ldfld_sc_vt ? slotS[d].Size : 4;
                                    o.Num.AsSpan(off, bytes).CopyTo(new Span<byte>(a, bytes));
                                }
                                ip += 4; break;
                            }
                            case Op.stfld_sc_i4: case Op.stfld_sc_r8: case Op.stfld_sc_vt: case Op.stfld_sc_o: {
                                // p[1] holds the instance, p[2] the field offset, and p[3] the
                                // value slot whose cells c points at.
                                var o = (ScriptInstance)refs[bp + (int)p[1]];
                                int off = (int)p[2];
                                if (op == Op.stfld_sc_o) o.Refs[off] = refs[bp + (int)p[3]];
                                else
                                {
                                    // A struct value's size comes from the value slot's layout.
                                    int bytes = op == Op.stfld_sc_r8 ? 8 : op == Op.stfld_sc_vt ? slotS[p[3]].Size : 4;
                                    new Span<byte>(c, bytes).CopyTo(o.Num.AsSpan(off, bytes));
                                }
                                ip += 4; break;
                            }
                            case Op.ldflda_unknown_i4: case Op.ldflda_unknown_r4: case Op.ldflda_unknown_r8: {
                                int d = (int)p[1];
                                // The host field is read by reflection from the object in p[2],
                                // and its current value is coerced into the destination slot.
                                Store(bp + d, slotT[d], slotS[d], parsed.HostField(parsed.Tokens[(int)p[3]]).GetValue(refs[bp + (int)p[2]]));
                                ip += 4; break;
                            }
                            // Copies a nested struct out of the struct at b, starting p[3] bytes
                            // in and sized by the destination's layout.
                            case Op.ldfld_vt_vt: Unsafe.CopyBlockUnaligned(a, b + p[3], (uint)slotS[p[1]].Size); ip += 4; break;
                            // Writes the value at c into the struct at a, p[2] bytes in, sized by
                            // the value slot's layout.
                            case Op.stfld_vt_vt: Unsafe.CopyBlockUnaligned(a + p[2], c, (uint)slotS[p[3]].Size); ip += 4; break;
                            // Both kinds are 4 bytes, so one raw int copy covers float as well.
                            case Op.stfld_vt_r4: case Op.stfld_vt_i4: *(int*)(a + p[2]) = *(int*)c; ip += 4; break;

                            case Op.newarr: {
                                int tok = parsed.Tokens[(int)p[3]];
                                // The length is the int in b, and Array.CreateInstance throws for
                                // a negative length.
                                var arr = Array.CreateInstance(parsed.TypeOfToken(tok), *(int*)b);
                                // Each element of a script struct array starts as a default instance.
                                if (parsed.TypesByToken.TryGetValue(tok, out var sct) && sct.IsValueType)
                                    for (int q = 0; q < arr.Length; q++) arr.SetValue(new ScriptInstance(sct), q);
                                refs[bp + (int)p[1]] = arr;
                                ip += 4; break;
                            }
                            case Op.ldlen: *(int*)a = ((Array)refs[bp + (int)p[2]]).Length; ip += 3; break;
                            case Op.ldelem: case Op.ldelem_o: {
                                int d = (int)p[1];
                                // The index is the int in c. GetValue boxes the element, and Store
                                // coerces it to the destination slot's kind.
                                Store(bp + d, slotT[d], slotS[d], ((Array)refs[bp + (int)p[2]]).GetValue(*(int*)c));
                                ip += 4; break;
                            }
                            case Op.stelem: {
                                var arr = (Array)refs[bp + (int)p[1]];
                                int s = (int)p[3];
                                // Here the index is the int in b, and the value in p[3] is
                                // converted to the array's element type before SetValue.
                                arr.SetValue(ToHost(Load(bp + s, slotT[s], slotS[s]), arr.GetType().GetElementType()), *(int*)b);
                                ip += 4; break;
                            }
                            case Op.initarr: {
                                var arr = (Array)refs[bp + (int)p[1]];
                                // The initial bytes come from the field token in p[2], requested
                                // at the array's byte length. Buffer.ByteLength accepts only
                                // arrays of primitive elements.
                                var data = parsed.FieldData(parsed.Tokens[(int)p[2]], Buffer.ByteLength(arr));
                                // Copies data.Length bytes from the start of the data into the
                                // start of the array.
                                Buffer.BlockCopy(data, 0, arr, 0, data.Length);
                                ip += 3; break;
                            }
                            // An op with no case ends the run with an exception, and the frame is
                            // not popped.
                            default: throw new InvalidOperationException($"VM: unknown op {op}");
                        }
                    }
                }
            }
        }
    }
}
