/*
 * The types the lowerer and the VM share: slot kinds, IR opcodes, the 4-byte numeric cell, saved
 * frames and call results, the numeric arena's allocator, host bindings resolved by reflection,
 * and the script assembly read with System.Reflection.Metadata into types, methods and fields.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using System.Runtime.InteropServices;

namespace IlInterpreter.Interpreter
{
    /// <summary>Kind of a frame slot or eval-stack entry. O is first, so a missing entry reads
    /// as an object. Vt is a struct value (its cells follow the slot), Str the first slot of a
    /// struct temp.</summary>
    internal enum SType : byte { O, I4, R4, I8, R8, Vt, Str }

    /// <summary>IR opcodes; each record is the op cell followed by its operand cells.</summary>
    internal enum Op : uint
    {
        ldc, ldc8, ldnull, ldstr, mov, MovI4, mov_vt, Copyblk, box_vt, unbox_vt, box, clone_sc, newsc, ldstatic, initobj,
        add_i4, sub_i4, mul_i4, div_i4, rem_i4, div_un_i4, rem_un_i4, and_i4, or_i4, xor_i4, shl_i4, shr_i4, shr_un_i4, neg_i4, not_i4,
        add_r4, sub_r4, mul_r4, div_r4, rem_r4, neg_r4,
        add_i8, sub_i8, mul_i8, div_i8, rem_i8, div_un_i8, rem_un_i8, and_i8, or_i8, xor_i8, shl_i8, shr_i8, shr_un_i8, neg_i8, not_i8,
        add_r8, sub_r8, mul_r8, div_r8, rem_r8, neg_r8,
        ceq_i4, cgt_i4, clt_i4, cgt_un_i4, clt_un_i4, ceq_i8, cgt_i8, clt_i8, cgt_un_i8, clt_un_i8,
        ceq_r4, cgt_r4, clt_r4, cgt_un_r4, clt_un_r4, ceq_r4_nn, cgt_r4_nn, clt_r4_nn,
        ceq_r8, cgt_r8, clt_r8, cgt_un_r8, clt_un_r8, ceq_o, cgt_un_o,
        conv, br, brtrue, brfalse, brtrue_o, brfalse_o, @switch, call, callvirt, ret, call_host, call_host_byref, callvirt_host,
        ldfld_sc_i4, ldfld_sc_r4, ldfld_sc_r8, ldfld_sc_vt, ldfld_sc_o, stfld_sc_i4, stfld_sc_r8, stfld_sc_vt, stfld_sc_o,
        ldflda_unknown_i4, ldflda_unknown_r4, ldflda_unknown_r8, ldfld_vt_vt, stfld_vt_vt, stfld_vt_r4, stfld_vt_i4,
        newarr, ldlen, ldelem, ldelem_o, stelem, initarr,
    }

    /// <summary>One 4-byte numeric cell; I8 and R8 values span two.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 4)]
    internal struct Value
    {
        [FieldOffset(0)] public int I4;
        [FieldOffset(0)] public float R4;
    }

    /// <summary>The caller of a script-to-script call: where to resume and where the result goes.</summary>
    internal struct SavedFrame
    {
        public ParsedMethod Method;
        public int Ip, Bp, Dst;
    }

    internal struct CallReturn
    {
        public SType Type;
        public int I4;
        public float R4;
        public long I8;
        public double R8;
        public object O;
    }

    internal sealed class ScriptRuntimeException : Exception
    {
        public ScriptRuntimeException(string message) : base(message) { }
    }

    internal unsafe interface IFrameAllocator
    {
        void* Alloc(int bytes);
        void Free(void* p);
    }

    /// <summary>Zeroed unmanaged memory for the numeric arena.</summary>
    internal sealed unsafe class NativeFrameAllocator : IFrameAllocator
    {
        public void* Alloc(int bytes) => NativeMemory.AllocZeroed((nuint)bytes);
        public void Free(void* p) => NativeMemory.Free(p);
    }

    /// <summary>A script member reference bound to a real .NET method.</summary>
    internal sealed class HostBinding
    {
        public object Method;
        public int ParamCount;
        public bool HasThis;

        /// <summary>Layout of a host struct made only of float and int fields.</summary>
        internal sealed class StructLayout
        {
            public Type HostType;
            public int Size;
            public Dictionary<string, (int, SType)> Fields = new();

            private static readonly Dictionary<Type, StructLayout> s_cache = new();

            /// <summary>The layout of t, or null when t is not such a struct.</summary>
            public static StructLayout Of(Type t)
            {
                if (t == null || !t.IsValueType || t.IsPrimitive || t.IsEnum || t.IsByRef) return null;
                lock (s_cache)
                {
                    if (s_cache.TryGetValue(t, out var known)) return known;
                    var fs = t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    StructLayout lay = null;
                    if (fs.Length > 0 && fs.All(f => f.FieldType == typeof(float) || f.FieldType == typeof(int)))
                    {
                        lay = new StructLayout { HostType = t, Size = Marshal.SizeOf(t) };
                        foreach (var f in fs)
                            lay.Fields[f.Name] = ((int)Marshal.OffsetOf(t, f.Name), f.FieldType == typeof(float) ? SType.R4 : SType.I4);
                    }
                    return s_cache[t] = lay;
                }
            }
        }
    }

    internal sealed class HostEntry
    {
        public HostBinding Binding;
        public bool IsVoid;
        public MethodBase ResolvedMethod;
        public SType SigRetSType;
        public HostBinding.StructLayout ReceiverStruct;
    }

    /// <summary>A class or struct defined by the script, with its field layout: numeric fields
    /// by byte offset in <see cref="ScriptInstance.Num"/>, object fields by index in Refs. A
    /// derived class's layout starts with its script base class's fields.</summary>
    internal sealed class ScriptType
    {
        public string Name, FullName;
        public int Index, NumBytes, RefCount;
        public bool IsValueType;
        public ScriptType Base;
        public int[] FieldOffsets;
        public HostBinding.StructLayout[] VtFieldLayouts;
        /// <summary>The script struct type of each field, or null; such a field holds its own
        /// instance in Refs.</summary>
        public ScriptType[] FieldStructs;
        /// <summary>The Refs index and type of every instance field, base fields included, that
        /// holds a script struct.</summary>
        public readonly List<(int Ref, ScriptType Type)> StructRefs = new();
        public ScriptInstance Statics;
    }

    /// <summary>An instance of a script-defined type.</summary>
    internal sealed class ScriptInstance
    {
        public readonly ScriptType Type;
        public byte[] Num;
        public object[] Refs;

        /// <summary>A default instance: zeroed, with a default instance in each script-struct field.</summary>
        public ScriptInstance(ScriptType type) : this(type, type.NumBytes, type.RefCount)
        {
            foreach (var (r, t) in type.StructRefs) Refs[r] = new ScriptInstance(t);
        }
        public ScriptInstance(ScriptType type, int numBytes, int refCount)
        {
            Type = type;
            Num = new byte[numBytes];
            Refs = new object[refCount];
        }

        public ScriptInstance Clone()
        {
            var c = (ScriptInstance)MemberwiseClone();
            c.Num = (byte[])Num.Clone();
            c.Refs = (object[])Refs.Clone();
            // Script-struct fields are values, so the copy gets its own.
            foreach (var (r, _) in Type.StructRefs) c.Refs[r] = (Refs[r] as ScriptInstance)?.Clone();
            return c;
        }

        public override string ToString() => Type.FullName;
    }

    internal sealed class LoweredMethod
    {
        public int FrameSize, RefClearLen, IrStart;
        public int[] ArgSlot, IrToIlOffset;
        public SType[] SlotTypes;
        public HostBinding.StructLayout[] SlotStructs;
    }

    internal sealed class ParsedMethod
    {
        public string Name;
        public ScriptType Type;
        public int Index, LocalCount, ArgCount;
        public bool IsStatic, IsVoid, ReturnIsBool, HasHandlers, IsVirtual;
        public Type ReturnType;
        public Type[] ParamTypes, LocalTypes;
        public byte[] IL;
        public LoweredMethod Lowered;
    }

    /// <summary>A compiled script assembly: its types, methods and fields, the host members it
    /// references, and the shared IR that its methods are lowered into.</summary>
    internal sealed class ParsedAssembly : ISignatureTypeProvider<Type, object>
    {
        public readonly List<ScriptType> Types = new();
        public readonly List<ParsedMethod> Methods = new();
        public readonly Dictionary<int, ParsedMethod> MethodsByToken = new();
        public readonly Dictionary<int, ScriptType> TypesByToken = new();
        public readonly Dictionary<int, SType> FieldSTypes = new();
        public readonly Dictionary<int, (ScriptType, int)> FieldSlots = new();
        public readonly Dictionary<int, HostEntry> Hosts = new();
        public readonly Dictionary<int, FieldInfo> HostFields = new();
        public readonly Dictionary<int, string> Strings = new();
        public readonly Dictionary<int, Type> TypeTokens = new();
        /// <summary>The override that a virtual method (a host one by ~token index) resolves to, by method and receiver type index.</summary>
        public readonly Dictionary<(int, int), ParsedMethod> Overrides = new();
        /// <summary>Metadata tokens that IR records name by index.</summary>
        public readonly List<int> Tokens = new();
        public readonly List<uint> IrList = new();
        public uint[] Ir;
        private PEReader _pe;
        private MetadataReader _md;

        public static ParsedAssembly Read(string path)
        {
            var asm = new ParsedAssembly();
            // The reader stays open with the assembly, since the metadata reader reads from it.
            var pe = asm._pe = new PEReader(ImmutableArray.Create(File.ReadAllBytes(path)));
            var md = asm._md = pe.GetMetadataReader();
            foreach (var th in md.TypeDefinitions)
            {
                var td = md.GetTypeDefinition(th);
                string name = md.GetString(td.Name), ns = md.GetString(td.Namespace);
                if (name == "<Module>") continue;
                if (td.GetGenericParameters().Count > 0)
                    throw new NotSupportedException($"IR lowering: generic class {name} defined in the script is not supported");
                var st = new ScriptType { Name = name, FullName = ns.Length > 0 ? ns + "." + name : name, Index = asm.Types.Count };
                if (td.BaseType.Kind == HandleKind.TypeReference)
                    st.IsValueType = md.GetString(md.GetTypeReference((TypeReferenceHandle)td.BaseType).Name) == "ValueType";
                asm.Types.Add(st);
                asm.TypesByToken[MetadataTokens.GetToken(th)] = st;
            }
            // Script-struct static fields get their default instances once every type is laid out.
            var staticStructs = new List<(ScriptType, int, ScriptType)>();
            void LayOut(TypeDefinitionHandle th, ScriptType st)
            {
                if (st.FieldOffsets != null) return;
                var td = md.GetTypeDefinition(th);
                if (!td.BaseType.IsNil && td.BaseType.Kind == HandleKind.TypeDefinition)
                {
                    st.Base = asm.TypesByToken[MetadataTokens.GetToken(td.BaseType)];
                    LayOut((TypeDefinitionHandle)td.BaseType, st.Base);
                    st.NumBytes = st.Base.NumBytes;
                    st.RefCount = st.Base.RefCount;
                    st.StructRefs.AddRange(st.Base.StructRefs);
                }
                var fields = td.GetFields().ToArray();
                st.FieldOffsets = new int[fields.Length];
                st.VtFieldLayouts = new HostBinding.StructLayout[fields.Length];
                st.FieldStructs = new ScriptType[fields.Length];
                int sBytes = 0, sRefs = 0;
                for (int i = 0; i < fields.Length; i++)
                {
                    var fd = md.GetFieldDefinition(fields[i]);
                    if ((fd.Attributes & FieldAttributes.Literal) != 0) continue;
                    bool isStatic = (fd.Attributes & FieldAttributes.Static) != 0;
                    Type ft = fd.DecodeSignature(asm, null);
                    SType k = STypeOf(ft);
                    var lay = k == SType.Vt ? HostBinding.StructLayout.Of(ft) : null;
                    int token = MetadataTokens.GetToken(fields[i]);
                    asm.FieldSTypes[token] = k;
                    asm.FieldSlots[token] = (st, i);
                    st.VtFieldLayouts[i] = lay;
                    ref int bytes = ref (isStatic ? ref sBytes : ref st.NumBytes);
                    ref int refs = ref (isStatic ? ref sRefs : ref st.RefCount);
                    if (k == SType.O) st.FieldOffsets[i] = refs++;
                    else { st.FieldOffsets[i] = bytes; bytes += k is SType.I8 or SType.R8 ? 8 : k == SType.Vt ? (lay.Size + 3) & ~3 : 4; }
                    if (ft != typeof(ValueType)) continue;
                    // The signature names the script struct: header, then the type's handle.
                    var sig = md.GetBlobReader(fd.Signature);
                    sig.ReadSignatureHeader();
                    if (sig.ReadSignatureTypeCode() != SignatureTypeCode.TypeHandle
                        || !asm.TypesByToken.TryGetValue(MetadataTokens.GetToken(sig.ReadTypeHandle()), out var sct)) continue;
                    st.FieldStructs[i] = sct;
                    if (isStatic) staticStructs.Add((st, st.FieldOffsets[i], sct));
                    else st.StructRefs.Add((st.FieldOffsets[i], sct));
                }
                st.Statics = new ScriptInstance(st, sBytes, sRefs);
            }
            foreach (var th in md.TypeDefinitions)
                if (asm.TypesByToken.TryGetValue(MetadataTokens.GetToken(th), out var st)) LayOut(th, st);
            foreach (var (st, r, sct) in staticStructs) st.Statics.Refs[r] = new ScriptInstance(sct);
            foreach (var th in md.TypeDefinitions)
            {
                if (!asm.TypesByToken.TryGetValue(MetadataTokens.GetToken(th), out var st)) continue;
                foreach (var mh in md.GetTypeDefinition(th).GetMethods())
                {
                    var mdef = md.GetMethodDefinition(mh);
                    var sig = mdef.DecodeSignature(asm, null);
                    var m = new ParsedMethod
                    {
                        Name = md.GetString(mdef.Name), Type = st, Index = asm.Methods.Count,
                        IsStatic = (mdef.Attributes & MethodAttributes.Static) != 0,
                        IsVirtual = (mdef.Attributes & MethodAttributes.Virtual) != 0,
                        ReturnType = sig.ReturnType, IsVoid = sig.ReturnType == typeof(void),
                        ReturnIsBool = sig.ReturnType == typeof(bool), ParamTypes = sig.ParameterTypes.ToArray(),
                        LocalTypes = Type.EmptyTypes, IL = Array.Empty<byte>(),
                    };
                    m.ArgCount = m.ParamTypes.Length + (m.IsStatic ? 0 : 1);
                    if (mdef.RelativeVirtualAddress != 0)
                    {
                        var body = pe.GetMethodBody(mdef.RelativeVirtualAddress);
                        m.IL = body.GetILBytes();
                        m.HasHandlers = body.ExceptionRegions.Length > 0;
                        if (!body.LocalSignature.IsNil)
                            m.LocalTypes = md.GetStandaloneSignature(body.LocalSignature).DecodeLocalSignature(asm, null).ToArray();
                    }
                    m.LocalCount = m.LocalTypes.Length;
                    asm.Methods.Add(m);
                    asm.MethodsByToken[MetadataTokens.GetToken(mh)] = m;
                }
            }
            return asm;
        }

        /// <summary>The slot kind that holds a value of type t.</summary>
        public static SType STypeOf(Type t)
        {
            if (t.IsEnum) t = Enum.GetUnderlyingType(t);
            if (t == typeof(float)) return SType.R4;
            if (t == typeof(double)) return SType.R8;
            if (t == typeof(long) || t == typeof(ulong) || t == typeof(IntPtr) || t == typeof(UIntPtr)) return SType.I8;
            if (t.IsPrimitive) return SType.I4;
            return HostBinding.StructLayout.Of(t) != null ? SType.Vt : SType.O;
        }

        /// <summary>The method that a callvirt of m runs on receiver o: the nearest override up o's
        /// script class chain, found by name and parameter types; an explicit interface
        /// implementation (named Interface.Method) anywhere up the chain comes first.</summary>
        public ParsedMethod Override(ParsedMethod m, object o)
        {
            if (o is not ScriptInstance si || si.Type == m.Type && m.IL.Length > 0) return m;
            if (Overrides.TryGetValue((m.Index, si.Type.Index), out var r)) return r;
            return Overrides[(m.Index, si.Type.Index)] = Nearest(si.Type, m.Type.FullName, m.Name, m.ParamTypes)
                ?? throw new ScriptRuntimeException($"No implementation of {m.Type.FullName}.{m.Name} on {si.Type.FullName}");
        }

        /// <summary>The script override that a callvirt of host method mb (token index tok) runs
        /// on receiver o, or null when o is no script object or its class chain has none.</summary>
        public ParsedMethod Override(MethodBase mb, int tok, object o)
        {
            if (o is not ScriptInstance si || !mb.IsVirtual) return null;
            if (Overrides.TryGetValue((~tok, si.Type.Index), out var r)) return r;
            return Overrides[(~tok, si.Type.Index)] =
                Nearest(si.Type, mb.DeclaringType.FullName, mb.Name, mb.GetParameters().Select(q => q.ParameterType));
        }

        private ParsedMethod Nearest(ScriptType from, string declaringType, string name, IEnumerable<Type> paramTypes)
        {
            ParsedMethod r = null;
            foreach (var n in new[] { declaringType + "." + name, name })
                for (var t = from; t != null && r == null; t = t.Base)
                    r = Methods.FirstOrDefault(c => c.Type == t && c.IsVirtual && c.IL.Length > 0 && c.Name == n
                                                    && c.ParamTypes.SequenceEqual(paramTypes));
            return r;
        }

        /// <summary>The first length bytes of a field's initial data in the script file.</summary>
        public byte[] FieldData(int token, int length) =>
            _pe.GetSectionData(_md.GetFieldDefinition((FieldDefinitionHandle)MetadataTokens.EntityHandle(token)).GetRelativeVirtualAddress())
                .GetContent(0, length).ToArray();

        public string UserString(int token) =>
            Strings.TryGetValue(token, out var s) ? s : Strings[token] = _md.GetUserString(MetadataTokens.UserStringHandle(token));

        /// <summary>The host type named by a TypeDef, TypeRef or TypeSpec token; script types
        /// are held as objects, script enums as their underlying type.</summary>
        public Type TypeOfToken(int token)
        {
            if (TypeTokens.TryGetValue(token, out var t)) return t;
            var h = MetadataTokens.EntityHandle(token);
            t = h.Kind switch
            {
                HandleKind.TypeDefinition => GetTypeFromDefinition(_md, (TypeDefinitionHandle)h, 0),
                HandleKind.TypeReference => GetTypeFromReference(_md, (TypeReferenceHandle)h, 0),
                _ => GetTypeFromSpecification(_md, null, (TypeSpecificationHandle)h, 0),
            };
            return TypeTokens[token] = t == typeof(ScriptInstance) || t == typeof(ValueType) ? typeof(object) : t;
        }

        /// <summary>The field a MemberRef token names on a host type.</summary>
        public FieldInfo HostField(int token)
        {
            if (HostFields.TryGetValue(token, out var fi)) return fi;
            var mr = _md.GetMemberReference((MemberReferenceHandle)MetadataTokens.EntityHandle(token));
            Type parent = TypeOfToken(MetadataTokens.GetToken(mr.Parent));
            fi = parent.GetField(_md.GetString(mr.Name), BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)
                ?? throw new MissingFieldException(parent.FullName, _md.GetString(mr.Name));
            return HostFields[token] = fi;
        }

        /// <summary>The host method or constructor a MemberRef token names, found by reflection;
        /// a MethodSpec token names a generic host method, made with its type arguments.</summary>
        public HostEntry Host(int token)
        {
            if (Hosts.TryGetValue(token, out var he)) return he;
            var h = MetadataTokens.EntityHandle(token);
            ImmutableArray<Type> targs = default;
            if (h.Kind == HandleKind.MethodSpecification)
            {
                var spec = _md.GetMethodSpecification((MethodSpecificationHandle)h);
                targs = spec.DecodeSignature(this, null)
                    .Select(t => t == typeof(ScriptInstance) || t == typeof(ValueType) ? typeof(object) : t).ToImmutableArray();
                h = spec.Method;
            }
            if (h.Kind != HandleKind.MemberReference)
                throw new NotSupportedException($"IR lowering: call target {h.Kind} 0x{token:X8}");
            var mr = _md.GetMemberReference((MemberReferenceHandle)h);
            Type parent = TypeOfToken(MetadataTokens.GetToken(mr.Parent));
            string name = _md.GetString(mr.Name);
            var sig = mr.DecodeMethodSignature(this, (parent.IsGenericType ? parent.GetGenericArguments() : null, targs));
            var ps = sig.ParameterTypes.ToArray();
            const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
            const BindingFlags ctors = all & ~BindingFlags.Static;
            MethodBase mb = !targs.IsDefault
                ? parent.GetMethods(all).Where(x => x.Name == name && x.IsGenericMethodDefinition && x.GetParameters().Length == ps.Length
                                                    && x.GetGenericArguments().Length == targs.Length)
                    .Select(x => x.MakeGenericMethod(targs.ToArray()))
                    .FirstOrDefault(x => x.GetParameters().Select(q => q.ParameterType).SequenceEqual(ps))
                : name == ".ctor" ? parent.GetConstructor(ctors, null, ps, null) : parent.GetMethod(name, all, null, ps, null);
            mb ??= (name == ".ctor" ? parent.GetConstructors(ctors) : (IEnumerable<MethodBase>)parent.GetMethods(all).Where(x => x.Name == name))
                .FirstOrDefault(x => x.GetParameters().Length == ps.Length)
                ?? throw new MissingMethodException(parent.FullName, name);
            he = new HostEntry
            {
                Binding = new HostBinding { Method = mb, ParamCount = ps.Length, HasThis = sig.Header.IsInstance },
                IsVoid = sig.ReturnType == typeof(void), ResolvedMethod = mb,
                SigRetSType = STypeOf(sig.ReturnType), ReceiverStruct = HostBinding.StructLayout.Of(parent),
            };
            return Hosts[token] = he;
        }

        // ---- signature decoding: host types by reflection, script classes as ScriptInstance,
        // ---- script structs as ValueType.

        public Type GetPrimitiveType(PrimitiveTypeCode c) => c switch
        {
            PrimitiveTypeCode.Boolean => typeof(bool), PrimitiveTypeCode.Char => typeof(char),
            PrimitiveTypeCode.SByte => typeof(sbyte), PrimitiveTypeCode.Byte => typeof(byte),
            PrimitiveTypeCode.Int16 => typeof(short), PrimitiveTypeCode.UInt16 => typeof(ushort),
            PrimitiveTypeCode.Int32 => typeof(int), PrimitiveTypeCode.UInt32 => typeof(uint),
            PrimitiveTypeCode.Int64 => typeof(long), PrimitiveTypeCode.UInt64 => typeof(ulong),
            PrimitiveTypeCode.Single => typeof(float), PrimitiveTypeCode.Double => typeof(double),
            PrimitiveTypeCode.String => typeof(string), PrimitiveTypeCode.IntPtr => typeof(IntPtr),
            PrimitiveTypeCode.UIntPtr => typeof(UIntPtr), PrimitiveTypeCode.Void => typeof(void),
            PrimitiveTypeCode.TypedReference => typeof(TypedReference), _ => typeof(object),
        };

        /// <summary>A script enum is its underlying integer type, the type of its value__ field.</summary>
        public Type GetTypeFromDefinition(MetadataReader reader, TypeDefinitionHandle handle, byte rawTypeKind)
        {
            var td = reader.GetTypeDefinition(handle);
            if (td.BaseType.Kind == HandleKind.TypeReference
                && reader.GetString(reader.GetTypeReference((TypeReferenceHandle)td.BaseType).Name) == "Enum")
                foreach (var fh in td.GetFields())
                {
                    var fd = reader.GetFieldDefinition(fh);
                    if ((fd.Attributes & FieldAttributes.Static) == 0) return fd.DecodeSignature(this, null);
                }
            return rawTypeKind == (byte)SignatureTypeKind.ValueType ? typeof(ValueType) : typeof(ScriptInstance);
        }

        public Type GetTypeFromReference(MetadataReader reader, TypeReferenceHandle handle, byte rawTypeKind)
        {
            var tr = reader.GetTypeReference(handle);
            string name = reader.GetString(tr.Name), ns = reader.GetString(tr.Namespace);
            string full = ns.Length > 0 ? ns + "." + name : name;
            if (tr.ResolutionScope.Kind == HandleKind.TypeReference)
                return GetTypeFromReference(reader, (TypeReferenceHandle)tr.ResolutionScope, 0)
                    .GetNestedType(name, BindingFlags.Public | BindingFlags.NonPublic);
            Type t = Type.GetType(full);
            if (t == null && tr.ResolutionScope.Kind == HandleKind.AssemblyReference)
            {
                var an = reader.GetAssemblyReference((AssemblyReferenceHandle)tr.ResolutionScope).GetAssemblyName();
                try { t = Assembly.Load(an).GetType(full); } catch (IOException) { }
            }
            t ??= AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(full)).FirstOrDefault(x => x != null);
            return t ?? throw new TypeLoadException($"Host type {full} not found");
        }

        public Type GetTypeFromSpecification(MetadataReader reader, object ctx, TypeSpecificationHandle handle, byte rawTypeKind) =>
            reader.GetTypeSpecification(handle).DecodeSignature(this, ctx);

        public Type GetSZArrayType(Type e) => (e == typeof(ScriptInstance) || e == typeof(ValueType) ? typeof(object) : e).MakeArrayType();
        public Type GetArrayType(Type e, ArrayShape shape) => e.MakeArrayType(shape.Rank);
        public Type GetByReferenceType(Type e) => e.MakeByRefType();
        public Type GetPointerType(Type e) => e.MakePointerType();
        public Type GetPinnedType(Type e) => e;
        public Type GetModifiedType(Type modifier, Type unmodified, bool isRequired) => unmodified;
        public Type GetFunctionPointerType(MethodSignature<Type> signature) => typeof(IntPtr);
        /// <summary>A generic host type's or method's type argument, when ctx holds them.</summary>
        public Type GetGenericMethodParameter(object ctx, int index) =>
            ctx is ValueTuple<Type[], ImmutableArray<Type>> { Item2.IsDefault: false } c ? c.Item2[index] : typeof(object);
        public Type GetGenericTypeParameter(object ctx, int index) =>
            ctx is ValueTuple<Type[], ImmutableArray<Type>> { Item1: not null } c ? c.Item1[index] : typeof(object);
        public Type GetGenericInstantiation(Type generic, ImmutableArray<Type> args) =>
            generic.MakeGenericType(args.Select(a => a == typeof(ScriptInstance) || a == typeof(ValueType) ? typeof(object) : a).ToArray());
    }
}
