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
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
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
            /// result unless the call is void. The emitted record is: call_host_byref, result slot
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
                System.Reflection.ParameterInfo[] ps, int instrStart)
            {
                // Only I4 and R4 results get a typed slot; any other return type stays O. For
                // example, a bool return maps to I4, while a double or long return stays O.
                int n = hostEntry.Binding.ParamCount;
                bool retVoid = hostEntry.IsVoid;
                SType retType = SType.O;
                if (!retVoid) {
                    var meth = hostEntry.ResolvedMethod ?? hostEntry.Binding.Method;
                    if (meth is System.Reflection.MethodInfo mi) {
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
                Span<int> byrefArg = stackalloc int[8], byrefIsFld = stackalloc int[8],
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
                        // A struct local is boxed and a scalar local is moved. Kind 0 records the
                        // local's own slot, and the token word is unused (0).
                        Emit3(ir, irToIl, slotTypes[tag] == SType.Vt ? Op.box_vt : Op.mov, nb, tag, instrStart);
                        if (byrefCount < 8) { byrefArg[byrefCount] = q; byrefIsFld[byrefCount] = 0; byrefObj[byrefCount] = tag; byrefTok[byrefCount] = 0; byrefCount++; }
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
                        if (byrefCount < 8) { byrefArg[byrefCount] = q; byrefIsFld[byrefCount] = 1; byrefObj[byrefCount] = obj; byrefTok[byrefCount] = tok; byrefCount++; }
                    } else if (tag == -3) {
                        int arrSlot = addrFldObjBySlot[ai];
                        int idxSlot = addrFldTokBySlot[ai];
                        // Array element read for the byref argument.
                        Emit4(ir, irToIl, Op.ldelem_o, nb, arrSlot, idxSlot, instrStart);
                        if (byrefCount < 8) { byrefArg[byrefCount] = q; byrefIsFld[byrefCount] = 2; byrefObj[byrefCount] = arrSlot; byrefTok[byrefCount] = idxSlot; byrefCount++; }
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
                ir.Add((uint)Op.call_host_byref); irToIl.Add(instrStart);
                ir.Add((uint)(retVoid ? -1 : result));    irToIl.Add(instrStart);
                ir.Add((uint)(hostEntry.Binding.HasThis ? receiver : -1));  irToIl.Add(instrStart);
                ir.Add((uint)tokIdx);         irToIl.Add(instrStart);
                ir.Add((uint)n);              irToIl.Add(instrStart);
                for (int q = 0; q < n; q++) { ir.Add((uint)evalStack[argBase + q].Item1); irToIl.Add(instrStart); }
                ir.Add((uint)byrefCount);     irToIl.Add(instrStart);
                for (int q = 0; q < byrefCount; q++) {
                    ir.Add((uint)byrefArg[q]);  irToIl.Add(instrStart);
                    ir.Add((uint)byrefIsFld[q]); irToIl.Add(instrStart);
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
                    string opName0 = (hostEntry.Binding.Method as MethodBase)?.Name ?? "";
                    Op fieldOp;
                    // Any name other than the four binary operators falls through to negation,
                    // which is why CanInlineOp must accept the op first.
                    if (opName0 == "op_Addition"
                        ) fieldOp = fields[f].Kind == SType.R4 ? Op.add_r4 : Op.add_i4;
                    else if (opName0 == "op_Subtraction"
                        ) fieldOp = fields[f].Kind == SType.R4 ? Op.sub_r4 : Op.sub_i4;
                    else if (opName0 == "op_Multiply"
                        ) fieldOp = fields[f].Kind == SType.R4 ? Op.mul_r4 : Op.mul_i4;
                    else if (opName0 == "op_Division"
                        ) fieldOp = fields[f].Kind == SType.R4 ? Op.div_r4 : Op.div_i4;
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
        } // end IrLowerer
    }
}
