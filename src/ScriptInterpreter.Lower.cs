/*
 * The lowering driver: walks one method's IL in byte order, keeps the simulated evaluation stack
 * in a LowerState and drives the IrLowerer helpers for each opcode. Arguments and locals get
 * their frame slots first, from their declared types. Forward branches save the stack they leave
 * so the code after an unconditional transfer starts from it, values that reach a join point are
 * merged into one slot, and branch targets are patched to absolute IR indices once the method's IR
 * is appended to the assembly's shared IR.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Runtime.CompilerServices;

namespace IlInterpreter.Interpreter
{
    internal sealed partial class ScriptInterpreter
    {
        private static partial class IrLowerer
        {
            /// <summary>
            /// Lowers one method body into IR words. Each call appends the method's IR to the end
            /// of asm.IrList and sets m.Lowered, so methods lowered one after another get separate
            /// IR ranges. A method with exception handlers is refused before any IR is made.
            /// </summary>
            internal static void Lower(ParsedAssembly asm, ParsedMethod m)
            {
                if (m.HasHandlers) throw new NotSupportedException($"IR lowering: {m.Type.FullName}.{m.Name} uses exception handling");
                byte[] il = m.IL;
                var ir = new List<uint>();
                var irToIl = new List<int>();
                var slotTypes = new List<SType>();
                var slotStructs = new List<HostBinding.StructLayout>();
                var tokens = asm.Tokens;
                // Every address side table has one entry per frame slot. A 20-byte body gives 1024
                // + 20 * 64 = 2304 entries, and the evaluation stack gets 64 + 20 = 84 entries.
                int cap = 1024 + il.Length * 64;
                var st = new LowerState
                {
                    branchTargetDepth = new Dictionary<int, int>(), evalStack = new (int, SType)[64 + il.Length],
                    addrTagBySlot = new int[cap], addrFldObjBySlot = new int[cap], addrFldTokBySlot = new int[cap],
                    addrByteOffBySlot = new int[cap], addrFldOffBySlot = new int[cap],
                    addrElemLayoutBySlot = new HostBinding.StructLayout[cap], slotTypes = slotTypes, slotStructs = slotStructs,
                };
                // -4: a slot that holds no tracked address.
                Array.Fill(st.addrTagBySlot, -4);
                var S = st.evalStack;

                // A frame slot is given to each argument before any local, so argument slots come
                // first in the frame.
                var argTypes = new SType[m.ArgCount];
                var argFrameSlot = new int[m.ArgCount];
                for (int a = 0; a < m.ArgCount; a++)
                {
                    // For an instance method, argument 0 is 'this', a ScriptInstance, and the
                    // declared parameters shift up by one. An instance method with two parameters
                    // has three arguments, and argument 2 has ParamTypes[1].
                    Type t = m.IsStatic ? m.ParamTypes[a] : a == 0 ? typeof(ScriptInstance) : m.ParamTypes[a - 1];
                    argFrameSlot[a] = NewSlot(ref st.frameSize, slotTypes, slotStructs, t, out argTypes[a]);
                    // A value argument's tag is its own slot, so passing it on or taking its
                    // address names that slot. A by-ref argument gets -2 because the place it
                    // points to is not known here, so ldarga on it is refused.
                    st.addrTagBySlot[argFrameSlot[a]] = t.IsByRef ? -2 : argFrameSlot[a];
                }
                int nl = m.LocalCount;
                var localTypes = new SType[nl];
                var localFrameSlot = new int[nl];
                var localStrs = new HostBinding.StructLayout[nl];
                var localDeclared = new bool[nl];
                var localIsScStruct = new bool[nl];
                for (int i = 0; i < nl; i++)
                {
                    Type t = m.LocalTypes[i];
                    // Each local takes a slot typed from its declared type. A struct with a host
                    // layout takes a Vt slot sized to the struct.
                    localFrameSlot[i] = NewSlot(ref st.frameSize, slotTypes, slotStructs, t, out localTypes[i]);
                    localStrs[i] = slotStructs[localFrameSlot[i]];
                    localDeclared[i] = true;
                    // Locals declared as System.ValueType are flagged, and the flags are passed to
                    // PushLocal for every ldloc.
                    localIsScStruct[i] = t == typeof(ValueType);
                    // Like a value argument, a local's address tag is its own slot.
                    st.addrTagBySlot[localFrameSlot[i]] = localFrameSlot[i];
                }
                st.localFrameSlot = localFrameSlot;
                // This runs over the whole IL before the walk starts, with the local slots and
                // their layouts already set.
                PreClassifyLocals(il, m, slotTypes, localFrameSlot, localStrs, localDeclared);

                // Each entry is the IR index of a branch operand and the IL offset it jumps to.
                // The operands are filled in only after the walk, because a forward target has no
                // IR position when its branch is emitted.
                var patch = new List<(int irIdx, int ilTarget)>();
                // Only offsets where an instruction starts get a value, and only those are read
                // when branch operands are patched.
                var ilToIr = new int[il.Length + 1];
                // Keyed by the IL offset of a join point: the slot and kind that every value
                // reaching that offset is merged into.
                var mergeSlotForEnd = new Dictionary<int, (int slot, SType type)>();
                // The stack a forward branch leaves for its target, keyed by the target's IL
                // offset. It is used when the code before the target ends in br or ret.
                var stackAt = new Dictionary<int, (int, SType)[]>();
                // Set after br and ret: the stack left by the previous instruction does not flow
                // into the next one.
                bool dead = false;
                int ip = 0;
                while (ip < il.Length)
                {
                    int at = ip;
                    // After an unconditional transfer the stack is the one a forward branch left
                    // for this offset, or empty; a value joining here is read from its merge slot.
                    if (dead)
                    {
                        // Example, c ? a : b. After brfalse ELSE (empty stack saved for ELSE),
                        // ldarg a and br END (a merged for END), ELSE starts dead with sp 0. After
                        // ldarg b falls into END, the else-branch below merges b into the same
                        // slot.
                        st.sp = 0;
                        if (stackAt.TryGetValue(at, out var snap)) { snap.CopyTo(S, 0); st.sp = snap.Length; }
                        if (st.sp > 0 && mergeSlotForEnd.TryGetValue(at, out var ms)) S[st.sp - 1] = (ms.slot, ms.type);
                    }
                    else if (st.sp > 0 && mergeSlotForEnd.ContainsKey(at))
                        MergeTopIntoJoinSlot(ir, irToIl, S, st.sp, ref st.frameSize, slotTypes, slotStructs, mergeSlotForEnd, at, at);
                    // An instruction that sets dead again does so in its own case below.
                    dead = false;
                    // This is read when branch operands are patched: a branch to this IL offset
                    // lands on the first IR word emitted for it.
                    ilToIr[at] = ir.Count;
                    byte b0 = il[ip++];
                    // Two-byte opcodes start with 0xFE. Ceq, for example, is FE 01 and becomes
                    // (ILOpCode)0xFE01.
                    var op = b0 == 0xFE ? (ILOpCode)(0xFE00 | il[ip++]) : (ILOpCode)b0;
                    switch (op)
                    {
                        // No IR is emitted; only the operand is skipped. Castclass leaves the
                        // object on the stack unchecked.
                        case ILOpCode.Nop: case ILOpCode.Break: case ILOpCode.Castclass:
                            ip += ILOperandSize(op, il, ip);
                            break;
                        case ILOpCode.Ldarg_0: case ILOpCode.Ldarg_1: case ILOpCode.Ldarg_2: case ILOpCode.Ldarg_3:
                            // Ldarg_0 to Ldarg_3 are consecutive opcodes, so the difference is the
                            // argument index 0 to 3.
                            PushArg(S, ref st.sp, op - ILOpCode.Ldarg_0, argTypes, argFrameSlot);
                            break;
                        case ILOpCode.Ldarg_s: case ILOpCode.Ldarg:
                            PushArg(S, ref st.sp, ReadIndex(il, ref ip, op == ILOpCode.Ldarg_s), argTypes, argFrameSlot);
                            break;
                        case ILOpCode.Starg_s: case ILOpCode.Starg:
                            StoreArg(ir, irToIl, S, ref st.sp, ReadIndex(il, ref ip, op == ILOpCode.Starg_s), argTypes, argFrameSlot,
                                slotTypes, slotStructs, ref st.frameSize, at);
                            break;
                        case ILOpCode.Ldarga_s: case ILOpCode.Ldarga: {
                            // The short form has a one-byte index and the long form a two-byte
                            // index.
                            int a = argFrameSlot[ReadIndex(il, ref ip, op == ILOpCode.Ldarga_s)];
                            if (st.addrTagBySlot[a] == -2) throw Unsupported(op, at, m);
                            int rd = AllocSlot(ref st.frameSize, slotTypes, slotStructs, SType.O);
                            // The new slot holds no value; its tag names the argument slot. Later
                            // ldind, stind and calls go straight to the argument.
                            st.addrTagBySlot[rd] = a;
                            S[st.sp++] = (rd, SType.O);
                            break;
                        }
                        case ILOpCode.Ldloc_0: case ILOpCode.Ldloc_1: case ILOpCode.Ldloc_2: case ILOpCode.Ldloc_3:
                        case ILOpCode.Ldloc_s: case ILOpCode.Ldloc: {
                            // Ldloc_0 to Ldloc_3 are numbered below Ldloc_s and Ldloc, so the
                            // compare picks between an implied index and one read from the IL.
                            int idx = op <= ILOpCode.Ldloc_3 ? op - ILOpCode.Ldloc_0 : ReadIndex(il, ref ip, op == ILOpCode.Ldloc_s);
                            PushLocal(ir, irToIl, S, ref st.sp, ref st.frameSize, idx, localFrameSlot, localTypes,
                                slotTypes, slotStructs, localIsScStruct, at);
                            break;
                        }
                        case ILOpCode.Stloc_0: case ILOpCode.Stloc_1: case ILOpCode.Stloc_2: case ILOpCode.Stloc_3:
                        case ILOpCode.Stloc_s: case ILOpCode.Stloc: {
                            // Stloc_0 to Stloc_3 are numbered below Stloc_s and Stloc, in the same
                            // way as the loads.
                            int idx = op <= ILOpCode.Stloc_3 ? op - ILOpCode.Stloc_0 : ReadIndex(il, ref ip, op == ILOpCode.Stloc_s);
                            // A ref local keeps the address it is given; a value local gets a copy.
                            if (m.LocalTypes[idx].IsByRef) { if (!StLoca(idx, ref st)) throw Unsupported(op, at, m); }
                            else StoreLocal(ir, irToIl, S, ref st.sp, idx, localFrameSlot, localTypes, slotTypes, slotStructs,
                                localDeclared, ref st.frameSize, at);
                            break;
                        }
                        case ILOpCode.Ldloca_s: case ILOpCode.Ldloca:
                            // When Ldloca cannot track the local's address, lowering fails for the
                            // whole method.
                            if (!Ldloca(ReadIndex(il, ref ip, op == ILOpCode.Ldloca_s), ref st)) throw Unsupported(op, at, m);
                            break;

                        case ILOpCode.Ldc_i4_m1: case ILOpCode.Ldc_i4_0: case ILOpCode.Ldc_i4_1: case ILOpCode.Ldc_i4_2:
                        case ILOpCode.Ldc_i4_3: case ILOpCode.Ldc_i4_4: case ILOpCode.Ldc_i4_5: case ILOpCode.Ldc_i4_6:
                        case ILOpCode.Ldc_i4_7: case ILOpCode.Ldc_i4_8:
                            // Ldc_i4_m1 is numbered one below Ldc_i4_0, so the difference gives -1
                            // for it and 0 to 8 for the others.
                            PushConst(ir, irToIl, S, ref st.sp, ref st.frameSize, slotTypes, slotStructs, (int)op - (int)ILOpCode.Ldc_i4_0, SType.I4, Op.ldc, at);
                            break;
                        case ILOpCode.Ldc_i4_s:
                            // The byte is sign-extended: 0xFF pushes -1 and 0x7F pushes 127.
                            PushConst(ir, irToIl, S, ref st.sp, ref st.frameSize, slotTypes, slotStructs, (sbyte)il[ip++], SType.I4, Op.ldc, at);
                            break;
                        case ILOpCode.Ldc_i4: case ILOpCode.Ldc_r4:
                            // A float32 constant is carried as its raw 4-byte pattern read as an
                            // int; the R4 kind tells its use apart from an int constant.
                            PushConst(ir, irToIl, S, ref st.sp, ref st.frameSize, slotTypes, slotStructs, BitConverter.ToInt32(il, ip),
                                op == ILOpCode.Ldc_i4 ? SType.I4 : SType.R4, Op.ldc, at);
                            ip += 4;
                            break;
                        case ILOpCode.Ldc_i8: case ILOpCode.Ldc_r8: {
                            // 64-bit constants carry both halves: ldc8, slot, low word, high word.
                            var k = op == ILOpCode.Ldc_i8 ? SType.I8 : SType.R8;
                            int s = AllocSlot(ref st.frameSize, slotTypes, slotStructs, k);
                            // The first four IL bytes are the low word and the next four the high
                            // word.
                            Emit4(ir, irToIl, Op.ldc8, s, BitConverter.ToInt32(il, ip), BitConverter.ToInt32(il, ip + 4), at);
                            ip += 8;
                            S[st.sp++] = (s, k);
                            break;
                        }
                        case ILOpCode.Ldnull: {
                            int s = AllocSlot(ref st.frameSize, slotTypes, slotStructs, SType.O);
                            Emit2(ir, irToIl, Op.ldnull, s, at);
                            S[st.sp++] = (s, SType.O);
                            break;
                        }
                        case ILOpCode.Ldstr: {
                            int s = AllocSlot(ref st.frameSize, slotTypes, slotStructs, SType.O);
                            Emit3(ir, irToIl, Op.ldstr, s, Tok(tokens, BitConverter.ToInt32(il, ip)), at);
                            ip += 4;
                            S[st.sp++] = (s, SType.O);
                            break;
                        }
                        // No IR is emitted: both stack entries name the same slot, so a later
                        // write to that slot is seen through both.
                        case ILOpCode.Dup: S[st.sp] = S[st.sp - 1]; st.sp++; break;
                        // Only the stack entry is dropped; the slot stays in the frame.
                        case ILOpCode.Pop: st.sp--; break;

                        // Each arithmetic op passes four IR ops to EmitBinop, which picks among
                        // them from the operand kinds.
                        case ILOpCode.Add: EmitBinop(ir, irToIl, S, ref st.sp, ref st.frameSize, slotTypes, slotStructs, Op.add_i4, Op.add_r4, Op.add_i4, Op.add_r4, at); break;
                        case ILOpCode.Sub: EmitBinop(ir, irToIl, S, ref st.sp, ref st.frameSize, slotTypes, slotStructs, Op.sub_i4, Op.sub_r4, Op.sub_i4, Op.sub_r4, at); break;
                        case ILOpCode.Mul: EmitBinop(ir, irToIl, S, ref st.sp, ref st.frameSize, slotTypes, slotStructs, Op.mul_i4, Op.mul_r4, Op.mul_i4, Op.mul_r4, at); break;
                        case ILOpCode.Div: EmitBinop(ir, irToIl, S, ref st.sp, ref st.frameSize, slotTypes, slotStructs, Op.div_i4, Op.div_r4, Op.div_i4, Op.div_r4, at); break;
                        case ILOpCode.Rem: EmitBinop(ir, irToIl, S, ref st.sp, ref st.frameSize, slotTypes, slotStructs, Op.rem_i4, Op.rem_r4, Op.rem_i4, Op.rem_r4, at); break;
                        // The unsigned forms and the bitwise ops give the same integer op in all
                        // four positions.
                        case ILOpCode.Div_un: EmitBinop(ir, irToIl, S, ref st.sp, ref st.frameSize, slotTypes, slotStructs, Op.div_un_i4, Op.div_un_i4, Op.div_un_i4, Op.div_un_i4, at); break;
                        case ILOpCode.Rem_un: EmitBinop(ir, irToIl, S, ref st.sp, ref st.frameSize, slotTypes, slotStructs, Op.rem_un_i4, Op.rem_un_i4, Op.rem_un_i4, Op.rem_un_i4, at); break;
                        case ILOpCode.And: EmitBinop(ir, irToIl, S, ref st.sp, ref st.frameSize, slotTypes, slotStructs, Op.and_i4, Op.and_i4, Op.and_i4, Op.and_i4, at); break;
                        case ILOpCode.Or: EmitBinop(ir, irToIl, S, ref st.sp, ref st.frameSize, slotTypes, slotStructs, Op.or_i4, Op.or_i4, Op.or_i4, Op.or_i4, at); break;
                        case ILOpCode.Xor: EmitBinop(ir, irToIl, S, ref st.sp, ref st.frameSize, slotTypes, slotStructs, Op.xor_i4, Op.xor_i4, Op.xor_i4, Op.xor_i4, at); break;
                        // Shifts go through the I4-only helper, which takes two ops.
                        case ILOpCode.Shl: EmitBinopI4(ir, irToIl, S, ref st.sp, ref st.frameSize, slotTypes, slotStructs, Op.shl_i4, Op.shl_i4, at); break;
                        case ILOpCode.Shr: EmitBinopI4(ir, irToIl, S, ref st.sp, ref st.frameSize, slotTypes, slotStructs, Op.shr_i4, Op.shr_i4, at); break;
                        case ILOpCode.Shr_un: EmitBinopI4(ir, irToIl, S, ref st.sp, ref st.frameSize, slotTypes, slotStructs, Op.shr_un_i4, Op.shr_un_i4, at); break;
                        case ILOpCode.Neg: EmitUnop(ir, irToIl, S, ref st.sp, ref st.frameSize, slotTypes, slotStructs, Op.neg_i4, Op.neg_r4, Op.neg_i4, Op.neg_r4, at); break;
                        case ILOpCode.Not: EmitUnopI4(ir, irToIl, S, ref st.sp, ref st.frameSize, slotTypes, slotStructs, Op.not_i4, Op.not_i4, at); break;

                        case ILOpCode.Ceq: case ILOpCode.Cgt: case ILOpCode.Cgt_un: case ILOpCode.Clt: case ILOpCode.Clt_un: {
                            // Cgt_un and Clt_un use the plain unordered float op in the third
                            // position, where the other compares use a _nn op.
                            var (cI4, cR4, cR4nn) = op switch
                            {
                                ILOpCode.Ceq => (Op.ceq_i4, Op.ceq_r4, Op.ceq_r4_nn), ILOpCode.Cgt => (Op.cgt_i4, Op.cgt_r4, Op.cgt_r4_nn),
                                ILOpCode.Clt => (Op.clt_i4, Op.clt_r4, Op.clt_r4_nn), ILOpCode.Cgt_un => (Op.cgt_un_i4, Op.cgt_un_r4, Op.cgt_un_r4),
                                _ => (Op.clt_un_i4, Op.clt_un_r4, Op.clt_un_r4),
                            };
                            // This path is taken when either operand is an object, even if the
                            // other one is not.
                            if (S[st.sp - 1].t == SType.O || S[st.sp - 2].t == SType.O)
                            {
                                // Object compares are reference equality (ceq) or inequality (cgt.un with null).
                                int d = AllocSlot(ref st.frameSize, slotTypes, slotStructs, SType.I4);
                                Emit4(ir, irToIl, op == ILOpCode.Ceq ? Op.ceq_o : Op.cgt_un_o, d, S[st.sp - 2].slot, S[st.sp - 1].slot, at);
                                // The two operands are replaced by the result. With sp at 5 and
                                // operands in entries 3 and 4, sp becomes 4 and entry 3 holds d.
                                S[--st.sp - 1] = (d, SType.I4);
                            }
                            else
                            {
                                // The arithmetic helper picks the operand width; the result is a 0/1 int.
                                EmitBinop(ir, irToIl, S, ref st.sp, ref st.frameSize, slotTypes, slotStructs, cI4, cR4, cI4, cR4nn, at);
                                int d = S[st.sp - 1].slot;
                                // The slot the helper made is retyped in the frame's type table,
                                // so a float compare does not leave an R4 slot holding a 0/1
                                // result.
                                slotTypes[d] = SType.I4;
                                S[st.sp - 1] = (d, SType.I4);
                            }
                            break;
                        }
                        case ILOpCode.Conv_i1: case ILOpCode.Conv_i2: case ILOpCode.Conv_i4: case ILOpCode.Conv_u1:
                        case ILOpCode.Conv_u2: case ILOpCode.Conv_u4: case ILOpCode.Conv_i8: case ILOpCode.Conv_u8:
                        case ILOpCode.Conv_i: case ILOpCode.Conv_u: case ILOpCode.Conv_r4: case ILOpCode.Conv_r8: case ILOpCode.Conv_r_un: {
                            // conv, dst, src, source kind << 16 | IL opcode.
                            var (s, t) = S[st.sp - 1];
                            // Conv_i and Conv_u give a 64-bit slot like Conv_i8. Every narrower
                            // integer conversion gives an I4 slot.
                            SType k = op == ILOpCode.Conv_r4 ? SType.R4 : op is ILOpCode.Conv_r8 or ILOpCode.Conv_r_un ? SType.R8
                                    : op is ILOpCode.Conv_i8 or ILOpCode.Conv_u8 or ILOpCode.Conv_i or ILOpCode.Conv_u ? SType.I8 : SType.I4;
                            int d = AllocSlot(ref st.frameSize, slotTypes, slotStructs, k);
                            // Converting an I4 to double packs (int)SType.I4 << 16 | 0x6C, since
                            // conv.r8 is opcode 0x6C, so the VM sees both the source kind and the
                            // exact conversion.
                            Emit4(ir, irToIl, Op.conv, d, s, ((int)t << 16) | (int)op, at);
                            S[st.sp - 1] = (d, k);
                            break;
                        }

                        case ILOpCode.Br_s: case ILOpCode.Br: {
                            int target = ReadBranchTarget(il, ref ip, op == ILOpCode.Br_s);
                            // Only a forward branch with values on the stack merges its top value.
                            // A backward target has already been lowered with its own stack.
                            if (st.sp > 0 && target > at)
                                MergeTopIntoJoinSlot(ir, irToIl, S, st.sp, ref st.frameSize, slotTypes, slotStructs, mergeSlotForEnd, target, at);
                            RecordBranchDepth(at, target, st.sp, ref st);
                            Remember(stackAt, S, st.sp, at, target);
                            // br emits the op and one operand, so the operand to patch is the word
                            // after the op.
                            patch.Add((ir.Count + 1, target));
                            Emit2(ir, irToIl, Op.br, -1, at);
                            dead = true;
                            break;
                        }
                        case ILOpCode.Brtrue_s: case ILOpCode.Brtrue: case ILOpCode.Brfalse_s: case ILOpCode.Brfalse: {
                            int target = ReadBranchTarget(il, ref ip, op is ILOpCode.Brtrue_s or ILOpCode.Brfalse_s);
                            // The condition is popped before any merge, so the value merged at the
                            // target is the one beneath it.
                            var (s, t) = S[--st.sp];
                            bool onTrue = op is ILOpCode.Brtrue_s or ILOpCode.Brtrue;
                            if (t == SType.I8)
                            {
                                // An int64 branches on whether it is non-zero: compare it with zero.
                                int z = AllocSlot(ref st.frameSize, slotTypes, slotStructs, SType.I8);
                                // Example: for brtrue on x = 5, d = (5 == 0) = 0 and the inverted
                                // brfalse jumps. For x = 0, d = 1 and it does not.
                                Emit4(ir, irToIl, Op.ldc8, z, 0, 0, at);
                                int d = AllocSlot(ref st.frameSize, slotTypes, slotStructs, SType.I4);
                                Emit4(ir, irToIl, Wide64(Op.ceq_i4, false), d, s, z, at);
                                (s, t, onTrue) = (d, SType.I4, !onTrue);
                            }
                            // Only an int or an object can be the condition here. A float or
                            // struct condition makes lowering fail.
                            if (t is not (SType.I4 or SType.O)) throw Unsupported(op, at, m);
                            if (st.sp > 0 && target > at)
                                MergeTopIntoJoinSlot(ir, irToIl, S, st.sp, ref st.frameSize, slotTypes, slotStructs, mergeSlotForEnd, target, at);
                            // An object condition uses the _o forms, which test for null.
                            Op bop = t == SType.O ? (onTrue ? Op.brtrue_o : Op.brfalse_o) : (onTrue ? Op.brtrue : Op.brfalse);
                            RecordBranchDepth(at, target, st.sp, ref st);
                            Remember(stackAt, S, st.sp, at, target);
                            // The layout is op, condition slot, target, so the target word is two
                            // after the op.
                            patch.Add((ir.Count + 2, target));
                            Emit3(ir, irToIl, bop, s, -1, at);
                            break;
                        }
                        case ILOpCode.Beq_s: case ILOpCode.Bge_s: case ILOpCode.Bgt_s: case ILOpCode.Ble_s: case ILOpCode.Blt_s:
                        case ILOpCode.Bne_un_s: case ILOpCode.Bge_un_s: case ILOpCode.Bgt_un_s: case ILOpCode.Ble_un_s: case ILOpCode.Blt_un_s:
                        case ILOpCode.Beq: case ILOpCode.Bge: case ILOpCode.Bgt: case ILOpCode.Ble: case ILOpCode.Blt:
                        case ILOpCode.Bne_un: case ILOpCode.Bge_un: case ILOpCode.Bgt_un: case ILOpCode.Ble_un: case ILOpCode.Blt_un: {
                            // The short forms Beq_s to Blt_un_s sit below Beq, and adding Beq −
                            // Beq_s (13) maps each one to its long form. Bgt_s 0x30 becomes 0x3D,
                            // which is Bgt.
                            bool isShort = op <= ILOpCode.Blt_un_s;
                            int target = ReadBranchTarget(il, ref ip, isShort);
                            // The "greater or equal" forms branch when the opposite compare is false;
                            // for floats that compare is the unordered one, so NaN does not branch.
                            var (cI4, cR4, cR4nn, cO, bop) = (isShort ? op + (ILOpCode.Beq - ILOpCode.Beq_s) : op) switch
                            {
                                ILOpCode.Beq => (Op.ceq_i4, Op.ceq_r4, Op.ceq_r4_nn, Op.ceq_o, Op.brtrue),
                                ILOpCode.Bne_un => (Op.ceq_i4, Op.ceq_r4, Op.ceq_r4_nn, Op.ceq_o, Op.brfalse),
                                ILOpCode.Bge => (Op.clt_i4, Op.clt_un_r4, Op.clt_un_r4, Op.cgt_un_o, Op.brfalse),
                                ILOpCode.Bgt => (Op.cgt_i4, Op.cgt_r4, Op.cgt_r4_nn, Op.cgt_un_o, Op.brtrue),
                                ILOpCode.Ble => (Op.cgt_i4, Op.cgt_un_r4, Op.cgt_un_r4, Op.cgt_un_o, Op.brfalse),
                                ILOpCode.Blt => (Op.clt_i4, Op.clt_r4, Op.clt_r4_nn, Op.cgt_un_o, Op.brtrue),
                                ILOpCode.Bge_un => (Op.clt_un_i4, Op.clt_r4, Op.clt_r4_nn, Op.cgt_un_o, Op.brfalse),
                                ILOpCode.Bgt_un => (Op.cgt_un_i4, Op.cgt_un_r4, Op.cgt_un_r4, Op.cgt_un_o, Op.brtrue),
                                ILOpCode.Ble_un => (Op.cgt_un_i4, Op.cgt_r4, Op.cgt_r4_nn, Op.cgt_un_o, Op.brfalse),
                                _ => (Op.clt_un_i4, Op.clt_un_r4, Op.clt_un_r4, Op.cgt_un_o, Op.brtrue),
                            };
                            // A value beneath the two compared ones joins the target in its merge slot.
                            if (st.sp > 2 && target > at)
                                MergeTopIntoJoinSlot(ir, irToIl, S, st.sp - 2, ref st.frameSize, slotTypes, slotStructs, mergeSlotForEnd, target, at);
                            // EmitCmpBranch pops both operands and adds the target's patch entry
                            // itself.
                            EmitCmpBranch(ir, irToIl, S, ref st.sp, ref st.frameSize, slotTypes, slotStructs, cI4, cR4, cO, cI4, cR4nn, bop,
                                patch, target, at, st.branchTargetDepth);
                            // This runs after the operands are popped, so the saved stack excludes
                            // them, as the target will see it.
                            Remember(stackAt, S, st.sp, at, target);
                            break;
                        }
                        case ILOpCode.Switch: {
                            int n = BitConverter.ToInt32(il, ip);
                            // The table is a count followed by count 4-byte offsets, each relative
                            // to the end of the table. With n = 3, end is ip + 4 + 12.
                            int end = ip + 4 + n * 4;
                            var (s, _) = S[--st.sp];
                            // The layout is switch, value slot, n, then n target words. Each
                            // target word is appended and patched in the loop.
                            Emit3(ir, irToIl, Op.@switch, s, n, at);
                            for (int k = 0; k < n; k++)
                            {
                                int target = end + BitConverter.ToInt32(il, ip + 4 + k * 4);
                                RecordBranchDepth(at, target, st.sp, ref st);
                                Remember(stackAt, S, st.sp, at, target);
                                // ir.Count is the index of the placeholder word added on the next
                                // line.
                                patch.Add((ir.Count, target));
                                ir.Add(0); irToIl.Add(at);
                            }
                            ip = end;
                            break;
                        }
                        case ILOpCode.Ret:
                            // A void return passes -1; otherwise the return value is popped and
                            // its slot is named.
                            Emit2(ir, irToIl, Op.ret, m.IsVoid ? -1 : S[--st.sp].slot, at);
                            dead = true;
                            break;

                        case ILOpCode.Call: case ILOpCode.Callvirt: case ILOpCode.Newobj: {
                            int tok = BitConverter.ToInt32(il, ip);
                            ip += 4;
                            // A token defined by the script runs as a script call. Every other
                            // method token goes to the host call path.
                            if (asm.MethodsByToken.TryGetValue(tok, out var callee))
                            {
                                if (op == ILOpCode.Newobj)
                                {
                                    // A script object is made first and passed to its constructor
                                    // as 'this', below the constructor's arguments.
                                    int n = callee.ParamTypes.Length, o = AllocSlot(ref st.frameSize, slotTypes, slotStructs, SType.O);
                                    Emit3(ir, irToIl, Op.newsc, o, callee.Type.Index, at);
                                    for (int k = st.sp; k > st.sp - n; k--) S[k] = S[k - 1];
                                    S[st.sp - n] = (o, SType.O);
                                    st.sp++;
                                    // The constructor is void, so the call leaves nothing. The
                                    // object pushed next is the newobj result, and sp returns to 4
                                    // in the example.
                                    EmitScriptCall(ir, irToIl, ref st, callee, at);
                                    S[st.sp++] = (o, SType.O);
                                }
                                else EmitScriptCall(ir, irToIl, ref st, callee, at, op == ILOpCode.Callvirt && callee.IsVirtual);
                                break;
                            }
                            EmitHostCall(ir, irToIl, ref st, asm, tok, op == ILOpCode.Newobj, at, op == ILOpCode.Callvirt);
                            break;
                        }

                        case ILOpCode.Ldfld: case ILOpCode.Ldflda: case ILOpCode.Stfld:
                        case ILOpCode.Ldsfld: case ILOpCode.Ldsflda: case ILOpCode.Stsfld: {
                            int tok = BitConverter.ToInt32(il, ip);
                            ip += 4;
                            // Fields the script declares have a type and field index. Any other
                            // field is treated as a member of a host struct.
                            if (asm.FieldSlots.TryGetValue(tok, out var fs)) EmitScriptField(ir, irToIl, ref st, asm, op, tok, fs.Item1, fs.Item2, at);
                            else EmitHostStructField(ir, irToIl, ref st, asm, op, tok, m, at);
                            break;
                        }

                        case ILOpCode.Newarr: {
                            int tok = BitConverter.ToInt32(il, ip);
                            ip += 4;
                            asm.TypeOfToken(tok);
                            var (len, _) = S[--st.sp];
                            int d = AllocSlot(ref st.frameSize, slotTypes, slotStructs, SType.O);
                            // The operands are result slot, length slot and an index into the
                            // token list.
                            Emit4(ir, irToIl, Op.newarr, d, len, Tok(tokens, tok), at);
                            S[st.sp++] = (d, SType.O);
                            break;
                        }
                        case ILOpCode.Ldlen: {
                            int d = AllocSlot(ref st.frameSize, slotTypes, slotStructs, SType.I4);
                            Emit3(ir, irToIl, Op.ldlen, d, S[st.sp - 1].slot, at);
                            S[st.sp - 1] = (d, SType.I4);
                            break;
                        }
                        case ILOpCode.Ldelem_i1: case ILOpCode.Ldelem_u1: case ILOpCode.Ldelem_i2: case ILOpCode.Ldelem_u2:
                        case ILOpCode.Ldelem_i4: case ILOpCode.Ldelem_u4: case ILOpCode.Ldelem_i8: case ILOpCode.Ldelem_i:
                        case ILOpCode.Ldelem_r4: case ILOpCode.Ldelem_r8: case ILOpCode.Ldelem_ref: case ILOpCode.Ldelem: {
                            Type et = null;
                            bool scStruct = false;
                            if (op == ILOpCode.Ldelem)
                            {
                                int tok = BitConverter.ToInt32(il, ip);
                                et = asm.TypeOfToken(tok);
                                // The element is a script struct when the token names a script
                                // value type.
                                scStruct = asm.TypesByToken.TryGetValue(tok, out var sct) && sct.IsValueType;
                                ip += 4;
                            }
                            var (ix, _) = S[--st.sp];
                            var (arr, _) = S[--st.sp];
                            SType k;
                            // With a type token, the slot comes from the element type. Otherwise
                            // it comes from the opcode's suffix: i8 and native-int elements give
                            // I8, and u4 gives I4.
                            int d = et != null ? NewSlot(ref st.frameSize, slotTypes, slotStructs, et, out k)
                                  : AllocSlot(ref st.frameSize, slotTypes, slotStructs, k = op switch
                                  {
                                      ILOpCode.Ldelem_i8 or ILOpCode.Ldelem_i => SType.I8, ILOpCode.Ldelem_r4 => SType.R4,
                                      ILOpCode.Ldelem_r8 => SType.R8, ILOpCode.Ldelem_ref => SType.O, _ => SType.I4,
                                  });
                            Emit4(ir, irToIl, k == SType.O ? Op.ldelem_o : Op.ldelem, d, arr, ix, at);
                            // A script struct element is read as a copy.
                            if (scStruct) Emit3(ir, irToIl, Op.clone_sc, d, d, at);
                            S[st.sp++] = (d, k);
                            break;
                        }
                        case ILOpCode.Stelem_i1: case ILOpCode.Stelem_i2: case ILOpCode.Stelem_i4: case ILOpCode.Stelem_i8:
                        case ILOpCode.Stelem_i: case ILOpCode.Stelem_r4: case ILOpCode.Stelem_r8: case ILOpCode.Stelem_ref: case ILOpCode.Stelem: {
                            // Only Stelem has an operand (its type token). The three values are
                            // popped in reverse push order: value, index, then array.
                            ip += ILOperandSize(op, il, ip);
                            var (v, _) = S[--st.sp];
                            var (ix, _) = S[--st.sp];
                            var (arr, _) = S[--st.sp];
                            Emit4(ir, irToIl, Op.stelem, arr, ix, v, at);
                            break;
                        }
                        case ILOpCode.Ldelema: {
                            // Element address: tag -3 with the array and index slots, for ref
                            // arguments and struct members of the element.
                            int tok = BitConverter.ToInt32(il, ip);
                            // The layout is null for an element type with no host struct layout.
                            // ldind and stind then read or write the whole element instead of a
                            // member.
                            var lay = HostBinding.StructLayout.Of(asm.TypeOfToken(tok));
                            ip += 4;
                            var (ix, _) = S[--st.sp];
                            var (arr, _) = S[--st.sp];
                            int rd = AllocSlot(ref st.frameSize, slotTypes, slotStructs, SType.O);
                            st.addrTagBySlot[rd] = -3;
                            st.addrFldObjBySlot[rd] = arr;
                            // For a -3 address, the field-token table holds the index slot, not a
                            // token.
                            st.addrFldTokBySlot[rd] = ix;
                            st.addrElemLayoutBySlot[rd] = lay;
                            // A script struct element's instance is its own address.
                            if (asm.TypesByToken.TryGetValue(tok, out var sct) && sct.IsValueType) Emit4(ir, irToIl, Op.ldelem_o, rd, arr, ix, at);
                            S[st.sp++] = (rd, SType.O);
                            break;
                        }

                        case ILOpCode.Ldind_i1: case ILOpCode.Ldind_u1: case ILOpCode.Ldind_i2: case ILOpCode.Ldind_u2:
                        case ILOpCode.Ldind_i4: case ILOpCode.Ldind_u4: case ILOpCode.Ldind_i8: case ILOpCode.Ldind_i:
                        case ILOpCode.Ldind_r4: case ILOpCode.Ldind_r8: case ILOpCode.Ldind_ref: {
                            var k = op switch
                            {
                                ILOpCode.Ldind_i8 or ILOpCode.Ldind_i => SType.I8, ILOpCode.Ldind_r4 => SType.R4,
                                ILOpCode.Ldind_r8 => SType.R8, ILOpCode.Ldind_ref => SType.O, _ => SType.I4,
                            };
                            // The address was pushed first, so it sits below nothing here and is
                            // the only operand.
                            var (a, _) = S[--st.sp];
                            int d = AllocSlot(ref st.frameSize, slotTypes, slotStructs, k);
                            // With store false, d is the destination that EmitIndirect fills from
                            // the tracked address.
                            EmitIndirect(ir, irToIl, ref st, a, d, k, false, op, at, m);
                            S[st.sp++] = (d, k);
                            break;
                        }
                        case ILOpCode.Stind_i1: case ILOpCode.Stind_i2: case ILOpCode.Stind_i4: case ILOpCode.Stind_i8:
                        case ILOpCode.Stind_i: case ILOpCode.Stind_r4: case ILOpCode.Stind_r8: case ILOpCode.Stind_ref: {
                            var k = op switch
                            {
                                ILOpCode.Stind_i8 or ILOpCode.Stind_i => SType.I8, ILOpCode.Stind_r4 => SType.R4,
                                ILOpCode.Stind_r8 => SType.R8, ILOpCode.Stind_ref => SType.O, _ => SType.I4,
                            };
                            // The value is on top and the address beneath it.
                            var (v, _) = S[--st.sp];
                            var (a, _) = S[--st.sp];
                            EmitIndirect(ir, irToIl, ref st, a, v, k, true, op, at, m);
                            break;
                        }
                        case ILOpCode.Ldtoken: {
                            // Only a field's token, whose initial data RuntimeHelpers.InitializeArray
                            // copies into an array; the slot carries the token index.
                            int tok = BitConverter.ToInt32(il, ip);
                            ip += 4;
                            // Method and type tokens are refused; only a field token is allowed.
                            if (MetadataTokens.EntityHandle(tok).Kind != HandleKind.FieldDefinition) throw Unsupported(op, at, m);
                            int d = AllocSlot(ref st.frameSize, slotTypes, slotStructs, SType.O);
                            // No IR is emitted. The token index sits in the side table until
                            // InitializeArray reads it from this slot.
                            st.addrFldTokBySlot[d] = Tok(tokens, tok);
                            S[st.sp++] = (d, SType.O);
                            break;
                        }

                        case ILOpCode.Box: {
                            int tok = BitConverter.ToInt32(il, ip);
                            ip += 4;
                            var (s, t) = S[st.sp - 1];
                            // A value that is already an object is left as it is, with no IR and
                            // no new slot.
                            if (t == SType.O) break;
                            int d = AllocSlot(ref st.frameSize, slotTypes, slotStructs, SType.O);
                            // A host struct is boxed from its Vt slot without a token. Other
                            // values are boxed with the token index so the VM knows their type.
                            if (t == SType.Vt) Emit3(ir, irToIl, Op.box_vt, d, s, at);
                            else Emit4(ir, irToIl, Op.box, d, s, Tok(tokens, tok), at);
                            S[st.sp - 1] = (d, SType.O);
                            break;
                        }
                        case ILOpCode.Unbox_any: {
                            Type tt = asm.TypeOfToken(BitConverter.ToInt32(il, ip));
                            ip += 4;
                            // A reference target type needs no change, so no IR is emitted and the
                            // stack entry is kept.
                            if (ParsedAssembly.STypeOf(tt) == SType.O) break;
                            int d = NewSlot(ref st.frameSize, slotTypes, slotStructs, tt, out var k);
                            // The object slot is replaced on the stack by a slot of the target's
                            // own kind.
                            Emit3(ir, irToIl, k == SType.Vt ? Op.unbox_vt : Op.mov, d, S[st.sp - 1].slot, at);
                            S[st.sp - 1] = (d, k);
                            break;
                        }
                        case ILOpCode.Initobj: {
                            int tok = BitConverter.ToInt32(il, ip);
                            ip += 4;
                            var (a, _) = S[--st.sp];
                            // The address popped decides where the fresh value goes: a frame slot
                            // (0 or more), a script field (-1) or an array element (-3).
                            int tag = st.addrTagBySlot[a];
                            if (tag is -1 or -3 && asm.TypesByToken.TryGetValue(tok, out var fsct) && fsct.IsValueType)
                            {
                                // A script struct field or element is replaced by a fresh instance.
                                Emit3(ir, irToIl, Op.newsc, a, fsct.Index, at);
                                // The new instance is written back into the field at its offset,
                                // or into the array at the index slot.
                                if (tag == -1) Emit4(ir, irToIl, Op.stfld_sc_o, st.addrFldObjBySlot[a], st.addrFldOffBySlot[a], a, at);
                                else Emit4(ir, irToIl, Op.stelem, st.addrFldObjBySlot[a], st.addrFldTokBySlot[a], a, at);
                                break;
                            }
                            // Tags -2 and -4, and -1 or -3 for a type that is not a script struct,
                            // have no place to write here.
                            if (tag < 0) throw Unsupported(op, at, m);
                            // This runs before the addressed slot is overwritten, with the stack
                            // entries that may still name it.
                            ProtectStackAliases(ir, irToIl, S, st.sp, ref st.frameSize, slotTypes, slotStructs, tag, at);
                            // A script struct gets a fresh instance; a host value is zeroed in place.
                            if (asm.TypesByToken.TryGetValue(tok, out var sct)) Emit3(ir, irToIl, Op.newsc, tag, sct.Index, at);
                            else
                            {
                                Type tt = asm.TypeOfToken(tok);
                                var k = ParsedAssembly.STypeOf(tt);
                                // A host struct clears its layout size; 64-bit kinds clear 8 bytes
                                // and other kinds 4. Object kinds are set to null instead.
                                int bytes = k == SType.Vt ? HostBinding.StructLayout.Of(tt).Size : k is SType.I8 or SType.R8 ? 8 : 4;
                                if (k == SType.O) Emit2(ir, irToIl, Op.ldnull, tag, at);
                                else Emit3(ir, irToIl, Op.initobj, tag + st.addrByteOffBySlot[a] / 4, bytes, at);
                            }
                            break;
                        }
                        default:
                            throw Unsupported(op, at, m);
                    }
                }

                // IrStart is the shared IR's length before this method is appended, so it is where
                // the method's first word will land.
                var lm = new LoweredMethod
                {
                    FrameSize = st.frameSize, RefClearLen = st.frameSize, ArgSlot = argFrameSlot, IrStart = asm.IrList.Count,
                    SlotTypes = slotTypes.ToArray(), SlotStructs = slotStructs.ToArray(), IrToIlOffset = irToIl.ToArray(),
                };
                // Branch operands become absolute: with IrStart 500 and a target whose first IR
                // word is at 12 in this method, the operand becomes 512.
                foreach (var (irIdx, target) in patch) ir[irIdx] = (uint)(lm.IrStart + ilToIr[target]);
                // The IR is appended only after patching, so the shared list never holds a
                // placeholder.
                asm.IrList.AddRange(ir);
                m.Lowered = lm;
            }

            private static NotSupportedException Unsupported(ILOpCode op, int at, ParsedMethod m) =>
                new NotSupportedException($"IR lowering: opcode {op} at IL_{at:X4} in {m.Type.FullName}.{m.Name} is not supported");

            private static int ReadIndex(byte[] il, ref int ip, bool isShort)
            {
                // The short form reads one byte; the long form reads a two-byte unsigned index.
                int i = isShort ? il[ip] : BitConverter.ToUInt16(il, ip);
                ip += isShort ? 1 : 2;
                return i;
            }

            /// <summary>Records a metadata token for an IR record and returns its index.</summary>
            private static int Tok(List<int> tokens, int token)
            {
                // Nothing is shared: the same token recorded twice gets two indices.
                tokens.Add(token);
                return tokens.Count - 1;
            }

            /// <summary>Saves the stack a forward branch leaves for its target, first one wins.</summary>
            private static void Remember(Dictionary<int, (int, SType)[]> stackAt, (int slot, SType t)[] stack, int sp, int at, int target)
            {
                // Backward branches save nothing. stack[..sp] copies the entries, so later pushes
                // and pops do not change the saved stack.
                if (target > at && !stackAt.ContainsKey(target)) stackAt[target] = stack[..sp];
            }

            /// <summary>A slot for a value of declared type t: struct values with a host layout take
            /// a Vt slot sized to the struct, everything else a slot of its kind.</summary>
            private static int NewSlot(ref int frameSize, List<SType> slotTypes, List<HostBinding.StructLayout> slotStructs, Type t, out SType k)
            {
                // A by-ref value is an address, so it gets an object slot whatever type it points
                // to.
                k = t.IsByRef ? SType.O : ParsedAssembly.STypeOf(t);
                if (k != SType.Vt) return AllocSlot(ref frameSize, slotTypes, slotStructs, k);
                // The struct slot is sized from the host layout and then marked Vt in the type
                // table.
                int s = AllocStructSlot(ref frameSize, slotTypes, slotStructs, HostBinding.StructLayout.Of(t));
                slotTypes[s] = SType.Vt;
                return s;
            }

            /// <summary>
            /// Script-to-script call: call, result slot or -1, method index, n, then the n argument
            /// slots ('this' first). An address argument passes the slot it addresses, so a struct
            /// method works on the local's own instance. A virtual call (callvirt) runs the override
            /// of the receiver's script type.
            /// </summary>
            private static void EmitScriptCall(List<uint> ir, List<int> irToIl, ref LowerState st, ParsedMethod callee, int at, bool isVirtual = false)
            {
                // The arguments are the top n entries, with 'this' at argBase. For a script struct
                // constructor on a tracked frame address, a fresh instance is stored into the
                // addressed slot before the call.
                int n = callee.ArgCount, argBase = st.sp - n;
                if (callee.Name == ".ctor" && callee.Type.IsValueType && st.addrTagBySlot[st.evalStack[argBase].slot] >= 0)
                    Emit3(ir, irToIl, Op.newsc, st.addrTagBySlot[st.evalStack[argBase].slot], callee.Type.Index, at);
                SType k = SType.O;
                // The result slot is typed from the declared return type, so a host struct return
                // gets a Vt slot.
                int d = callee.IsVoid ? -1 : NewSlot(ref st.frameSize, st.slotTypes, st.slotStructs, callee.ReturnType, out k);
                Emit4(ir, irToIl, isVirtual ? Op.callvirt : Op.call, d, callee.Index, n, at);
                for (int q = 0; q < n; q++)
                {
                    int s = st.evalStack[argBase + q].slot, tag = st.addrTagBySlot[s];
                    // For a local or a value argument, the tag is the slot itself, so the same
                    // slot is passed either way.
                    ir.Add((uint)(tag >= 0 ? tag : s)); irToIl.Add(at);
                }
                // All n arguments are popped, and then the result, if any, is pushed.
                st.sp = argBase;
                if (d >= 0) st.evalStack[st.sp++] = (d, k);
            }

            /// <summary>
            /// Calls a host method. Constructors and operators of a float/int host struct are
            /// inlined into per-field ops; other constructors run through call_host with no
            /// receiver; everything else goes through EmitCallHostByref, whose boxed wide or
            /// struct result is then unboxed into a typed slot. A callvirt of a virtual method
            /// becomes callvirt_host, which runs a script override of it on a script receiver.
            /// </summary>
            private static void EmitHostCall(List<uint> ir, List<int> irToIl, ref LowerState st, ParsedAssembly asm, int tok, bool isNew, int at,
                bool isVirtual = false)
            {
                var S = st.evalStack;
                var he = asm.Host(tok);
                // The method's parameter count and receiver layout come from the host binding.
                // ReceiverStruct is used only for constructors.
                var mb = he.ResolvedMethod;
                int n = he.Binding.ParamCount;
                var ctorLay = he.ReceiverStruct;
                // An array initializer: the array is filled from the field data that ldtoken named.
                if (mb.DeclaringType == typeof(RuntimeHelpers) && mb.Name == nameof(RuntimeHelpers.InitializeArray))
                {
                    // The array is under the ldtoken slot, and that slot's side table holds the
                    // token index ldtoken stored.
                    Emit3(ir, irToIl, Op.initarr, S[st.sp - 2].slot, st.addrFldTokBySlot[S[st.sp - 1].slot], at);
                    st.sp -= 2;
                    return;
                }
                // A base constructor called on a script object's 'this' has nothing to set up.
                if (mb is ConstructorInfo && !isNew && !mb.DeclaringType.IsValueType) { st.sp -= n + 1; return; }
                if (mb is ConstructorInfo)
                {
                    // call .ctor on an address constructs into the addressed slot.
                    int a = isNew ? -1 : S[st.sp - n - 1].slot;
                    // An address with no frame slot (tags -1 to -4) cannot be constructed into
                    // here.
                    if (!isNew && st.addrTagBySlot[a] < 0) throw new NotSupportedException($"IR lowering: constructor call on {mb.DeclaringType} without a local address");
                    int dst = isNew ? -1 : st.addrTagBySlot[a] + st.addrByteOffBySlot[a] / 4;
                    SType k = SType.Vt;
                    if (isNew) dst = NewSlot(ref st.frameSize, st.slotTypes, st.slotStructs, mb.DeclaringType, out k);
                    if (ctorLay != null && CanInlineOp(he, n, ctorLay, true))
                        EmitInlinedOp(ir, irToIl, S, st.sp - n, n, dst, ctorLay, he, at, true);
                    else
                    {
                        // The layout is call_host, destination, -1 for no receiver, token index,
                        // then n and the argument slots.
                        Emit4(ir, irToIl, Op.call_host, dst, -1, Tok(asm.Tokens, tok), at);
                        ir.Add((uint)n); irToIl.Add(at);
                        for (int q = 0; q < n; q++) { ir.Add((uint)S[st.sp - n + q].slot); irToIl.Add(at); }
                    }
                    // newobj popped only the arguments and pushes the new value. A call on an
                    // address also pops the address and pushes nothing.
                    st.sp -= isNew ? n : n + 1;
                    if (isNew) S[st.sp++] = (dst, k);
                    return;
                }
                var retLay = HostBinding.StructLayout.Of((mb as MethodInfo)?.ReturnType);
                // A static method of a host struct that returns that same struct (such as an
                // operator) is inlined when CanInlineOp allows it. Its result is a fresh Vt slot.
                if (mb.IsStatic && retLay != null && retLay.HostType == mb.DeclaringType && CanInlineOp(he, n, retLay, false))
                {
                    int d = NewSlot(ref st.frameSize, st.slotTypes, st.slotStructs, retLay.HostType, out _);
                    EmitInlinedOp(ir, irToIl, S, st.sp - n, n, d, retLay, he, at, false);
                    st.sp -= n;
                    S[st.sp++] = (d, SType.Vt);
                    return;
                }
                EmitCallHostByref(ir, irToIl, S, ref st.sp, ref st.frameSize, st.slotTypes, st.slotStructs, st.addrTagBySlot,
                    st.addrFldObjBySlot, st.addrFldTokBySlot, st.addrByteOffBySlot, asm, asm.Tokens, he, Tok(asm.Tokens, tok),
                    mb.GetParameters(), at, isVirtual && mb.IsVirtual ? Op.callvirt_host : Op.call_host_byref);
                // The boxed result is unboxed only when it came back as an object while the
                // declared return type is not a reference type.
                if (he.IsVoid || S[st.sp - 1].t != SType.O) return;
                Type rt = ((MethodInfo)mb).ReturnType;
                if (ParsedAssembly.STypeOf(rt) == SType.O) return;
                int r = NewSlot(ref st.frameSize, st.slotTypes, st.slotStructs, rt, out var rk);
                // A struct return is unboxed into a Vt slot and a wide value is moved into a typed
                // slot, and that slot replaces the object entry.
                Emit3(ir, irToIl, rk == SType.Vt ? Op.unbox_vt : Op.mov, r, S[st.sp - 1].slot, at);
                S[st.sp - 1] = (r, rk);
            }

            /// <summary>
            /// A field of a script type: instance fields on the object below the value, static
            /// fields on the type's statics instance. Its address is tracked with tag -1.
            /// </summary>
            private static void EmitScriptField(List<uint> ir, List<int> irToIl, ref LowerState st, ParsedAssembly asm,
                ILOpCode op, int tok, ScriptType type, int field, int at)
            {
                var S = st.evalStack;
                // The offset, kind and layout all come from tables for the field, indexed by field
                // number and token.
                int off = type.FieldOffsets[field];
                SType k = asm.FieldSTypes[tok];
                var lay = type.VtFieldLayouts[field];
                // For a store, the value is on top and is popped before the object or static
                // holder.
                int val = op is ILOpCode.Stfld or ILOpCode.Stsfld ? S[--st.sp].slot : -1;
                int obj;
                if (op is ILOpCode.Ldsfld or ILOpCode.Ldsflda or ILOpCode.Stsfld)
                {
                    // A static field gets a fresh slot loading the type's statics instance on
                    // every access.
                    obj = AllocSlot(ref st.frameSize, st.slotTypes, st.slotStructs, SType.O);
                    Emit3(ir, irToIl, Op.ldstatic, obj, type.Index, at);
                }
                else
                {
                    obj = S[--st.sp].slot;
                    // For an instance field reached through a tracked frame address, the addressed
                    // slot is used as the object.
                    if (st.addrTagBySlot[obj] >= 0) obj = st.addrTagBySlot[obj];
                }
                if (op is ILOpCode.Ldflda or ILOpCode.Ldsflda)
                {
                    int rd = AllocSlot(ref st.frameSize, st.slotTypes, st.slotStructs, SType.O);
                    // The address records the owner slot, the token index and the field offset.
                    // Its member byte offset starts at 0, and a later ldflda into a host struct
                    // adds to it.
                    st.addrTagBySlot[rd] = -1;
                    st.addrFldObjBySlot[rd] = obj;
                    st.addrFldTokBySlot[rd] = Tok(asm.Tokens, tok);
                    st.addrByteOffBySlot[rd] = 0;
                    st.addrFldOffBySlot[rd] = off;
                    st.addrElemLayoutBySlot[rd] = lay;
                    // A script struct's instance is its own address: members read and write it in place.
                    if (type.FieldStructs[field] != null) Emit4(ir, irToIl, Op.ldfld_sc_o, rd, obj, off, at);
                    S[st.sp++] = (rd, SType.O);
                }
                else if (val >= 0)
                    Emit4(ir, irToIl, k switch { SType.O => Op.stfld_sc_o, SType.I8 or SType.R8 => Op.stfld_sc_r8, SType.Vt => Op.stfld_sc_vt, _ => Op.stfld_sc_i4 },
                        obj, off, val, at);
                else
                {
                    // A field with a host struct layout gets a Vt slot sized to it. Any other
                    // field gets a slot of its kind.
                    int d = lay != null ? NewSlot(ref st.frameSize, st.slotTypes, st.slotStructs, lay.HostType, out _)
                                        : AllocSlot(ref st.frameSize, st.slotTypes, st.slotStructs, k);
                    Emit4(ir, irToIl, k switch
                    {
                        SType.O => Op.ldfld_sc_o, SType.I8 or SType.R8 => Op.ldfld_sc_r8, SType.Vt => Op.ldfld_sc_vt,
                        SType.R4 => Op.ldfld_sc_r4, _ => Op.ldfld_sc_i4,
                    }, d, obj, off, at);
                    // A script struct is read as a copy.
                    if (type.FieldStructs[field] != null) Emit3(ir, irToIl, Op.clone_sc, d, d, at);
                    S[st.sp++] = (d, k);
                }
            }

            /// <summary>
            /// ldind (store false: val is the result slot) or stind (val is the value slot) through a
            /// tracked address: a local or argument, or a member of the struct it holds (tag 0 or
            /// more); a script object's or static field, or a member of the struct in it (-1); an
            /// array element, or a member of its host struct through a copy (-3).
            /// </summary>
            private static void EmitIndirect(List<uint> ir, List<int> irToIl, ref LowerState st, int addr, int val, SType k,
                bool store, ILOpCode op, int at, ParsedMethod m)
            {
                int tag = st.addrTagBySlot[addr], off = st.addrByteOffBySlot[addr];
                int obj = st.addrFldObjBySlot[addr], x = st.addrFldTokBySlot[addr];
                var lay = st.addrElemLayoutBySlot[addr];
                if (tag >= 0)
                {
                    // A load reads the slot at byte offset / 4 from the addressed slot. A struct
                    // member at byte 4 reads tag + 1.
                    if (!store) { Emit3(ir, irToIl, Op.mov, val, tag + off / 4, at); return; }
                    // This runs before the addressed slot changes, with the stack entries that may
                    // still name it.
                    ProtectStackAliases(ir, irToIl, st.evalStack, st.sp, ref st.frameSize, st.slotTypes, st.slotStructs, tag, at);
                    // A member write, or any write into a struct slot, goes through the
                    // byte-offset store. A plain scalar slot is overwritten whole.
                    if (off != 0 || st.slotTypes[tag] is SType.Vt or SType.Str)
                        Emit4(ir, irToIl, k == SType.R4 ? Op.stfld_vt_r4 : Op.stfld_vt_i4, tag, off, val, at);
                    else Emit3(ir, irToIl, Op.mov, tag, val, at);
                }
                else if (tag == -1)
                {
                    // The address's member byte offset is added to the field's offset, so a member
                    // at byte 4 of a field at 16 is read at 20.
                    int foff = st.addrFldOffBySlot[addr] + off;
                    if (store) Emit4(ir, irToIl, k switch { SType.O => Op.stfld_sc_o, SType.I8 or SType.R8 => Op.stfld_sc_r8, _ => Op.stfld_sc_i4 },
                        obj, foff, val, at);
                    else Emit4(ir, irToIl, k switch
                    {
                        SType.O => Op.ldfld_sc_o, SType.I8 or SType.R8 => Op.ldfld_sc_r8, SType.R4 => Op.ldfld_sc_r4, _ => Op.ldfld_sc_i4,
                    }, val, obj, foff, at);
                }
                else if (tag == -3 && lay == null)
                {
                    // With no element layout, the whole element is read or written at the index
                    // slot.
                    if (store) Emit4(ir, irToIl, Op.stelem, obj, x, val, at);
                    else Emit4(ir, irToIl, k == SType.O ? Op.ldelem_o : Op.ldelem, val, obj, x, at);
                }
                else if (tag == -3)
                {
                    // A host struct element is copied into a temp slot. The member is read from
                    // the temp, or written into it and the temp stored back into the array.
                    int tmp = NewSlot(ref st.frameSize, st.slotTypes, st.slotStructs, lay.HostType, out _);
                    Emit4(ir, irToIl, Op.ldelem, tmp, obj, x, at);
                    if (!store) { Emit3(ir, irToIl, Op.mov, val, tmp + off / 4, at); return; }
                    Emit4(ir, irToIl, k == SType.R4 ? Op.stfld_vt_r4 : Op.stfld_vt_i4, tmp, off, val, at);
                    Emit4(ir, irToIl, Op.stelem, obj, x, tmp, at);
                }
                else throw Unsupported(op, at, m);
            }

            /// <summary>
            /// A member of a host struct, reached through a struct value or an address. A struct
            /// held in a script field or an array element is copied into a temp, and a store writes
            /// the temp back.
            /// </summary>
            private static void EmitHostStructField(List<uint> ir, List<int> irToIl, ref LowerState st, ParsedAssembly asm,
                ILOpCode op, int tok, ParsedMethod m, int at)
            {
                var S = st.evalStack;
                var hf = asm.HostField(tok);
                // Only a load of a static host field takes this path. The slot is typed from the
                // field's declared type.
                if (op == ILOpCode.Ldsfld && hf.IsStatic)
                {
                    // A host static field's value; the object cell is not read for a static field.
                    int sd = NewSlot(ref st.frameSize, st.slotTypes, st.slotStructs, hf.FieldType, out var sk);
                    Emit4(ir, irToIl, Op.ldflda_unknown_i4, sd, sd, Tok(asm.Tokens, tok), at);
                    S[st.sp++] = (sd, sk);
                    return;
                }
                var hl = HostBinding.StructLayout.Of(hf.DeclaringType);
                // Beyond a load of a static field, only instance fields of a struct with a host
                // layout can be lowered.
                if (hl == null || op is ILOpCode.Ldsfld or ILOpCode.Ldsflda or ILOpCode.Stsfld) throw Unsupported(op, at, m);
                // The member's byte offset and kind come from the host layout, looked up by field
                // name.
                var (foff, fk) = hl.Fields[hf.Name];
                // For a store, the value is on top and the struct or its address is beneath it.
                int v = op == ILOpCode.Stfld ? S[--st.sp].slot : -1;
                var (src, srcT) = S[--st.sp];
                int tag = st.addrTagBySlot[src], baseSlot = src, boff = foff;
                // A Vt entry is a struct value in its own slot, so the member offset is used as it
                // stands. Other entries are addresses, resolved below.
                if (srcT != SType.Vt)
                {
                    // Through a frame address, offsets add up: an address at byte 8 of a local
                    // struct plus a member at 4 gives byte 12, three slots past the local's first
                    // slot.
                    if (tag >= 0) { baseSlot = tag; boff += st.addrByteOffBySlot[src]; }
                    else if (tag is -1 or -3 && op == ILOpCode.Ldflda)
                    {
                        // A member of a struct in an object field or an array element: the same
                        // place, foff bytes further in.
                        int ra = AllocSlot(ref st.frameSize, st.slotTypes, st.slotStructs, SType.O);
                        st.addrTagBySlot[ra] = tag;
                        st.addrFldObjBySlot[ra] = st.addrFldObjBySlot[src];
                        st.addrFldTokBySlot[ra] = st.addrFldTokBySlot[src];
                        // The new address keeps the owner and index of the old one and moves foff
                        // bytes further into the same struct.
                        st.addrByteOffBySlot[ra] = st.addrByteOffBySlot[src] + foff;
                        st.addrFldOffBySlot[ra] = st.addrFldOffBySlot[src];
                        st.addrElemLayoutBySlot[ra] = st.addrElemLayoutBySlot[src];
                        S[st.sp++] = (ra, SType.O);
                        return;
                    }
                    else if (tag is -1 or -3)
                    {
                        // A struct in a script field or array element is copied into a temp. A
                        // load reads the member from the temp, and a store writes the temp back
                        // below.
                        baseSlot = NewSlot(ref st.frameSize, st.slotTypes, st.slotStructs, hl.HostType, out _);
                        Emit4(ir, irToIl, tag == -1 ? Op.ldfld_sc_vt : Op.ldelem, baseSlot, st.addrFldObjBySlot[src],
                            tag == -1 ? st.addrFldOffBySlot[src] : st.addrFldTokBySlot[src], at);
                    }
                    else throw Unsupported(op, at, m);
                }
                if (op == ILOpCode.Ldflda)
                {
                    int rd = AllocSlot(ref st.frameSize, st.slotTypes, st.slotStructs, SType.O);
                    // The member's address is the base slot plus byte offset. For a struct value
                    // on the stack, that is the value's own slot.
                    st.addrTagBySlot[rd] = baseSlot;
                    st.addrByteOffBySlot[rd] = boff;
                    S[st.sp++] = (rd, SType.O);
                }
                else if (op == ILOpCode.Stfld)
                {
                    if (tag >= 0) ProtectStackAliases(ir, irToIl, S, st.sp, ref st.frameSize, st.slotTypes, st.slotStructs, baseSlot, at);
                    // The member is written at its byte offset in the base slot, as a 32-bit float
                    // for an R4 member or a 32-bit int otherwise.
                    Emit4(ir, irToIl, fk == SType.R4 ? Op.stfld_vt_r4 : Op.stfld_vt_i4, baseSlot, boff, v, at);
                    // A copied struct is written back whole to the field or array element it came
                    // from, so the store is not lost with the temp.
                    if (tag == -1) Emit4(ir, irToIl, Op.stfld_sc_vt, st.addrFldObjBySlot[src], st.addrFldOffBySlot[src], baseSlot, at);
                    if (tag == -3) Emit4(ir, irToIl, Op.stelem, st.addrFldObjBySlot[src], st.addrFldTokBySlot[src], baseSlot, at);
                }
                else
                {
                    int d = AllocSlot(ref st.frameSize, st.slotTypes, st.slotStructs, fk);
                    // The member is read from slot baseSlot + byte offset / 4 into a new slot of
                    // the member's kind.
                    Emit3(ir, irToIl, Op.mov, d, baseSlot + boff / 4, at);
                    S[st.sp++] = (d, fk);
                }
            }
        }
    }
}
