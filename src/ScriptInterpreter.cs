/*
 * Lowers calls, struct operators, local and argument moves and arithmetic from a simulated IL
 * evaluation stack into a flat IR word list for the register interpreter. Every helper shares the
 * same state: the evalStack array and its sp index, whose entries pair a frame slot with its stack
 * type; frameSize and the parallel slotTypes/slotStructs lists, which grow as temps are allocated;
 * and ir with irToIl, which gain one IL offset for every IR word written. Pushes of locals and
 * args alias the frame slot instead of copying it, so the store helpers must first copy any stack
 * entry that still names the slot they overwrite. Arithmetic helpers pop the right operand and
 * overwrite the left entry with a new result slot, picking the 32- or 64-bit op from the operand
 * types.
 *
 * Lowers IL stack operations into a flat IR of 32-bit cells and runs that IR on a slot-based VM.
 * Every lowered result gets a fresh typed frame slot, and the simulated evaluation stack is
 * rewritten to point at it. The IR list and its parallel IL-offset list grow together.
 * Compare-and-branch leaves a placeholder target cell in a patch list, and forward targets record
 * the stack depth. The VM shares one unmanaged numeric arena and one managed reference array
 * across nested calls, addressed from a moving frame base. Each entry point resets the step
 * budget, advances that base, runs, boxes the result, and restores base and frame-stack top in a
 * finally.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
namespace IlInterpreter.Interpreter
{
    internal sealed partial class ScriptInterpreter : IDisposable
    {
        /// <summary>Lowers a parsed IL method to register-form IR: a simulated eval stack tracks
        /// which frame slot holds each operand and its stack type, so each emitted op reads
        /// "dst, operand-slot" directly.</summary>
        private static partial class IrLowerer
        {
            /// <summary>
            /// Pops the receiver (when the binding has one) and n arguments, and pushes one typed
            /// result unless the call is void. The emitted record is: op (call_host_byref, or
            /// callvirt_host for a callvirt), result slot
            /// or -1, receiver slot or -1, tokIdx, n, the n argument slots, byrefCount, then four
            /// words per byref entry (parameter index, source kind 0 local / 1 object field / 2
            /// array element, source slot, token index or index slot) that the runtime uses for
            /// write-back.
            /// </summary>
            private static void EmitCallHostByref(List<uint> ir, List<int> irToIl,
                (int, SType)[] evalStack, ref int sp, ref int frameSize,
                List<SType> slotTypes, List<HostBinding.StructLayout> slotStructs,
                int[] addrTagBySlot, int[] addrFldObjBySlot, int[] addrFldTokBySlot, int[] addrByteOffBySlot,
                ParsedAssembly asm, List<int> tokens, HostEntry hostEntry, int tokIdx,
                ParameterInfo[] ps, int instrStart, Op op = Op.call_host_byref)
            {
                // Only I4 and R4 results get a typed slot; any other return type stays O. For
                // example, a bool return maps to I4, while a double or long return stays O.
                int n = hostEntry.Binding.ParamCount;
                bool retVoid = hostEntry.IsVoid;
                SType retType = SType.O;
                if (!retVoid) {
                    var meth = hostEntry.ResolvedMethod ?? hostEntry.Binding.Method;
                    if (meth is MethodInfo mi) {
                        Type rt = mi.ReturnType;
                        if (rt == typeof(float)) retType = SType.R4;
                        else if (rt == typeof(int) || rt == typeof(bool) || rt == typeof(byte)
                              || rt == typeof(sbyte) || rt == typeof(short) || rt == typeof(ushort)) retType = SType.I4;
                    }
                    else if (hostEntry.SigRetSType is SType.I4 or SType.R4)
                        retType = hostEntry.SigRetSType;
                }
                // The result slot is allocated before any receiver or argument temps; -1 marks a
                // void call in the IR record.
                int result = retVoid ? -1 : AllocSlot(ref frameSize, slotTypes, slotStructs, retType, null);
                // The receiver sits just below the n arguments. For example, with sp = 5 and n = 2
                // the arguments are at 3 and 4 and the receiver is at 2.
                int thisArg = hostEntry.Binding.HasThis ? evalStack[sp - n - 1].Item1 : -1;
                int receiver = thisArg;
                bool wroteMember = false;
                int memberOffset = 0;
                int memberParent = -1;
                if (thisArg >= 0) {
                    // addrTagBySlot says what an address slot points at: a tag of 0 or more is the
                    // frame slot it addresses, -1 is an object field (object slot and token index
                    // kept in the side arrays), and -3 is an array element.
                    int tag = addrTagBySlot[thisArg];
                    // The call targets the addressed frame slot itself; a nonzero byte offset
                    // means the receiver is a member inside that slot's struct.
                    if (tag >= 0) { receiver = tag; memberOffset = addrByteOffBySlot[thisArg]; }
                    else if (tag == -1) {
                        // A field receiver is loaded into a fresh slot: by struct copy when a
                        // struct layout is known, by scalar type when only the offset is known,
                        // and by token lookup (ldflda_unknown_*) when the field has no slot entry.
                        int obj = addrFldObjBySlot[thisArg];
                        int tok = addrFldTokBySlot[thisArg];
                        int fo  = tokens[tok];
                        // A field missing from FieldSTypes leaves fst at its default value, which
                        // selects the r8 load variants below.
                        asm.FieldSTypes.TryGetValue(fo, out SType fst);
                        bool hasFs = asm.FieldSlots.TryGetValue(fo, out var fslot);
                        HostBinding.StructLayout flay =
                            (hasFs && fst == SType.Vt ? fslot.Item1.VtFieldLayouts?[fslot.Item2] : null);
                        receiver = flay != null ? AllocStructSlot(ref frameSize, slotTypes, slotStructs, flay)
                                        : AllocSlot(ref frameSize, slotTypes, slotStructs, fst, null);
                        if (hasFs) {
                            int foff = fslot.Item1.FieldOffsets[fslot.Item2];
                            Op lop = flay != null ? Op.ldfld_sc_vt
                                   : (fst == SType.I4 ? Op.ldfld_sc_i4 : fst == SType.R4 ? Op.ldfld_sc_r4 : Op.ldfld_sc_r8);
                            Emit4(ir, irToIl, lop, receiver, obj, foff, instrStart);
                        } else {
                            Op lop = fst == SType.I4 ? Op.ldflda_unknown_i4 : fst == SType.R4 ? Op.ldflda_unknown_r4 : Op.ldflda_unknown_r8;
                            Emit4(ir, irToIl, lop, receiver, obj, tok, instrStart);
                        }
                    }
                }
                // A receiver inside a struct is copied into a temp before the call and the
                // temp is written back into its parent afterwards.
                if (hostEntry.Binding.HasThis && receiver >= 0 && memberOffset != 0
                    && receiver < slotTypes.Count && slotTypes[receiver] == SType.Vt
                    && hostEntry.ReceiverStruct != null) {
                    // A member at offset 0 skips this copy, and the call receives the parent slot
                    // directly. The clone is sized by the binding's ReceiverStruct layout.
                    int cloned = AllocStructSlot(ref frameSize, slotTypes, slotStructs, hostEntry.ReceiverStruct);
                    Emit4(ir, irToIl, Op.ldfld_vt_vt, cloned, receiver, memberOffset, instrStart);
                    wroteMember = true;
                    memberParent = receiver;
                    receiver = cloned;
                }
                // argBase is the first argument's stack index; popStart also covers the receiver,
                // so the stack shrinks to it after the call.
                int argBase  = sp - n;
                int popStart = sp - n - (hostEntry.Binding.HasThis ? 1 : 0);
                // Only the first eight byref arguments are recorded for write-back. Later ones are
                // still rebound to a fresh slot but get no write-back entry.
                Span<int> byrefArg = stackalloc int[8], byrefKind = stackalloc int[8],
                          byrefObj = stackalloc int[8], byrefTok = stackalloc int[8];
                int byrefCount = 0;
                // Pre-pass for byref params: each byref argument is rebound to a fresh object slot
                // holding its current value (boxed when it is a struct), and its source
                // (local, object field or array element) is recorded for write-back.
                for (int q = 0; q < n; q++) {
                    // Parameters past the reflected parameter list, and those passed by value, are
                    // left for the boxing pass below.
                    if (q >= ps.Length || !ps[q].ParameterType.IsByRef) continue;
                    int ai  = evalStack[argBase + q].Item1;
                    int tag = addrTagBySlot[ai];
                    // Every byref argument gets a new O slot, because the host call receives its
                    // current value as an object.
                    int nb  = AllocSlot(ref frameSize, slotTypes, slotStructs, SType.O, null);
                    if (tag >= 0) {
                        // The write-back overwrites the local's slot, so entries below the call
                        // that still name it are copied first.
                        ProtectStackAliases(ir, irToIl, evalStack, popStart, ref frameSize, slotTypes, slotStructs, tag, instrStart);
                        // A struct local is boxed and a scalar local is moved. Kind 0 records the
                        // local's own slot, and the token word is unused (0).
                        Emit3(ir, irToIl, slotTypes[tag] == SType.Vt ? Op.box_vt : Op.mov, nb, tag, instrStart);
                        if (byrefCount < 8) { byrefArg[byrefCount] = q; byrefKind[byrefCount] = 0; byrefObj[byrefCount] = tag; byrefTok[byrefCount] = 0; byrefCount++; }
                    } else if (tag == -1) {
                        int obj = addrFldObjBySlot[ai];
                        int tok = addrFldTokBySlot[ai];
                        int fo  = tokens[tok];
                        asm.FieldSTypes.TryGetValue(fo, out SType fst);
                        bool hasFs = asm.FieldSlots.TryGetValue(fo, out var fslot);
                        HostBinding.StructLayout flay =
                            (hasFs && fst == SType.Vt ? fslot.Item1.VtFieldLayouts?[fslot.Item2] : null);
                        // Scalar fields keep their type on the argument slot.
                        if (fst == SType.I4 || fst == SType.R4) slotTypes[nb] = fst;
                        // A struct field is first copied into a layout-sized temp, because box_vt
                        // reads from a struct slot, not from the object.
                        if (flay != null) {
                            int tmp = AllocStructSlot(ref frameSize, slotTypes, slotStructs, flay);
                            Emit4(ir, irToIl, Op.ldfld_sc_vt, tmp, obj, fslot.Item1.FieldOffsets[fslot.Item2], instrStart);
                            Emit3(ir, irToIl, Op.box_vt, nb, tmp, instrStart);
                        }
                        else if (hasFs) {
                            int foff = fslot.Item1.FieldOffsets[fslot.Item2];
                            Op bp = fst == SType.I4 ? Op.ldfld_sc_i4 : fst == SType.R4 ? Op.ldfld_sc_r4 : Op.ldfld_sc_r8;
                            Emit4(ir, irToIl, bp, nb, obj, foff, instrStart);
                        } else {
                            // An unknown field is read by token index instead of by byte offset.
                            Op bp = fst == SType.I4 ? Op.ldflda_unknown_i4 : fst == SType.R4 ? Op.ldflda_unknown_r4 : Op.ldflda_unknown_r8;
                            Emit4(ir, irToIl, bp, nb, obj, tok, instrStart);
                        }
                        if (byrefCount < 8) { byrefArg[byrefCount] = q; byrefKind[byrefCount] = 1; byrefObj[byrefCount] = obj; byrefTok[byrefCount] = tok; byrefCount++; }
                    } else if (tag == -3) {
                        int arrSlot = addrFldObjBySlot[ai];
                        int idxSlot = addrFldTokBySlot[ai];
                        // Array element read for the byref argument.
                        Emit4(ir, irToIl, Op.ldelem_o, nb, arrSlot, idxSlot, instrStart);
                        if (byrefCount < 8) { byrefArg[byrefCount] = q; byrefKind[byrefCount] = 2; byrefObj[byrefCount] = arrSlot; byrefTok[byrefCount] = idxSlot; byrefCount++; }
                    } else Emit3(ir, irToIl, slotTypes[ai] == SType.Vt ? Op.box_vt : Op.mov, nb, ai, instrStart);
                    // Rebinding the stack entry makes both the boxing pass and the argument list
                    // below use the new object slot.
                    evalStack[argBase + q] = (nb, SType.O);
                }
                // Struct-valued arguments are boxed into fresh object slots before the host call.
                for (int q = 0; q < n; q++) {
                    // Byref arguments are already O by now, so this boxes only struct values
                    // passed by value.
                    if (evalStack[argBase + q].Item2 == SType.Vt) {
                        int bs = AllocSlot(ref frameSize, slotTypes, slotStructs, SType.O, null);
                        Emit3(ir, irToIl, Op.box_vt, bs, evalStack[argBase + q].Item1, instrStart);
                        evalStack[argBase + q] = (bs, SType.O);
                    }
                }
                // Each IR word gets a matching irToIl entry, so the two lists stay the same
                // length.
                ir.Add((uint)op); irToIl.Add(instrStart);
                ir.Add((uint)result);    irToIl.Add(instrStart);
                ir.Add((uint)receiver);  irToIl.Add(instrStart);
                ir.Add((uint)tokIdx);         irToIl.Add(instrStart);
                ir.Add((uint)n);              irToIl.Add(instrStart);
                for (int q = 0; q < n; q++) { ir.Add((uint)evalStack[argBase + q].Item1); irToIl.Add(instrStart); }
                ir.Add((uint)byrefCount);     irToIl.Add(instrStart);
                for (int q = 0; q < byrefCount; q++) {
                    ir.Add((uint)byrefArg[q]);  irToIl.Add(instrStart);
                    ir.Add((uint)byrefKind[q]); irToIl.Add(instrStart);
                    ir.Add((uint)byrefObj[q]);  irToIl.Add(instrStart);
                    ir.Add((uint)byrefTok[q]);  irToIl.Add(instrStart);
                }
                // The clone made for a member receiver is copied back into its parent at the same
                // byte offset once the call returns.
                if (wroteMember)
                    Emit4(ir, irToIl, Op.stfld_vt_vt, memberParent, memberOffset, receiver, instrStart);
                // Truncating to popStart drops the arguments and the receiver in one step, and the
                // typed result is then pushed.
                sp = popStart;
                if (!retVoid) evalStack[sp++] = (result, retType);
            }

            /// <summary>Check if a struct op can be inlined into field stores.</summary>
            private static bool CanInlineOp(HostEntry hostEntry,
                int argc, HostBinding.StructLayout retLayout, bool isCtor)
            {
                // A struct with no fields cannot be inlined. A constructor qualifies only when it
                // takes exactly one argument per field.
                if (retLayout.Fields.Count == 0) return false;
                if (isCtor) return argc == retLayout.Fields.Count;
                // A binding whose Method is not a MethodBase gives a null name, which matches none
                // of the operators and returns false.
                string opName = (hostEntry.Binding.Method as MethodBase)?.Name;
                if (opName != "op_Addition" && opName != "op_Subtraction" &&
                    opName != "op_Multiply" && opName != "op_Division" &&
                    opName != "op_UnaryNegation") return false;
                // Negation is unary and the other four operators are binary, so the argument count
                // must match the operator.
                return opName == "op_UnaryNegation" ? argc == 1 : argc == 2;
            }

            /// <summary>Emit inlined binary op as scalar field IR directly.
            /// For struct<-struct ops (argc=2): one arithmetic op per field.
            /// For ctor (argc=field count): one field store per field.</summary>
            private static void EmitInlinedOp(List<uint> ir, List<int> irToIl,
                (int, SType)[] evalStack, int argBase, int argc, int dst,
                HostBinding.StructLayout retLayout, HostEntry hostEntry, int instrStart,
                bool isCtor)
            {
                // Field offsets are copied out of the layout and ordered by an in-place exchange
                // sort. That ordering is what lets the constructor assign its arguments by
                // position.
                var fields = new (int Offset, SType Kind)[retLayout.Fields.Count];
                int idx = 0;
                foreach (var kv in retLayout.Fields) fields[idx++] = (kv.Value.Item1, kv.Value.Item2);
                // Sort by offset
                for (int a = 0; a < fields.Length - 1; a++)
                    for (int b = a + 1; b < fields.Length; b++)
                        if (fields[b].Offset < fields[a].Offset) { var t = fields[a]; fields[a] = fields[b]; fields[b] = t; }

                // Constructor arguments go to fields in offset order: argument i is stored into
                // the i-th lowest offset. R4 fields use the r4 store, and every other field kind
                // uses the i4 store.
                if (isCtor) {
                    for (int f = 0; f < fields.Length; f++) {
                        Op mv = fields[f].Kind == SType.R4 ? Op.stfld_vt_r4 : Op.stfld_vt_i4;
                        ir.Add((uint)mv); irToIl.Add(instrStart);
                        ir.Add((uint)dst); irToIl.Add(instrStart);
                        ir.Add((uint)fields[f].Offset); irToIl.Add(instrStart);
                        ir.Add((uint)evalStack[argBase + f].Item1); irToIl.Add(instrStart);
                    }
                    return;
                }

                for (int f = 0; f < fields.Length; f++) {
                    // Each field occupies its own frame slot at base + offset/4. For example, with
                    // fields at offsets 0, 4 and 8 and dst = 10, the results go to slots 10, 11
                    // and 12.
                    int dstSlot = dst + fields[f].Offset / 4;
                    var srcSlots = new int[argc];
                    for (int a = 0; a < argc; a++) {
                        int evalItem = evalStack[argBase + a].Item1;
                        // A struct operand contributes the matching field slot, while a scalar
                        // operand reuses its one slot for every field. For example, multiplying a
                        // struct at slot 20 by a scalar at slot 30 emits mul_r4 10,20,30;
                        // 11,21,30; 12,22,30.
                        srcSlots[a] = evalStack[argBase + a].Item2 == SType.Vt
                            ? evalItem + (fields[f].Offset / 4) : evalItem;
                    }
                    string opName = (hostEntry.Binding.Method as MethodBase)?.Name ?? "";
                    Op fieldOp;
                    // Any name other than the four binary operators falls through to negation,
                    // which is why CanInlineOp must accept the op first.
                    if (opName == "op_Addition") fieldOp = fields[f].Kind == SType.R4 ? Op.add_r4 : Op.add_i4;
                    else if (opName == "op_Subtraction") fieldOp = fields[f].Kind == SType.R4 ? Op.sub_r4 : Op.sub_i4;
                    else if (opName == "op_Multiply") fieldOp = fields[f].Kind == SType.R4 ? Op.mul_r4 : Op.mul_i4;
                    else if (opName == "op_Division") fieldOp = fields[f].Kind == SType.R4 ? Op.div_r4 : Op.div_i4;
                    else fieldOp = fields[f].Kind == SType.R4 ? Op.neg_r4 : Op.neg_i4;
                    // A unary op writes three words (op, dst, src) and a binary op writes four.
                    if (argc == 1) {
                        ir.Add((uint)fieldOp); irToIl.Add(instrStart);
                        ir.Add((uint)dstSlot); irToIl.Add(instrStart);
                        ir.Add((uint)srcSlots[0]); irToIl.Add(instrStart);
                    } else {
                        ir.Add((uint)fieldOp); irToIl.Add(instrStart);
                        ir.Add((uint)dstSlot); irToIl.Add(instrStart);
                        ir.Add((uint)srcSlots[0]); irToIl.Add(instrStart);
                        ir.Add((uint)srcSlots[1]); irToIl.Add(instrStart);
                    }
                }
            }

            // ---------------- eval-stack helpers ----------------

            private static void PushLocal(List<uint> ir, List<int> irToIl,
                (int, SType)[] stack, ref int sp, ref int frameSize,
                int localIdx, int[] localFrameSlot, SType[] localTypes,
                List<SType> slotTypes, List<HostBinding.StructLayout> slotStructs, bool[] localIsScStruct,
                int instrStart)
            {
                // By default the pushed entry is the local's own frame slot, with no copy; later
                // stores rely on ProtectStackAliases to keep it correct.
                int itemSlot = localFrameSlot[localIdx];
                SType itemType = localTypes[localIdx];
                // A local flagged in localIsScStruct and typed O is cloned with clone_sc, so the
                // stack holds a separate copy of the object.
                if (itemType == SType.O && localIsScStruct != null
                 && localIdx < localIsScStruct.Length && localIsScStruct[localIdx]) {
                    int cloned = AllocSlot(ref frameSize, slotTypes, slotStructs, SType.O, null);
                    Emit3(ir, irToIl, Op.clone_sc, cloned, itemSlot, instrStart);
                    stack[sp++] = (cloned, SType.O);
                } else {
                    stack[sp++] = (itemSlot, itemType);
                }
            }

            /// <summary>
            /// Before a store overwrites dst, every live stack entry that still names dst is moved
            /// to a fresh copy. For example, ldloc.0; ldc; stloc.0 would otherwise change the value
            /// already pushed by ldloc.0.
            /// </summary>
            private static void ProtectStackAliases(List<uint> ir, List<int> irToIl,
                (int, SType)[] stack, int sp, ref int frameSize,
                List<SType> slotTypes, List<HostBinding.StructLayout> slotStructs,
                int dst, int instrStart)
            {
                for (int i = 0; i < sp; i++) {
                    if (stack[i].Item1 != dst) continue;
                    SType item = stack[i].Item2;
                    // A struct entry whose slot has a layout is copied with mov_vt into a slot of
                    // the same layout. Any other entry is copied with mov into a slot of dst's
                    // recorded type, or of the entry's own type when dst is beyond slotTypes.
                    if (item == SType.Vt && dst < slotStructs.Count && slotStructs[dst] != null) {
                        int cp = AllocStructSlot(ref frameSize, slotTypes, slotStructs, slotStructs[dst]);
                        Emit3(ir, irToIl, Op.mov_vt, cp, dst, instrStart);
                        stack[i] = (cp, item);
                    } else {
                        int cp = AllocSlot(ref frameSize, slotTypes, slotStructs, dst < slotTypes.Count ? slotTypes[dst] : item, null);
                        Emit3(ir, irToIl, Op.mov, cp, dst, instrStart);
                        stack[i] = (cp, item);
                    }
                }
            }

            private static void StoreLocal(List<uint> ir, List<int> irToIl,
                (int, SType)[] stack, ref int sp, int localIdx, int[] localFrameSlot,
                SType[] localTypes, List<SType> slotTypes, List<HostBinding.StructLayout> slotStructs, bool[] localDeclared,
                ref int frameSize, int instrStart)
            {
                // The aliases are protected only after the popped value is removed, so the source
                // entry itself is never copied.
                var (src, stype) = stack[--sp];
                int dst = localFrameSlot[localIdx];
                ProtectStackAliases(ir, irToIl, stack, sp, ref frameSize, slotTypes, slotStructs, dst, instrStart);
                // The store depends on the slot and value kinds. A struct value into a struct
                // local is copied, and a boxed value into a struct local is unboxed. A struct
                // value into a non-struct local is boxed, and the local is retyped to O. A struct
                // local with no layout falls through to a plain mov.
                if (slotTypes[dst] == SType.Vt && stype == SType.Vt && slotStructs[dst] != null) {
                    Emit3(ir, irToIl, Op.mov_vt, dst, src, instrStart);
                } else if (slotTypes[dst] == SType.Vt && stype == SType.O) {
                    Emit3(ir, irToIl, Op.unbox_vt, dst, src, instrStart);
                } else if (slotTypes[dst] != SType.Vt && stype == SType.Vt) {
                    localTypes[localIdx] = SType.O;
                    if (dst < slotTypes.Count) slotTypes[dst] = SType.O;
                    Emit3(ir, irToIl, Op.box_vt, dst, src, instrStart);
                } else if (localIdx < localDeclared.Length && localDeclared[localIdx]) {
                    localTypes[localIdx] = slotTypes[dst];
                    Emit3(ir, irToIl, Op.mov, dst, src, instrStart);
                } else {
                    localTypes[localIdx] = stype;
                    if (dst < slotTypes.Count) slotTypes[dst] = stype;
                    Emit3(ir, irToIl, Op.mov, dst, src, instrStart);
                }
            }

            private static void PushArg(
                (int, SType)[] stack, ref int sp, int argIdx, SType[] argTypes, int[] argFrameSlot)
            {
                // The pushed entry is the argument's own frame slot, with no copy, just like
                // PushLocal.
                stack[sp++] = (argFrameSlot[argIdx], argTypes[argIdx]);
            }

            private static void StoreArg(List<uint> ir, List<int> irToIl,
                (int, SType)[] stack, ref int sp, int argIdx, SType[] argTypes,
                int[] argFrameSlot, List<SType> slotTypes, List<HostBinding.StructLayout> slotStructs, ref int frameSize,
                int instrStart)
            {
                var (src, stype) = stack[--sp];
                int dst = argFrameSlot[argIdx];
                // A struct argument slot keeps its type and takes a copy or an unboxed value. Any
                // other argument slot has only argTypes updated to the stored type; slotTypes is
                // left unchanged.
                ProtectStackAliases(ir, irToIl, stack, sp, ref frameSize, slotTypes, slotStructs, dst, instrStart);
                if (slotTypes[dst] == SType.Vt) {
                    Emit3(ir, irToIl, stype == SType.Vt ? Op.mov_vt : Op.unbox_vt, dst, src, instrStart);
                } else {
                    argTypes[argIdx] = stype;
                    Emit3(ir, irToIl, Op.mov, dst, src, instrStart);
                }
            }

            private static void PushConst(List<uint> ir, List<int> irToIl,
                (int, SType)[] stack, ref int sp, ref int frameSize,
                List<SType> slotTypes, List<HostBinding.StructLayout> slotStructs,
                int imm, SType t, Op ldc, int instrStart)
            {
                // Each constant gets a fresh slot, and the immediate is the second word of the ldc
                // op.
                int s = AllocSlot(ref frameSize, slotTypes, slotStructs, t);
                stack[sp++] = (s, t);
                Emit3(ir, irToIl, ldc, s, imm, instrStart);
            }

            // ---------------- arith / branch helpers ----------------

            /// The i8/f8 twin of an i4 arithmetic/compare op. Only add/sub/mul/div/rem and the
            /// comparisons have an f8 form; the integer-only ops have none.
            private static Op Wide64(Op i4Op, bool isR8)
            {
                // With isR8 set, the integer-only cases fail their when guard and fall to default.
                // For example, and_i4 with isR8 throws NotSupportedException.
                switch (i4Op) {
                    case Op.add_i4: return isR8 ? Op.add_r8 : Op.add_i8; case Op.sub_i4: return isR8 ? Op.sub_r8 : Op.sub_i8;
                    case Op.mul_i4: return isR8 ? Op.mul_r8 : Op.mul_i8; case Op.div_i4: return isR8 ? Op.div_r8 : Op.div_i8;
                    case Op.rem_i4: return isR8 ? Op.rem_r8 : Op.rem_i8; case Op.div_un_i4 when !isR8: return Op.div_un_i8;
                    case Op.rem_un_i4 when !isR8: return Op.rem_un_i8; case Op.and_i4 when !isR8: return Op.and_i8; case Op.or_i4 when !isR8: return Op.or_i8;
                    case Op.xor_i4 when !isR8: return Op.xor_i8; case Op.shl_i4 when !isR8: return Op.shl_i8; case Op.shr_i4 when !isR8: return Op.shr_i8;
                    case Op.shr_un_i4 when !isR8: return Op.shr_un_i8;
                    case Op.ceq_i4:    return isR8 ? Op.ceq_r8  : Op.ceq_i8;
                    case Op.cgt_i4:    return isR8 ? Op.cgt_r8  : Op.cgt_i8;
                    case Op.clt_i4:    return isR8 ? Op.clt_r8  : Op.clt_i8;
                    case Op.cgt_un_i4: return isR8 ? Op.cgt_un_r8 : Op.cgt_un_i8;
                    case Op.clt_un_i4: return isR8 ? Op.clt_un_r8 : Op.clt_un_i8;
                    default: throw new NotSupportedException($"IR lowering: no 64-bit form of {i4Op}");
                }
            }

            /// The f8 twin of an f4 (or f4_nn) comparison op.
            private static Op WideCmpR8(Op r4Op)
            {
                switch (r4Op) {
                    // The _nn and plain r4 comparisons map to the same r8 op. The unsigned
                    // comparisons have no _nn form here, and any other op throws.
                    case Op.ceq_r4:
                    case Op.ceq_r4_nn: return Op.ceq_r8;
                    case Op.cgt_r4:
                    case Op.cgt_r4_nn: return Op.cgt_r8;
                    case Op.clt_r4:
                    case Op.clt_r4_nn: return Op.clt_r8;
                    case Op.cgt_un_r4: return Op.cgt_un_r8;
                    case Op.clt_un_r4: return Op.clt_un_r8;
                    default: throw new NotSupportedException($"IR lowering: no R8 form of {r4Op}");
                }
            }

            private static void EmitBinop(List<uint> ir, List<int> irToIl,
                (int, SType)[] stack, ref int sp, ref int frameSize,
                List<SType> slotTypes, List<HostBinding.StructLayout> slotStructs,
                Op opI4, Op opR4, Op opI4_nn, Op opR4_nn, int instrStart)
            {
                // b is popped, and the entry for a is overwritten with the result, so the stack
                // shrinks by one.
                var (b, sb) = stack[--sp];
                var (a, sa) = stack[sp - 1];
                // A 64-bit operand (I8 or R8) selects the 64-bit op; R8 wins over I8.
                bool aw = sa == SType.I8 || sa == SType.R8;
                bool bw = sb == SType.I8 || sb == SType.R8;
                if (aw || bw) {
                    // R8 is chosen only when an operand is actually R8. For example, R4 combined
                    // with I8 takes the I8 op, and I4 combined with I8 gives add_i8.
                    bool useR8 = sa == SType.R8 || sb == SType.R8;
                    var w = useR8 ? SType.R8 : SType.I8;
                    int s = AllocSlot(ref frameSize, slotTypes, slotStructs, w);
                    stack[sp - 1] = (s, w);
                    Emit4(ir, irToIl, Wide64(opI4, useR8), s, a, b, instrStart);
                    return;
                }
                bool useFp = (sa == SType.R4 || sb == SType.R4);
                var stype = useFp ? SType.R4 : SType.I4;
                int dst = AllocSlot(ref frameSize, slotTypes, slotStructs, stype);
                stack[sp - 1] = (dst, stype);
                // _nn variants when both operand slots are known to hold the operand type.
                bool bothR4 = sa == SType.R4 && sb == SType.R4 && slotTypes[a] == SType.R4 && slotTypes[b] == SType.R4;
                bool bothI4 = sa == SType.I4 && sb == SType.I4 && slotTypes[a] == SType.I4 && slotTypes[b] == SType.I4;
                Op op = useFp ? (bothR4 ? opR4_nn : opR4) : (bothI4 ? opI4_nn : opI4);
                Emit4(ir, irToIl, op, dst, a, b, instrStart);
            }

            /// int32-only arithmetic (shl/shr): result type depends on the LHS — an I8 value shifted
            /// stays I8 (64-bit shift at exec).
            private static void EmitBinopI4(List<uint> ir, List<int> irToIl,
                (int, SType)[] stack, ref int sp, ref int frameSize,
                List<SType> slotTypes, List<HostBinding.StructLayout> slotStructs,
                Op opI4, Op opI4_nn, int instrStart)
            {
                var (b, sb) = stack[--sp];
                var (a, sa) = stack[sp - 1];
                // Only the left operand's width is checked. An I8 value shifted by any amount
                // gives an I8 op, and every other case gives I4, including an I8 shift count.
                if (sa == SType.I8) {
                    int s = AllocSlot(ref frameSize, slotTypes, slotStructs, SType.I8);
                    stack[sp - 1] = (s, SType.I8);
                    Emit4(ir, irToIl, Wide64(opI4, false), s, a, b, instrStart);
                    return;
                }
                int dst = AllocSlot(ref frameSize, slotTypes, slotStructs, SType.I4);
                stack[sp - 1] = (dst, SType.I4);
                // The _nn variant requires both operands to be declared I4 and stored in I4 slots.
                bool bothI4 = sa == SType.I4 && sb == SType.I4 && slotTypes[a] == SType.I4 && slotTypes[b] == SType.I4;
                Emit4(ir, irToIl, bothI4 ? opI4_nn : opI4, dst, a, b, instrStart);
            }

            /// <summary>
            /// Lowering state passed by ref, so helpers pop and push through sp and grow frameSize
            /// in place. Every per-slot array here is indexed by frame slot number, so each must be
            /// longer than any slot AllocSlot can hand out.
            /// </summary>
            [StructLayout(LayoutKind.Auto)]
            public struct LowerState
            {
                /// <summary>
                /// Maps the IL offset of a forward branch target to the evaluation stack depth left
                /// after the branch pops its operands.
                /// </summary>
                public Dictionary<int, int> branchTargetDepth;
                /// <summary>
                /// Simulated evaluation stack: each entry is the frame slot holding the value plus
                /// its stack type; sp counts live entries and the top is at sp - 1.
                /// </summary>
                public (int slot, SType t)[] evalStack;
                public int sp;
                // Address-of-local tracking, per slot
                public int[] addrTagBySlot;
                /// <summary>
                /// Maps a local variable index to the frame slot that holds it; the addr arrays are
                /// read through this slot.
                /// </summary>
                public int[] localFrameSlot;
                /// <summary>
                /// The addr arrays run in parallel, indexed by frame slot, and StLoca and Ldloca
                /// copy all six entries together; a new tracking array has to be copied in both
                /// places or it falls out of step.
                /// </summary>
                public int[] addrFldObjBySlot;
                public int[] addrFldTokBySlot;
                public int[] addrByteOffBySlot;
                public int[] addrFldOffBySlot;
                public HostBinding.StructLayout[] addrElemLayoutBySlot;
                // Slot allocation
                public int frameSize;
                /// <summary>
                /// Declared type of each allocated slot; the narrow-op checks compare it with the
                /// stack type an entry is pushed with.
                /// </summary>
                public List<SType> slotTypes;
                public List<HostBinding.StructLayout> slotStructs;
            }

            /// <summary>
            /// Lowers a one-operand op in place: the top entry is replaced by a freshly allocated
            /// result slot, so sp does not move. An R8 or I8 operand emits neg_r8 or neg_i8
            /// whatever ops are passed in. Otherwise an R4 operand takes the R4 pair and anything
            /// else the I4 pair.
            /// </summary>
            private static void EmitUnop(List<uint> ir, List<int> irToIl, (int slot, SType t)[] stack, ref int sp, ref int frameSize, List<SType> slotTypes, List<HostBinding.StructLayout> slotStructs,
                Op opI4, Op opR4, Op opI4_n, Op opR4_n,
                int instrStart)
            {
                var (src, st) = stack[sp - 1];
                if (st == SType.R8 || st == SType.I8)
                {
                    int rd = AllocSlot(ref frameSize, slotTypes, slotStructs, st, null);
                    stack[sp - 1] = (rd, st);
                    Emit3(ir, irToIl, st == SType.R8 ? Op.neg_r8 : Op.neg_i8, rd, src, instrStart);
                    return;
                }
                // Any operand that is neither R4 nor wide, O included, produces an I4 result slot.
                var resultType = st == SType.R4 ? SType.R4 : SType.I4;
                int dest = AllocSlot(ref frameSize, slotTypes, slotStructs, resultType, null);
                stack[sp - 1] = (dest, resultType);
                bool isR4 = st == SType.R4;
                // The narrow form is chosen only when the source slot's declared type matches the
                // result type; for example, an R4 stack value held in an R4 slot takes opR4_n,
                // while the same value in a slot declared otherwise takes opR4.
                bool narrow = isR4 ? slotTypes[src] == SType.R4 : slotTypes[src] == SType.I4;
                Op op = isR4 ? (narrow ? opR4_n : opR4) : (narrow ? opI4_n : opI4);
                Emit3(ir, irToIl, op, dest, src, instrStart);
            }

            /// <summary>Like EmitUnop for integer-only ops; an I8 operand takes
            /// not_i8, an I4 operand in an I4 slot the narrow form.</summary>
            private static void EmitUnopI4(List<uint> ir, List<int> irToIl, (int slot, SType t)[] stack, ref int sp, ref int frameSize, List<SType> slotTypes, List<HostBinding.StructLayout> slotStructs,
                Op opI4, Op opI4_n, int instrStart)
            {
                // Same in-place pattern as EmitUnop; only an I8 operand widens, and every other
                // operand type yields an I4 slot.
                var (src, st) = stack[sp - 1];
                if (st == SType.I8)
                {
                    // ~(long)
                    int rdL = AllocSlot(ref frameSize, slotTypes, slotStructs, SType.I8, null);
                    stack[sp - 1] = (rdL, SType.I8);
                    Emit3(ir, irToIl, Op.not_i8, rdL, src, instrStart);
                    return;
                }
                int dest = AllocSlot(ref frameSize, slotTypes, slotStructs, SType.I4, null);
                stack[sp - 1] = (dest, SType.I4);
                bool narrow = st == SType.I4 && slotTypes[src] == SType.I4;
                Emit3(ir, irToIl, narrow ? opI4_n : opI4, dest, src, instrStart);
            }

            /// <summary>
            /// Lowers a conditional branch as two instructions: a compare that writes 0 or 1 into a
            /// new I4 slot, then a branch on that slot. The branch target is written as a
            /// placeholder and recorded in patchList against the IL target for later patching.
            /// </summary>
            private static void EmitCmpBranch(List<uint> ir, List<int> irToIl, (int slot, SType t)[] stack, ref int sp, ref int frameSize, List<SType> slotTypes, List<HostBinding.StructLayout> slotStructs,
                Op cmpI4, Op cmpR4, Op cmpO, Op cmpI4_nn, Op cmpR4_nn, Op branch,
                List<(int irIdx, int ilTarget)> patchList, int ilTarget, int instrStart,
                Dictionary<int, int> branchTargetDepth)
            {
                // B is popped first because it is the top of stack; A is the operand beneath it,
                // keeping IL operand order for the compare.
                var (srcB, tb) = stack[--sp];
                var (srcA, ta) = stack[--sp];
                // Depth is recorded after both pops, so the target sees the stack without the
                // compared values; backward targets are not recorded here.
                if (ilTarget > instrStart) branchTargetDepth[ilTarget] = sp;
                int dest = AllocSlot(ref frameSize, slotTypes, slotStructs, SType.I4, null);
                // Type selection is ordered R8, then I8, then R4, then I4, then object, so one
                // wide operand widens the whole compare; for example, I4 against I8 takes
                // Wide64(cmpI4, false).
                bool isR8 = ta == SType.R8 || tb == SType.R8;
                bool isI8 = ta == SType.I8 || tb == SType.I8;
                bool isR4 = ta == SType.R4 || tb == SType.R4;
                bool isI4 = ta == SType.I4 || tb == SType.I4;
                Op o;
                if (isR8) o = WideCmpR8(cmpR4);
                else if (isI8) o = Wide64(cmpI4, false);
                else if (isR4) o = (ta == SType.R4 && tb == SType.R4 && slotTypes[srcA] == SType.R4 && slotTypes[srcB] == SType.R4) ? cmpR4_nn : cmpR4;
                else if (isI4) o =(slotTypes[srcA] == SType.I4 && slotTypes[srcB] == SType.I4) ? cmpI4_nn : cmpI4;
                else o = cmpO;
                // Compare cells: op, dest, srcA, srcB.
                Emit4(ir,irToIl, o, dest, srcA, srcB, instrStart);
                // Branch
                int irBranchIdx = ir.Count + 2; // index of the branch target operand
                // -1 is stored as 0xFFFFFFFF and stays there until the patch pass rewrites the
                // cell at irBranchIdx.
                Emit3(ir,irToIl, branch, dest, -1, instrStart); // target patched later
                patchList.Add((irBranchIdx, ilTarget));
            }

            /// <summary>
            /// Reads a branch operand at ip and advances ip past it; the offset is relative to the
            /// end of the operand, that is, the next instruction. With a short operand at ip 20
            /// holding 5, ip becomes 21 and the target is 26.
            /// </summary>
            private static int ReadBranchTarget(byte[] il, ref int ip, bool isShort)
            {
                // The short form sign-extends one byte; the long form reads four bytes with
                // BitConverter before ip is moved.
                int rel = isShort ? (sbyte)il[ip++] : BitConverter.ToInt32(il, ip);
                if (!isShort) ip += 4;
                return ip + rel;
            }

            /// <summary>
            /// Emit2, Emit3 and Emit4 add one irToIl entry per IR cell, so both lists always have
            /// equal length and any cell index maps straight to its IL offset.
            /// </summary>
            private static void Emit2(List<uint> ir, List<int> irToIl, Op op, int a, int ilOff)
            {
                ir.Add((uint)op); irToIl.Add(ilOff);
                ir.Add((uint)a); irToIl.Add(ilOff);
            }

            private static void Emit3(List<uint> ir, List<int> irToIl, Op op, int a, int b, int ilOff)
            {
                ir.Add((uint)op); irToIl.Add(ilOff);
                ir.Add((uint)a); irToIl.Add(ilOff);
                ir.Add((uint)b); irToIl.Add(ilOff);
            }

            private static void Emit4(List<uint> ir, List<int> irToIl, Op op, int a, int b, int c, int ilOff)
            {
                ir.Add((uint)op); irToIl.Add(ilOff);
                ir.Add((uint)a); irToIl.Add(ilOff);
                ir.Add((uint)b); irToIl.Add(ilOff);
                ir.Add((uint)c); irToIl.Add(ilOff);
            }

            // ---- Address-of-local helpers ----

            internal static void RecordBranchDepth(int src, int target, int depth, ref LowerState state)
            {
                // Only targets after the source are recorded; a target at or before the source is
                // left unchanged.
                if (target > src) state.branchTargetDepth[target] = depth;
            }

            internal static bool StLoca(int localIdx, ref LowerState state)
            {
                // The address being stored is the slot at the top of the stack; a false return
                // leaves the stack and tracking arrays untouched.
                int addrSlot = state.evalStack[state.sp - 1].slot;
                // A byref-argument address is not tracked.
                if (state.addrTagBySlot[addrSlot] == -2) return false;
                // Copies address tracking from the stack slot into the local's own frame slot and
                // emits no IR; a later Ldloca copies it back out.
                int f = state.localFrameSlot[localIdx];
                state.addrTagBySlot[f] = state.addrTagBySlot[addrSlot];
                state.addrFldObjBySlot[f] = state.addrFldObjBySlot[addrSlot];
                state.addrFldTokBySlot[f] = state.addrFldTokBySlot[addrSlot];
                state.addrByteOffBySlot[f] = state.addrByteOffBySlot[addrSlot];
                state.addrFldOffBySlot[f] = state.addrFldOffBySlot[addrSlot];
                state.addrElemLayoutBySlot[f] = state.addrElemLayoutBySlot[addrSlot];
                // The address is popped only after all six entries are copied, since addrSlot is
                // read through it.
                --state.sp;
                return true;
            }
            internal static bool Ldloca(int localIdx, ref LowerState state)
            {
                // Refuses (returns false) when the local's slot carries the byref-argument tag -2,
                // without allocating or pushing.
                int tf = state.localFrameSlot[localIdx];
                if (state.addrTagBySlot[tf] == -2) return false;
                // A new O slot stands for the loaded address, so the local's own tracking entry is
                // never shared with a stack entry.
                int rd = AllocSlot(ref state.frameSize, state.slotTypes, state.slotStructs, SType.O, null);
                state.addrTagBySlot[rd] = state.addrTagBySlot[tf];
                state.addrFldObjBySlot[rd] = state.addrFldObjBySlot[tf];
                state.addrFldTokBySlot[rd] = state.addrFldTokBySlot[tf];
                state.addrByteOffBySlot[rd] = state.addrByteOffBySlot[tf];
                state.addrFldOffBySlot[rd] = state.addrFldOffBySlot[tf];
                state.addrElemLayoutBySlot[rd] = state.addrElemLayoutBySlot[tf];
                // The new slot inherits the local's tracking and is pushed as an object-typed
                // entry.
                state.evalStack[state.sp++] = (rd, SType.O);
                return true;
            }
        } // end IrLowerer

        /// <summary>Type-specialized VM for lowered bytecode.</summary>
        [SkipLocalsInit]
        private sealed unsafe partial class Vm : IDisposable
        {
            /// <summary>
            /// Size of the numeric arena in slots; FrameFits checks a frame's base plus FrameSize
            /// against this bound.
            /// </summary>
            internal const int NumSlots = 262144;
            /// <summary>
            /// Size of the reference array; FrameFits checks a frame's base plus RefClearLen
            /// against this bound.
            /// </summary>
            internal const int RefSlots = 131072;

            private readonly ScriptInterpreter _owner;
            /// <summary>
            /// Allocator that owns the numeric arena; the same instance frees it in Dispose.
            /// </summary>
            private readonly IFrameAllocator _alloc;
            // Unmanaged backing for the numeric slots; freed in Dispose.
            private readonly Value* _num;
            /// <summary>
            /// Reference-typed slots, indexed by frame base plus slot number.
            /// </summary>
            private readonly object[] _ref;
            // Guards against a double free on repeated Dispose().
            private bool _disposed;
            // Current frame base; each Invoke restores it on exit.
            private int _base;
            /// <summary>
            /// Step budget in a single shared cell; every entry point resets it to the owner's
            /// StepLimit before running.
            /// </summary>
            private readonly int[] _steps = new int[1];
            private const int MaxCallDepth = 4096;
            /// <summary>
            /// Saved-frame stack with a fixed capacity of MaxCallDepth; entry points save
            /// _framesTop and restore it in finally.
            /// </summary>
            private readonly SavedFrame[] _frames = new SavedFrame[MaxCallDepth];
            private int _framesTop;

            // Set IL_POISON_FRAMES=1 to fill the numeric slot arena with 0xCD
            // before a top-level call, so slots read before being written show
            // up as 0xCDCDCDCD (-842150451) instead of 0.
            private static readonly bool s_PoisonFrames =
                Environment.GetEnvironmentVariable("IL_POISON_FRAMES") == "1";

            // True when the frame at bp has room for lm's full slot extent
            // in both flat arrays, so argument writes at frame entry stay in
            // bounds. On an overrun the exception propagates out of Invoke*,
            // and the finally restores _base/_framesTop.
            private static bool FrameFits(int bp, LoweredMethod lm)
            {
                // The sums are widened to long so a large base plus frame size cannot wrap to a
                // negative int and pass the check.
                return (long)bp + lm.FrameSize <= NumSlots && (long)bp + lm.RefClearLen <= RefSlots;
            }

            /// <summary>
            /// Fills the whole numeric arena byte by byte, NumSlots times sizeof(Value) bytes;
            /// callers do this only at _base 0, so frames of an outer call are never overwritten.
            /// </summary>
            private void PoisonNumFrame()
            {
                Unsafe.InitBlockUnaligned((void*)_num, 0xCD, (uint)(NumSlots * sizeof(Value)));
            }

            /// <summary>One traced instruction: IL offset, opcode, up to 3 operand slots (typed
            /// by the lowerer's slot-type table) and any call arguments, printed compactly.</summary>
            private static void TraceStep(int ip, Op irop, uint* irP, int irLen,
                byte* numF, object[] refStack, SType[] slotT, int bp,
                LoweredMethod lm, ParsedMethod method)
            {
                // Formats one operand cell: a value outside the slot-type table is printed as a
                // raw number. I4 and R4 slots are read from numF at a 4-byte stride, and any other
                // type is read from refStack at bp + w.
                string Slot(int w)
                {
                    if ((uint)w >= (uint)slotT.Length) return w.ToString();
                    return slotT[w] switch
                    {
                        SType.I4 => $"s{w}={*(int*)(numF + w * 4)}",
                        SType.R4 => $"s{w}={*(float*)(numF + w * 4)}f",
                        _ => $"s{w}=<{refStack[bp + w] ?? "null"}>",
                    };
                }
                // Converts the absolute IR position to an index into this method's IR-to-IL table;
                // an out-of-range index reports IL offset 0.
                int off = ip - lm.IrStart;
                int il = off >= 0 && off < lm.IrToIlOffset.Length ? lm.IrToIlOffset[off] : 0;
                // The three cells after the opcode are formatted as slots whether or not the
                // opcode uses them, each guarded against reading past irLen.
                string s0 = ip + 1 < irLen ? Slot((int)irP[ip + 1]) : "";
                string s1 = ip + 2 < irLen ? Slot((int)irP[ip + 2]) : "";
                string s2 = ip + 3 < irLen ? Slot((int)irP[ip + 3]) : "";
                string callArgs = "";
                // For host calls, cell ip + 4 holds the argument count and the argument slots
                // follow from ip + 5.
                if (irop is Op.call_host or Op.call_host_byref or Op.callvirt_host)
                {
                    int n = (int)irP[ip + 4];
                    var sb = new System.Text.StringBuilder(" args=[");
                    for (int q = 0; q < n; q++)
                    {
                        if (q > 0) sb.Append(", ");
                        sb.Append(Slot((int)irP[ip + 5 + q]));
                    }
                    sb.Append(']');
                    callArgs = sb.ToString();
                }
                // Written to standard error so trace output stays apart from standard output.
                Console.Error.WriteLine($"[exec] {method.Name} IL+0x{il:X4} {irop} [{s0} | {s1} | {s2}]{callArgs}");
            }

            /// <summary>
            /// Allocates the numeric arena through the owner's allocator and a fresh reference
            /// array; both live until Dispose.
            /// </summary>
            public Vm(ScriptInterpreter owner)
            {
                _owner = owner;
                _alloc = owner._allocator;
                _num = (Value*)_alloc.Alloc(NumSlots * sizeof(Value));
                _ref = new object[RefSlots];
            }

            /// <summary>
            /// Safe to call more than once; the _disposed flag ensures the arena is freed only on
            /// the first call.
            /// </summary>
            public void Dispose()
            {
                if (_disposed) return;
                _disposed = true;
                _alloc.Free(_num);
                // _ref is a managed object[] — GC reclaims it.
            }

            /// <summary>
            /// Runs a method with an object[] of arguments; the frame base moves past the callee's
            /// frame before Run, and the old base goes to Run as clearRefFrom along with args.
            /// </summary>
            public object Invoke(ParsedMethod method, object[] args)
            {
                var parsed = _owner._parsed
                    ?? throw new ScriptRuntimeException("No script loaded — call Load() first");

                _steps[0] = _owner.StepLimit;

                // Poisoning happens only when no call is active (_base 0), so a nested entry
                // cannot overwrite live outer frames.
                if (s_PoisonFrames && _base == 0) PoisonNumFrame();
                int clearRefFrom = _base, bpSave = _base, framesTopSave = _framesTop;
                // _base is advanced before the try, so the finally can restore it even if Run or
                // Box throws.
                _base += method.Lowered.FrameSize;
                try { return Box(method, Run(method, args, parsed, clearRefFrom)); }
                finally { _base = bpSave; _framesTop = framesTopSave; }
            }

            /// <summary>Invokes a method without arguments; an instance method gets the
            /// interpreter's default instance as 'this'.</summary>
            public object InvokeTyped(ParsedMethod method)
            {
                var parsed = _owner._parsed
                    ?? throw new ScriptRuntimeException("No script loaded — call Load() first");
                _steps[0] = _owner.StepLimit;
                if (s_PoisonFrames && _base == 0) PoisonNumFrame();
                var lm = method.Lowered;
                // bp is the callee's frame base; _base moves past it so a nested entry from inside
                // Run allocates above this frame.
                int bp = _base, clearRefFrom = _base, framesTopSave = _framesTop;
                _base = bp + lm.FrameSize;
                try
                {
                    // Checked inside the try so the finally still restores _base and _framesTop
                    // after the overflow exception.
                    if (!FrameFits(bp, lm)) throw new ScriptRuntimeException("Script frame overflow");
                    // Clears only this frame's reference range so references left by an earlier
                    // call at the same base cannot be read as locals.
                    if (lm.RefClearLen > 0) Array.Clear(_ref, bp, lm.RefClearLen);
                    // A static method, or an owner without a default instance, gets no receiver;
                    // slot 0 is used when ArgSlot is null.
                    if (!method.IsStatic && _owner._instance != null)
                        _ref[bp + (lm.ArgSlot?[0] ?? 0)] = _owner._instance;
                    // ldarg slot == argument index for plain methods; lowered ArgSlot
                    // maps it otherwise.
                    return Box(method, Run(method, null, parsed, bp));
                }
                finally { _base = clearRefFrom; _framesTop = framesTopSave; }
            }

            /// <summary>Invokes an instance method with an explicit receiver: slot 0 gets
            /// <paramref name="receiver"/> (a host handle or a cloned <see cref="ScriptInstance"/>)
            /// regardless of which script instance owns the method. Framework-driven dispatch
            /// (Awake/Update/OnCollisionExit) must not go through InvokeTyped —
            /// that always injects the default instance, so every clone would execute as the
            /// one built-in instance.</summary>
            public object InvokeReceiver(ParsedMethod method, object receiver)
            {
                // Same frame setup as InvokeTyped, but the given receiver is always written into
                // the this slot, null included.
                var parsed = _owner._parsed
                    ?? throw new ScriptRuntimeException("No script loaded — call Load() first");
                _steps[0] = _owner.StepLimit;
                if (s_PoisonFrames && _base == 0) PoisonNumFrame();
                var lm = method.Lowered;
                int bp = _base, clearRefFrom = _base, framesTopSave = _framesTop;
                _base = bp + lm.FrameSize;
                try
                {
                    if (!FrameFits(bp, lm)) throw new ScriptRuntimeException("Script frame overflow");
                    if (lm.RefClearLen > 0) Array.Clear(_ref, bp, lm.RefClearLen);
                    _ref[bp + (lm.ArgSlot?[0] ?? 0)] = receiver;
                    return Box(method, Run(method, null, parsed, bp));
                }
                finally { _base = clearRefFrom; _framesTop = framesTopSave; }
            }

            /// <summary>Invokes a method receiving its declared (non-this) parameters as
            /// typed arguments. No object[] is allocated: primitive arguments are written
            /// straight into the callee's typed slots via WriteTypedArg.</summary>
            public unsafe object InvokeTyped<T1>(ParsedMethod method, T1 a1)
            {
                // Frame setup follows the other entry points; k counts argument positions, so
                // injecting 'this' shifts the first declared argument to position 1.
                var parsed = _owner._parsed
                    ?? throw new ScriptRuntimeException("No script loaded — call Load() first");
                _steps[0] = _owner.StepLimit;

                if (s_PoisonFrames && _base == 0) PoisonNumFrame();

                var lm = method.Lowered;
                int bp = _base;
                int clearRefFrom = _base, framesTopSave = _framesTop;
                _base = bp + lm.FrameSize;
                try
                {
                    if (!FrameFits(bp, lm)) throw new ScriptRuntimeException("Script frame overflow");
                    if (lm.RefClearLen > 0) Array.Clear(_ref, bp, lm.RefClearLen);
                    var num = (byte*)_num;
                    // An instance method's 'this' takes position 0 even without a default instance.
                    int k = method.IsStatic ? 0 : 1;
                    // Auto-inject self for instance methods (slot 0 = 'this').
                    if (!method.IsStatic && _owner._instance != null)
                    {
                        _ref[bp + (lm.ArgSlot?[0] ?? 0)] = _owner._instance;
                        // With ArgSlot { 3, 5 } on an instance method, 'this' lands in slot 3 and
                        // a1 in slot 5; with no ArgSlot they go to slots 0 and 1.
                    }
                    // If ArgSlot is missing or too short, the argument position itself is used as
                    // the slot.
                    WriteTypedArg<T1>(num, _ref, lm.SlotTypes, bp, (lm.ArgSlot != null && k < lm.ArgSlot.Length) ? lm.ArgSlot[k] : k, a1);
                    return Box(method, Run(method, null, parsed, clearRefFrom));
                }
                finally { _base = clearRefFrom; _framesTop = framesTopSave; }
            }

            /// <summary>
            /// Two-argument form: each argument takes the next position after the optional 'this',
            /// mapped through ArgSlot in the same way.
            /// </summary>
            public unsafe object InvokeTyped<T1, T2>(ParsedMethod method, T1 a1, T2 a2)
            {
                var parsed = _owner._parsed
                    ?? throw new ScriptRuntimeException("No script loaded — call Load() first");
                _steps[0] = _owner.StepLimit;

                if (s_PoisonFrames && _base == 0) PoisonNumFrame();

                var lm = method.Lowered;
                int bp = _base;
                int clearRefFrom = _base, framesTopSave = _framesTop;
                _base = bp + lm.FrameSize;
                try
                {
                    if (!FrameFits(bp, lm)) throw new ScriptRuntimeException("Script frame overflow");
                    if (lm.RefClearLen > 0) Array.Clear(_ref, bp, lm.RefClearLen);
                    var num = (byte*)_num;
                    int k = method.IsStatic ? 0 : 1;
                    if (!method.IsStatic && _owner._instance != null)
                    {
                        _ref[bp + (lm.ArgSlot?[0] ?? 0)] = _owner._instance;
                    }
                    WriteTypedArg<T1>(num, _ref, lm.SlotTypes, bp, (lm.ArgSlot != null && k < lm.ArgSlot.Length) ? lm.ArgSlot[k] : k, a1);
                    // Advances to the next argument position before mapping a2.
                    k++;
                    WriteTypedArg<T2>(num, _ref, lm.SlotTypes, bp, (lm.ArgSlot != null && k < lm.ArgSlot.Length) ? lm.ArgSlot[k] : k, a2);
                    return Box(method, Run(method, null, parsed, clearRefFrom));
                }
                finally { _base = clearRefFrom; _framesTop = framesTopSave; }
            }

            /// <summary>
            /// Three-argument form of the same pattern.
            /// </summary>
            public unsafe object InvokeTyped<T1, T2, T3>(ParsedMethod method, T1 a1, T2 a2, T3 a3)
            {
                var parsed = _owner._parsed
                    ?? throw new ScriptRuntimeException("No script loaded — call Load() first");
                _steps[0] = _owner.StepLimit;

                if (s_PoisonFrames && _base == 0) PoisonNumFrame();

                var lm = method.Lowered;
                int bp = _base;
                int clearRefFrom = _base, framesTopSave = _framesTop;
                _base = bp + lm.FrameSize;
                try
                {
                    if (!FrameFits(bp, lm)) throw new ScriptRuntimeException("Script frame overflow");
                    if (lm.RefClearLen > 0) Array.Clear(_ref, bp, lm.RefClearLen);
                    var num = (byte*)_num;
                    int k = method.IsStatic ? 0 : 1;
                    if (!method.IsStatic && _owner._instance != null)
                    {
                        _ref[bp + (lm.ArgSlot?[0] ?? 0)] = _owner._instance;
                    }
                    WriteTypedArg<T1>(num, _ref, lm.SlotTypes, bp, (lm.ArgSlot != null && k < lm.ArgSlot.Length) ? lm.ArgSlot[k] : k, a1);
                    k++;
                    WriteTypedArg<T2>(num, _ref, lm.SlotTypes, bp, (lm.ArgSlot != null && k < lm.ArgSlot.Length) ? lm.ArgSlot[k] : k, a2);
                    k++;
                    WriteTypedArg<T3>(num, _ref, lm.SlotTypes, bp, (lm.ArgSlot != null && k < lm.ArgSlot.Length) ? lm.ArgSlot[k] : k, a3);
                    return Box(method, Run(method, null, parsed, clearRefFrom));
                }
                finally { _base = clearRefFrom; _framesTop = framesTopSave; }
            }

            /// <summary>
            /// Converts the typed return into an object by the returned slot type; a void method
            /// gives null whatever Run returned.
            /// </summary>
            private static object Box(ParsedMethod method, CallReturn cr)
            {
                // Checked first, so a void method never reads cr.
                if (method.IsVoid) return null;

                // Comparisons produce I4; a bool-returning method boxes a bool.
                if (cr.Type == SType.I4 && method.ReturnIsBool) return cr.I4 != 0;

                // I4, R4, I8 and R8 box their matching field; any other type returns the object
                // field as is.
                return cr.Type switch
                {
                    SType.I4 => cr.I4,
                    SType.R4 => cr.R4,
                    SType.I8 => cr.I8,
                    SType.R8 => cr.R8,
                    _        => cr.O,
                };
            }

            /// <summary>Coerces a boxed bool, char, integer of up to 32 bits or enum
            /// to an int; anything else, null included, gives 0.</summary>
            private static int CoerceBoxedI4(object boxed) => boxed switch
            {
                int i     => i,
                bool b    => b ? 1 : 0,
                char c    => c,
                byte b    => b,
                sbyte b   => b,
                short s   => s,
                ushort u  => u,
                uint u    => (int)u,
                Enum      => (int)Convert.ToInt64(boxed),
                _         => 0,
            };

            /// <summary>
            /// Float, int and double convert directly, and everything else goes through
            /// CoerceBoxedI4; a boxed long or ulong therefore gives 0f, and a boxed short 7 gives
            /// 7f.
            /// </summary>
            private static float CoerceBoxedR4(object boxed) => boxed switch
            {
                float f   => f,
                int i     => i,
                double d  => (float)d,
                _         => CoerceBoxedI4(boxed),
            };

            /// <summary>Coerces a boxed primitive or enum to a long; ulong keeps its
            /// bit pattern, floating values truncate, anything else gives 0.</summary>
            private static long CoerceBoxedI8(object boxed) => boxed switch
            {
                long l   => l,
                ulong u  => (long)u,
                int i    => i,
                uint u   => u,
                bool b   => b ? 1 : 0,
                char c   => c,
                byte b   => b,
                sbyte b  => b,
                short s  => s,
                ushort u => u,
                float f  => (long)f,
                double d => (long)d,
                Enum     => Convert.ToInt64(boxed),
                _        => 0,
            };

            /// <summary>
            /// Wide and floating types convert directly, and the rest fall to CoerceBoxedI8; a
            /// boxed short -3 gives -3.0 and true gives 1.0.
            /// </summary>
            private static double CoerceBoxedR8(object boxed) => boxed switch
            {
                double d => d,
                float f  => f,
                long l   => l,
                ulong u  => u,
                int i    => i,
                uint u   => u,
                _        => CoerceBoxedI8(boxed),
            };

            /// <summary>
            /// Writes one argument into slot bp + slot using the slot's declared type. Numeric
            /// slots are at a 4-byte stride in num, and the offset is multiplied as a long. A slot
            /// past the type table, or of any other type, stores val in the reference array, boxing
            /// a value type.
            /// </summary>
            private static unsafe void WriteTypedArg<T>(byte* num, object[] r, SType[] t, int bp, int slot, T val)
            {
                // For T of int or bool the value is reinterpreted in place with Unsafe.As; any
                // other T is boxed into the coercion helper.
                if (slot < t.Length && t[slot] == SType.I4)
                {
                    int v = typeof(T) == typeof(int) ? Unsafe.As<T, int>(ref val)
                          : typeof(T) == typeof(bool) ? (Unsafe.As<T, bool>(ref val) ? 1 : 0)
                          : CoerceBoxedI4(val!);
                    *(int*)(num + ((long)(bp + slot)) * 4) = v;
                }
                else if (slot < t.Length && t[slot] == SType.R4)
                {
                    // An int argument converts to float directly, so 3 becomes 3f.
                    float v = typeof(T) == typeof(float) ? Unsafe.As<T, float>(ref val)
                            : typeof(T) == typeof(int) ? Unsafe.As<T, int>(ref val)
                            // Other types go through the boxed coercion; null gives 0.
                            : CoerceBoxedR4(val!);
                    *(float*)(num + ((long)(bp + slot)) * 4) = v;
                }
                else if (slot < t.Length && t[slot] == SType.I8)
                {
                    // An 8-byte value written at the slot's 4-byte-stride offset also covers the
                    // following slot's cell; the write is unaligned because that offset may not be
                    // 8-byte aligned.
                    Unsafe.WriteUnaligned(num + ((long)(bp + slot)) * 4, CoerceBoxedI8(val!));
                }
                else if (slot < t.Length && t[slot] == SType.R8)
                {
                    // Same 8-byte unaligned write for doubles, using the R8 coercion.
                    Unsafe.WriteUnaligned(num + ((long)(bp + slot)) * 4, CoerceBoxedR8(val!));
                }
                else r[bp + slot] = val;
            }
        }
    }
}
