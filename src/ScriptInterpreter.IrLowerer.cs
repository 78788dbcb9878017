/*
 * Lowering support that first sweeps a method's IL bytes once, in byte order, tracking only the
 * kind of each evaluation-stack entry so that every stloc can record the kind it stores into the
 * local and into that local's frame slot. Later lowering helpers grow the frame one slot at a time
 * and gather values that reach a shared branch target into one slot. The sweep never follows
 * jumps: it decodes each opcode, skips its operand through ILOperandSize, and empties the
 * simulated stack after calls and unconditional transfers. slotTypes, slotStructs and frameSize
 * are shared state that AllocSlot and AllocStructSlot grow together, and PreStoreLocal writes
 * kinds back into slotTypes through localFrameSlot. PreClassifyLocals reads slotTypes at each
 * declared local's frame slot, so those slots must already exist when it runs.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Metadata;

namespace IlInterpreter.Interpreter
{
    internal sealed partial class ScriptInterpreter
    {
        private static partial class IrLowerer
        {
            /// <summary>
            /// Walks il from offset 0 to its end and leaves its result only in slotTypes, through
            /// PreStoreLocal; localTypes, simStack and argTypes are working state dropped on
            /// return. localStrs may be null, but localDeclared and localFrameSlot are indexed for
            /// every local below m.LocalCount, so both must be at least that long. When a local is
            /// stored more than once, the store furthest along in the byte stream decides the kind
            /// it ends with.
            /// </summary>
            private static void PreClassifyLocals(
                byte[] il,
                ParsedMethod m,
                List<SType> slotTypes,
                int[] localFrameSlot,
                HostBinding.StructLayout[] localStrs,
                bool[] localDeclared)
            {
                // SType[] (byte) 기반 simStack
                var simStack = new SType[64];
                // The simulated stack holds at most 64 kinds. A push when it is full is dropped
                // and a pop when it is empty is ignored, so deep or unbalanced code loses
                // precision instead of throwing.
                var simSp = 0;
                // localTypes 초기화: LocalCount는 실제 로컬 슬롯 수.
                var localTypes = new SType[m.LocalCount];
                var argTypes = new SType[m.ArgCount];
                // 값형식 로컬은 Vt로 기본화.
                if (localStrs != null)
                {
                    // A local with a struct layout starts as Vt, so a load of it before any store
                    // is seen as a value-type entry.
                    for (int idx = 0; idx < m.LocalCount; idx++)
                        if (localStrs[idx] != null) localTypes[idx] = SType.Vt;
                }
                for (int k = 0; k < m.LocalCount; k++)
                {
                    // Declared locals then take the kind their frame slot already holds,
                    // overriding the Vt default set above; PreStoreLocal leaves these locals
                    // unchanged afterwards.
                    if (localDeclared[k])
                        localTypes[k] = slotTypes[localFrameSlot[k]];
                }

                int ip = 0;
                // Each pass decodes one instruction and leaves ip just past its operand, so the
                // next pass starts on an opcode byte; il must hold whole instructions, because
                // operand reads are not range-checked.
                while (ip < il.Length)
                {
                    var byte0 = il[ip++];
                    // 0xFE prefixes the two-byte opcodes, and combining it with the next byte
                    // matches how ILOpCode numbers them: bytes FE 01 give 0xFE01, which is Ceq.
                    var op = byte0 == 0xFE ? (ILOpCode)(0xFE00 | il[ip++]) : (ILOpCode)byte0;

                    switch (op)
                    {
                        // ────── 상수/로컬 로드 ──────
                        case ILOpCode.Ldc_i4_0:  case ILOpCode.Ldc_i4_1:  case ILOpCode.Ldc_i4_2:
                        case ILOpCode.Ldc_i4_3:  case ILOpCode.Ldc_i4_4:  case ILOpCode.Ldc_i4_5:
                        case ILOpCode.Ldc_i4_6:  case ILOpCode.Ldc_i4_7:  case ILOpCode.Ldc_i4_8:
                        case ILOpCode.Ldc_i4_m1:
                            // The short forms carry their constant in the opcode itself, so there
                            // are no operand bytes to skip.
                            if (simSp < 64) simStack[simSp++] = SType.I4;
                            break;
                        case ILOpCode.Ldc_i4_s:
                            // Only the kind matters, so the one-byte constant is skipped rather
                            // than read.
                            ip++;
                            if (simSp < 64) simStack[simSp++] = SType.I4;
                            break;
                        case ILOpCode.Ldc_i4:
                            ip += 4;
                            if (simSp < 64) simStack[simSp++] = SType.I4;
                            break;
                        case ILOpCode.Ldc_r4:
                            ip += 4;
                            if (simSp < 64) simStack[simSp++] = SType.R4;
                            break;
                        case ILOpCode.Ldc_r8:
                            ip += 8;
                            if (simSp < 64) simStack[simSp++] = SType.R8;
                            break;
                        case ILOpCode.Ldc_i8:
                            ip += 8;
                            if (simSp < 64) simStack[simSp++] = SType.I8;
                            break;
                        case ILOpCode.Ldnull:
                            if (simSp < 64) simStack[simSp++] = SType.O;
                            break;
                        case ILOpCode.Ldstr:
                            ip += 4;
                            if (simSp < 64) simStack[simSp++] = SType.O;
                            break;
                        case ILOpCode.Ldloc_0:
                            // A local index at or beyond LocalCount pushes O instead of reading
                            // past localTypes.
                            if (simSp < 64) simStack[simSp++] = m.LocalCount > 0 ? localTypes[0] : SType.O;
                            break;
                        case ILOpCode.Ldloc_1:
                            if (simSp < 64) simStack[simSp++] = m.LocalCount > 1 ? localTypes[1] : SType.O;
                            break;
                        case ILOpCode.Ldloc_2:
                            if (simSp < 64) simStack[simSp++] = m.LocalCount > 2 ? localTypes[2] : SType.O;
                            break;
                        case ILOpCode.Ldloc_3:
                            if (simSp < 64) simStack[simSp++] = m.LocalCount > 3 ? localTypes[3] : SType.O;
                            break;
                        case ILOpCode.Ldloc_s: {
                            var i = il[ip++];
                            if (simSp < 64) simStack[simSp++] = i < m.LocalCount ? localTypes[i] : SType.O;
                            break;
                        }
                        case ILOpCode.Ldloc: {
                            // The two-byte index is little-endian: bytes 2C 01 give 0x012C, which
                            // is local 300.
                            var i = (ushort)(il[ip] | (il[ip+1]<<8)); ip += 2;
                            if (simSp < 64) simStack[simSp++] = i < m.LocalCount ? localTypes[i] : SType.O;
                            break;
                        }
                        // ────── stloc: localTypes 갱신 + POP ──────
                        // preserved 슬롯은 declared 타입 유지 (PreStoreLocal이 skip).
                        case ILOpCode.Stloc_0:
                            // Each stloc form goes through PreStoreLocal, which pops the value
                            // and, unless the local is declared or a struct, makes its kind the
                            // local's current kind.
                            PreStoreLocal(simStack, ref simSp, 0, m, localTypes, slotTypes, localFrameSlot, localStrs, localDeclared);
                            break;
                        case ILOpCode.Stloc_1:
                            PreStoreLocal(simStack, ref simSp, 1, m, localTypes, slotTypes, localFrameSlot, localStrs, localDeclared);
                            break;
                        case ILOpCode.Stloc_2:
                            PreStoreLocal(simStack, ref simSp, 2, m, localTypes, slotTypes, localFrameSlot, localStrs, localDeclared);
                            break;
                        case ILOpCode.Stloc_3:
                            PreStoreLocal(simStack, ref simSp, 3, m, localTypes, slotTypes, localFrameSlot, localStrs, localDeclared);
                            break;
                        case ILOpCode.Stloc_s: {
                            var i = il[ip++];
                            PreStoreLocal(simStack, ref simSp, i, m, localTypes, slotTypes, localFrameSlot, localStrs, localDeclared);
                            break;
                        }
                        case ILOpCode.Stloc: {
                            // Same little-endian ushort decoding as Ldloc.
                            var i = (ushort)(il[ip] | (il[ip+1]<<8)); ip += 2;
                            PreStoreLocal(simStack, ref simSp, i, m, localTypes, slotTypes, localFrameSlot, localStrs, localDeclared);
                            break;
                        }
                        // ────── arg 로드 ──────
                        case ILOpCode.Ldarg_0:
                            // The first four argument loads use argTypes when the index is below
                            // its length and push O otherwise.
                            if (simSp < 64) simStack[simSp++] = argTypes.Length > 0 ? argTypes[0] : SType.O;
                            break;
                        case ILOpCode.Ldarg_1:
                            if (simSp < 64) simStack[simSp++] = argTypes.Length > 1 ? argTypes[1] : SType.O;
                            break;
                        case ILOpCode.Ldarg_2:
                            if (simSp < 64) simStack[simSp++] = argTypes.Length > 2 ? argTypes[2] : SType.O;
                            break;
                        case ILOpCode.Ldarg_3:
                            if (simSp < 64) simStack[simSp++] = argTypes.Length > 3 ? argTypes[3] : SType.O;
                            break;
                        // The indexed forms skip their operand and always push O, whatever the
                        // index.
                        case ILOpCode.Ldarg_s:
                            ip++;
                            if (simSp < 64) simStack[simSp++] = SType.O;
                            break;
                        case ILOpCode.Ldarg:
                            ip += 2;
                            if (simSp < 64) simStack[simSp++] = SType.O;
                            break;
                        // A store to an argument pops the value without recording its kind
                        // anywhere.
                        case ILOpCode.Starg_s:
                            ip++;
                            if (simSp > 0) simSp--;
                            break;
                        case ILOpCode.Starg:
                            ip += 2;
                            if (simSp > 0) simSp--;
                            break;
                        // ────── stack manip ──────
                        case ILOpCode.Pop:
                            if (simSp > 0) simSp--;
                            break;
                        case ILOpCode.Dup:
                            // Dup copies the top kind only when there is an entry to copy and room
                            // for one more; otherwise the stack is left unchanged.
                            if (simSp > 0 && simSp < 64) {
                                simStack[simSp] = simStack[simSp - 1];
                                simSp++;
                            }
                            break;

                        // ────── 이항 ──────
                        case ILOpCode.Add:
                        case ILOpCode.Sub:
                        case ILOpCode.Mul:
                        case ILOpCode.Div:
                        case ILOpCode.Rem: {
                            // With fewer than two entries the stack is left as it is. Otherwise
                            // the two inputs become one result whose kind is the widest present,
                            // in the order R8, R4, I8, I4. For example, I4 + R4 gives R4 and I8 *
                            // I4 gives I8, while a pair with none of R8, R4 or I8, such as O with
                            // O, gives I4.
                            if (simSp >= 2) {
                                var b = simStack[--simSp];
                                var a = simStack[simSp - 1];
                                simStack[simSp - 1] = a == SType.R8 || b == SType.R8 ? SType.R8
                                                    : a == SType.R4 || b == SType.R4 ? SType.R4
                                                    : a == SType.I8 || b == SType.I8 ? SType.I8 : SType.I4;
                            }
                            break;
                        }
                        case ILOpCode.Neg:
                            // R4, I8 and R8 keep their kind under Neg; every other kind becomes
                            // I4.
                            if (simSp > 0) {
                                var a = simStack[simSp - 1];
                                simStack[simSp - 1] = (a == SType.R4 || a == SType.I8 || a == SType.R8) ? a : SType.I4;
                            }
                            break;
                        case ILOpCode.And:
                        case ILOpCode.Or:
                        case ILOpCode.Xor:
                        case ILOpCode.Shl:
                        case ILOpCode.Shr:
                        case ILOpCode.Shr_un: {
                            // Bitwise and shift results are I8 when either input is I8 and I4
                            // otherwise, so an I8 shifted by an I4 count stays I8.
                            if (simSp >= 2) {
                                var b = simStack[--simSp];
                                var a = simStack[simSp - 1];
                                simStack[simSp - 1] = (a == SType.I8 || b == SType.I8) ? SType.I8 : SType.I4;
                            }
                            break;
                        }
                        case ILOpCode.Not:
                            // Not turns the top entry into I4 whatever its previous kind.
                            if (simSp > 0) simStack[simSp - 1] = SType.I4;
                            break;

                        // ────── 비교 ──────
                        case ILOpCode.Ceq:
                        case ILOpCode.Cgt:
                        case ILOpCode.Cgt_un:
                        case ILOpCode.Clt:
                        case ILOpCode.Clt_un:
                            // A comparison replaces its two inputs with one I4 result, so the
                            // depth drops by one.
                            if (simSp >= 2) { simSp--; simStack[simSp - 1] = SType.I4; }
                            break;

                        // ────── 변환 ──────
                        case ILOpCode.Conv_i4: case ILOpCode.Conv_u1: case ILOpCode.Conv_i1:
                        case ILOpCode.Conv_i2: case ILOpCode.Conv_u2: case ILOpCode.Conv_u4:
                            // Every narrow integer conversion leaves an I4 on the stack.
                            if (simSp > 0) simStack[simSp - 1] = SType.I4;
                            break;
                        case ILOpCode.Conv_r4:
                            if (simSp > 0) simStack[simSp - 1] = SType.R4;
                            break;
                        case ILOpCode.Conv_r8: case ILOpCode.Conv_r_un:
                            if (simSp > 0) simStack[simSp - 1] = SType.R8;
                            break;
                        case ILOpCode.Conv_i8: case ILOpCode.Conv_u8:
                            if (simSp > 0) simStack[simSp - 1] = SType.I8;
                            break;
                        // Box skips its token and leaves an object reference on top.
                        case ILOpCode.Box:
                            ip += 4;
                            if (simSp > 0) simStack[simSp - 1] = SType.O;
                            break;

                        // ────── 조건 분기 ──────
                        case ILOpCode.Brfalse_s:
                        // Conditional branches pop their condition but the jump is not followed,
                        // so decoding goes on at the next instruction in byte order.
                        case ILOpCode.Brtrue_s:
                            ip++;
                            if (simSp > 0) simSp--;
                            break;
                        case ILOpCode.Brfalse:
                        case ILOpCode.Brtrue:
                            ip += 4;
                            if (simSp > 0) simSp--;
                            break;
                        case ILOpCode.Beq_s:
                        case ILOpCode.Bge_s:
                        case ILOpCode.Bgt_s:
                        case ILOpCode.Ble_s:
                        case ILOpCode.Blt_s:
                        case ILOpCode.Bne_un_s:
                        case ILOpCode.Bge_un_s:
                        case ILOpCode.Bgt_un_s:
                        case ILOpCode.Ble_un_s:
                        case ILOpCode.Blt_un_s:
                            ip++;
                            // Two-input branches pop both compared values, or pop nothing when
                            // fewer than two are present.
                            if (simSp >= 2) simSp -= 2;
                            break;
                        case ILOpCode.Beq:
                        case ILOpCode.Bge:
                        case ILOpCode.Bgt:
                        case ILOpCode.Ble:
                        case ILOpCode.Blt:
                        case ILOpCode.Bne_un:
                        case ILOpCode.Bge_un:
                        case ILOpCode.Bgt_un:
                        case ILOpCode.Ble_un:
                        case ILOpCode.Blt_un:
                            ip += 4;
                            if (simSp >= 2) simSp -= 2;
                            break;

                        // ────── 종료 ──────
                        case ILOpCode.Br_s:
                        case ILOpCode.Br:
                        case ILOpCode.Leave_s:
                        case ILOpCode.Leave:
                        case ILOpCode.Endfinally:
                            // ILOperandSize gives 1 for the short forms, 4 for Br and Leave and 0
                            // for Endfinally. The stack is then emptied, because the next
                            // instruction in byte order is not reached by falling through from
                            // here, so the kinds left on the stack do not belong to it.
                            ip += ILOperandSize(op, il, ip);
                            simSp = 0;
                            break;

                        // An opcode not handled above only has its operand skipped, and unless it
                        // is named in the checks below, the simulated stack stays as it is.
                        default: {
                            // 그 외 — 단순스킵 (operand size만큼)
                            var sz = ILOperandSize(op, il, ip);
                            ip += sz;
                            // The call's result is not pushed either, so a stloc right after a
                            // call finds an empty stack, and PreStoreLocal returns without
                            // changing that local's kind.
                            if (op == ILOpCode.Call || op == ILOpCode.Callvirt || op == ILOpCode.Newobj) {
                                // pop 1+nArgs 필요. 정밀 계산 어려우니 simSp = 0 리셋.
                                simSp = 0;
                            } else if (op == ILOpCode.Ldfld || op == ILOpCode.Ldflda || op == ILOpCode.Ldsfld) {
                                // pop 1 (a static field load pops nothing), push O
                                if (simSp > 0 && op != ILOpCode.Ldsfld) simSp--;
                                // Field loads, including Ldflda's address, are recorded as O, so a
                                // local stored from a field ends as O even when the field is
                                // numeric.
                                if (simSp < 64) simStack[simSp++] = SType.O;
                            } else if (op == ILOpCode.Stfld) {
                                // pop 2
                                if (simSp >= 2) simSp -= 2;
                            } else if (op == ILOpCode.Stsfld) {
                                // pop 1
                                if (simSp > 0) simSp--;
                            } else if (op == ILOpCode.Ldlen || op == ILOpCode.Newarr || op == ILOpCode.Ldtoken) {
                                // pop 1, push O (unknown)
                                if (simSp > 0) simSp--;
                                // Array lengths, new arrays and loaded tokens are also recorded as
                                // O.
                                if (simSp < 64) simStack[simSp++] = SType.O;
                            }
                            break;
                        }
                    }
                }
            }

            // ─────────────────────────────────────────────────
            // 슬롯 타입 갱신 (Vt 슬롯은 유지)
            // ─────────────────────────────────────────────────
            private static void UpdateSlotType(List<SType> slotTypes, int slot, SType t, string context = "")
            {
                // A slot already marked Vt is never overwritten, and a slot index at or past
                // slotTypes.Count is ignored rather than growing the list; context is not used.
                if (slot < slotTypes.Count && slotTypes[slot] != SType.Vt)
                    slotTypes[slot] = t;
            }

            // ─────────────────────────────────────────────────
            // PreClassify 헬퍼
            // ─────────────────────────────────────────────────
            // PreClassify 단계의 stloc 타입 업데이트 (SType[] 버전)
            // PreStore에서 Vt가 잡히면 O로 저장. 그 외 localTypes에 저장.
            private static void PreStoreLocal(
                SType[] stack, ref int sp, int i,
                ParsedMethod m, SType[] localTypes,
                List<SType> slotTypes, int[] localFrameSlot,
                HostBinding.StructLayout[] localStrs, bool[] localDeclared)
            {
                // 저장할 스택 항목 pop
                if (sp == 0 || i >= m.LocalCount) { if (sp > 0) sp--; return; }
                // If the stack was empty or i was past LocalCount, the check above already popped
                // at most one entry and recorded nothing. Otherwise the value is popped before the
                // declared and struct checks below, so a store that keeps its local's kind still
                // removes its stack entry.
                var t = stack[--sp];

                // sidecar 기반 로컬은 declared 타입 유지
                if (i < localDeclared.Length && localDeclared[i]) return;
                // localStrs is indexed by i directly, so when it is not null it must cover every
                // local index below LocalCount.
                if (localStrs != null && localStrs[i] != null) return;

                // Vt → O로
                if (t == SType.Vt) t = SType.O;

                // After the Vt-to-O change, the kind is written to localTypes, so later loads of
                // this local in the sweep push it, and to the frame slot through UpdateSlotType,
                // which leaves a Vt slot as it is.
                localTypes[i] = t;
                UpdateSlotType(slotTypes, localFrameSlot[i], t);
            }

            // IL operand 크기 계산
            private static int ILOperandSize(ILOpCode op, byte[] il, int ip)
            {
                // Returns how many operand bytes follow the opcode, with ip pointing just past the
                // opcode; opcodes without operands, and any opcode not listed here, return 0.
                switch (op)
                {
                    case ILOpCode.Ldc_i4_s:
                    case ILOpCode.Ldarg_s: case ILOpCode.Ldarga_s: case ILOpCode.Starg_s:
                    case ILOpCode.Ldloc_s: case ILOpCode.Ldloca_s: case ILOpCode.Stloc_s:
                    case ILOpCode.Br_s: case ILOpCode.Brfalse_s: case ILOpCode.Brtrue_s:
                    case ILOpCode.Beq_s: case ILOpCode.Bge_s: case ILOpCode.Bgt_s: case ILOpCode.Ble_s: case ILOpCode.Blt_s:
                    case ILOpCode.Bne_un_s: case ILOpCode.Bge_un_s: case ILOpCode.Bgt_un_s: case ILOpCode.Ble_un_s: case ILOpCode.Blt_un_s:
                    case ILOpCode.Leave_s: case ILOpCode.Unaligned:
                        // One-byte operands: short branch offsets, short local and argument
                        // indices, Ldc_i4_s's constant and Unaligned's alignment byte.
                        return 1;
                    case ILOpCode.Ldarg:
                    case ILOpCode.Starg:
                    case ILOpCode.Ldarga:
                    case ILOpCode.Ldloc:
                    case ILOpCode.Ldloca:
                    case ILOpCode.Stloc:
                        // Two-byte local and argument indices.
                        return 2;
                    case ILOpCode.Ldc_i4:
                    case ILOpCode.Ldc_r4:
                    case ILOpCode.Jmp:
                    case ILOpCode.Call:
                    case ILOpCode.Calli:
                    case ILOpCode.Callvirt:
                    case ILOpCode.Newobj:
                    case ILOpCode.Ldstr:
                    case ILOpCode.Br:
                    case ILOpCode.Brfalse:
                    case ILOpCode.Brtrue:
                    case ILOpCode.Beq:
                    case ILOpCode.Bge:
                    case ILOpCode.Bgt:
                    case ILOpCode.Ble:
                    case ILOpCode.Blt:
                    case ILOpCode.Bne_un:
                    case ILOpCode.Bge_un:
                    case ILOpCode.Bgt_un:
                    case ILOpCode.Ble_un:
                    case ILOpCode.Blt_un:
                    case ILOpCode.Leave:
                    case ILOpCode.Ldfld:
                    case ILOpCode.Ldflda:
                    case ILOpCode.Stfld:
                    case ILOpCode.Ldsfld:
                    case ILOpCode.Ldsflda:
                    case ILOpCode.Stsfld:
                    case ILOpCode.Ldtoken:
                    case ILOpCode.Initobj:    // token(4바이트)
                    case ILOpCode.Cpobj:      // token(4바이트)
                    case ILOpCode.Stobj:      // token(4바이트)
                    case ILOpCode.Ldobj:      // token(4바이트)
                    case ILOpCode.Ldftn:      // token(4바이트)
                    case ILOpCode.Ldvirtftn:  // token(4바이트)
                    case ILOpCode.Box:        // token(4바이트)
                    case ILOpCode.Unbox:      // token(4바이트)
                    case ILOpCode.Unbox_any:  // token(4바이트)
                    case ILOpCode.Sizeof:     // token(4바이트)
                    case ILOpCode.Castclass:  // token(4바이트)
                    case ILOpCode.Isinst:     // token(4바이트)
                    case ILOpCode.Newarr:     // token(4바이트)
                    case ILOpCode.Ldelema:    // token(4바이트)
                    case ILOpCode.Ldelem:     // token(4바이트)
                    case ILOpCode.Stelem:     // token(4바이트)
                    case ILOpCode.Refanyval:  // token(4바이트)
                    case ILOpCode.Mkrefany:   // token(4바이트)
                    case ILOpCode.Constrained: // token(4바이트)
                        // Four bytes: a metadata token, a 32-bit constant or a long branch offset.
                        return 4;
                    case ILOpCode.Ldc_i8:
                    case ILOpCode.Ldc_r8:
                        // Eight-byte constants.
                        return 8;
                    case ILOpCode.Switch: {
                        if (ip < il.Length) {
                            // Switch stores a 32-bit target count followed by that many 4-byte
                            // offsets, so n = 3 gives 4 + 3 * 4 = 16 bytes; BitConverter reads in
                            // the host's byte order, which matches IL's little-endian layout on
                            // little-endian hosts.
                            int n = BitConverter.ToInt32(il, ip);
                            return 4 + n * 4;
                        }
                        // With no bytes left for the count, 0 is returned, and since ip already
                        // equals or passes il.Length the caller's loop ends.
                        return 0;
                    }
                    default: return 0;
                }
            }

            // 새 슬롯 할당 (재사용 없음)
            private static int AllocSlot(ref int frameSize, List<SType> slotTypes, List<HostBinding.StructLayout> slotStructs, SType t, HostBinding.StructLayout lay = null)
            {
                // Slots are never reused: each call takes fresh slots at the end of the frame and
                // appends to slotTypes and slotStructs together, so both grow with frameSize. A
                // 64-bit kind also takes a trailing I4 filler slot; with frameSize 5, an R8
                // returns slot 5 and leaves frameSize at 7.
                int slot = frameSize++;
                slotTypes.Add(t);
                slotStructs.Add(lay);
                // I8/R8은 2슬롯 차지
                if (t == SType.I8 || t == SType.R8) { slotTypes.Add(SType.I4); slotStructs.Add(null); frameSize++; }
                return slot;
            }

            private static int AllocStructSlot(ref int frameSize, List<SType> slotTypes, List<HostBinding.StructLayout> slotStructs, HostBinding.StructLayout lay)
            {
                // The first slot holds the Str entry with the layout, followed by I4 filler slots
                // that cover lay.Size rounded up to 4 bytes; lay must not be null, since its Size
                // is read.
                int slot = frameSize++; // 첫 슬롯 = handle
                slotTypes.Add(SType.Str);
                slotStructs.Add(lay);
                // The filler count is ceil(Size / 4) - 1: Size 12 gives 15 / 4 - 1 = 2 extra
                // slots, 3 in all, Size 5 gives 1 extra, and Size 1 gives none.
                int extra = (lay.Size + 3) / 4 - 1;
                for (int i = 0; i < extra; i++) { slotTypes.Add(SType.I4); slotStructs.Add(null); frameSize++; }
                return slot;
            }

            // Merge: 스택 top을 target의 deterministic merge 슬롯으로 복사.
            // 동일 target으로 도달하는 모든 경로가 같은 슬롯으로 모이도록 mergeSlotForEnd 사용.
            private static void MergeTopIntoJoinSlot(
                List<uint> ir, List<int> irToIl,
                (int slot, SType type)[] evalStack, int sp, ref int frameSize, List<SType> slotTypes, List<HostBinding.StructLayout> slotStructs,
                Dictionary<int, (int slot, SType type)> mergeSlotForEnd, int target, int instrStart)
            {
                // Needs at least one entry on evalStack, that is sp of at least 1; each entry
                // pairs the frame slot holding a value with its kind. The first path that reaches
                // target decides the join slot and its kind, and later paths reuse that slot
                // without comparing kinds.
                var (topSlot, topType) = evalStack[sp - 1];
                int mergeSlot;
                if (mergeSlotForEnd.TryGetValue(target, out var existing))
                {
                    // 기존 머지 슬롯 재사용 — 모든 경로가 같은 슬롯에 수렴
                    mergeSlot = existing.slot;
                }
                else
                {
                    // A Vt value needs a struct-sized slot, so the layout is taken from the slot
                    // the value sits in now, and that layout must not be null.
                    if (topType == SType.Vt)
                    {
                        mergeSlot = AllocStructSlot(ref frameSize, slotTypes, slotStructs, slotStructs[topSlot]);
                    }
                    else
                    {
                        mergeSlot = AllocSlot(ref frameSize, slotTypes, slotStructs, topType, null);
                    }
                    // Recording the slot under target is what lets every later path to the same
                    // target find it.
                    mergeSlotForEnd[target] = (mergeSlot, topType);
                }
                if (mergeSlot != topSlot)
                {
                    // Vt values are copied as a block and other kinds with MovI4; no copy is
                    // emitted when the value already sits in the join slot.
                    var op = topType == SType.Vt ? Op.Copyblk : Op.MovI4;
                    Emit3(ir, irToIl, op, mergeSlot, topSlot, instrStart);
                }
                // The top entry now names the join slot, so the rest of lowering reads the merged
                // value from there. For example, if paths to target 40 leave values in slots 7 and
                // 9, the first gets a new slot such as 12 and copies 7 into it, the second finds
                // 12 and copies 9 into it, and both leave slot 12 on top.
                evalStack[sp - 1] = (mergeSlot, topType);
            }
        }
    }
}
