// Stand-in for MonoMod (MonoMod.RuntimeDetour Hook/ILHook, MonoMod.Cil ILContext/ILCursor/ILLabel): hookable stand-in
// methods route through DetourTable; an ILHook reads the method's real IL from the HostStubs file with Mono.Cecil, runs
// the manipulator on it and compiles the result into a DynamicMethod that becomes the body that runs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using CecilOpCode = Mono.Cecil.Cil.OpCode;
using CecilOpCodes = Mono.Cecil.Cil.OpCodes;
using CecilMethodBody = Mono.Cecil.Cil.MethodBody;
using ExceptionHandler = Mono.Cecil.Cil.ExceptionHandler;
using OpCode = System.Reflection.Emit.OpCode;
using OpCodes = System.Reflection.Emit.OpCodes;
using OperandType = Mono.Cecil.Cil.OperandType;

// The stand-in's hookable methods call Invoke; `original` runs the compiled C# body when no ILHook replaced it.
internal static class DetourTable
{
    sealed class Slot
    {
        internal readonly List<Hook> hooks = new List<Hook>();
        internal readonly List<ILHook> ilHooks = new List<ILHook>();
        internal Func<object[], object> body;
    }

    static readonly Dictionary<RuntimeMethodHandle, Slot> slots = new Dictionary<RuntimeMethodHandle, Slot>();

    static Slot For(MethodBase method)
    {
        lock (slots)
        {
            if (!slots.TryGetValue(method.MethodHandle, out Slot slot)) slots[method.MethodHandle] = slot = new Slot();
            return slot;
        }
    }

    internal static object Invoke(MethodBase target, object self, object[] args, Func<object[], object> original)
    {
        Hook[] hooks; Func<object[], object> body;
        lock (slots)
        {
            if (!slots.TryGetValue(target.MethodHandle, out Slot slot) || (slot.hooks.Count == 0 && slot.body == null)) return original(args);
            hooks = slot.hooks.ToArray(); body = slot.body;
        }
        Func<object, object[], object> inner = body == null
            ? (s, a) => original(a)
            : (s, a) => body(target.IsStatic ? a : new[] { s }.Concat(a).ToArray());
        return Call(hooks, hooks.Length - 1, inner, self, args);
    }

    static object Call(Hook[] hooks, int index, Func<object, object[], object> inner, object self, object[] args)
        => index < 0 ? inner(self, args) : hooks[index].Run((s, a) => Call(hooks, index - 1, inner, s, a), self, args);

    internal static void Add(MethodBase target, Hook hook) { Slot slot = For(target); lock (slots) slot.hooks.Add(hook); }
    internal static void Remove(MethodBase target, Hook hook) { Slot slot = For(target); lock (slots) slot.hooks.Remove(hook); }

    internal static void Add(MethodBase target, ILHook hook)
    {
        Slot slot = For(target);
        lock (slots) slot.ilHooks.Add(hook);
        try { Rebuild(target, slot); }
        catch { lock (slots) slot.ilHooks.Remove(hook); throw; }
    }

    internal static void Remove(MethodBase target, ILHook hook)
    {
        Slot slot = For(target);
        lock (slots) slot.ilHooks.Remove(hook);
        Rebuild(target, slot);
    }

    // Reads the pristine IL again, applies every ILHook's manipulator in order and compiles the result.
    static void Rebuild(MethodBase target, Slot slot)
    {
        ILHook[] ilHooks;
        lock (slots) ilHooks = slot.ilHooks.ToArray();
        if (ilHooks.Length == 0) { lock (slots) slot.body = null; return; }
        // The method body is read from the assembly file on disk, so a method whose assembly has
        // no file location cannot be IL-hooked here and throws. MonoMod instead reads the IL from
        // the loaded method, so it can also hook methods of in-memory assemblies.
        string path = target.Module.Assembly.Location;
        if (string.IsNullOrEmpty(path)) throw new InvalidOperationException("ILHook: " + target + " has no assembly file to read IL from");
        ModuleDefinition module = ModuleDefinition.ReadModule(path, new ReaderParameters { InMemory = true, ReadSymbols = false });
        MethodDefinition definition = module.LookupToken(target.MetadataToken) as MethodDefinition;
        if (definition == null || !definition.HasBody) throw new InvalidOperationException("ILHook: no IL body for " + target);
        ILContext context = null;
        foreach (ILHook hook in ilHooks) { context = new ILContext(definition); context.Invoke(hook.Manipulator); }
        Func<object[], object> body = CecilCompiler.Compile(target, definition, context);
        lock (slots) slot.body = body;
    }

    // Calls a delegate with its arguments given as one object array.
    internal static Func<object[], object> Caller(Delegate target)
    {
        ParameterExpression args = Expression.Parameter(typeof(object[]), "args");
        MethodInfo invoke = target.GetType().GetMethod("Invoke");
        Expression call = Expression.Call(Expression.Constant(target), invoke,
            invoke.GetParameters().Select((p, i) => (Expression)Expression.Convert(Expression.ArrayIndex(args, Expression.Constant(i)), p.ParameterType)));
        Expression body = invoke.ReturnType == typeof(void) ? Expression.Block(call, Expression.Constant(null)) : (Expression)Expression.Convert(call, typeof(object));
        return Expression.Lambda<Func<object[], object>>(body, args).Compile();
    }

    // Builds a factory that wraps "next (self, args)" as a delegate of the hook's orig type.
    internal static Func<Func<object, object[], object>, Delegate> OrigFactory(Type delegateType, bool isStatic)
    {
        ParameterExpression next = Expression.Parameter(typeof(Func<object, object[], object>), "next");
        MethodInfo invoke = delegateType.GetMethod("Invoke");
        ParameterExpression[] parameters = invoke.GetParameters().Select(p => Expression.Parameter(p.ParameterType, p.Name)).ToArray();
        Expression self = isStatic ? Expression.Constant(null, typeof(object)) : (Expression)Expression.Convert(parameters[0], typeof(object));
        Expression args = Expression.NewArrayInit(typeof(object), parameters.Skip(isStatic ? 0 : 1).Select(p => (Expression)Expression.Convert(p, typeof(object))));
        Expression call = Expression.Invoke(next, self, args);
        Expression body = invoke.ReturnType == typeof(void) ? call : Expression.Convert(call, invoke.ReturnType);
        LambdaExpression inner = Expression.Lambda(delegateType, body, parameters);
        return Expression.Lambda<Func<Func<object, object[], object>, Delegate>>(inner, next).Compile();
    }
}

namespace MonoMod.RuntimeDetour
{
    public class Hook : IDisposable
    {
        readonly Func<object[], object> caller;
        readonly Func<Func<object, object[], object>, Delegate> orig;
        readonly bool isStatic;
        public MethodBase Method { get; }
        public Delegate Target { get; }
        public bool IsApplied { get; private set; }

        public Hook(MethodBase from, Delegate to)
        {
            if (from == null) throw new ArgumentNullException(nameof(from));
            if (to == null) throw new ArgumentNullException(nameof(to));
            isStatic = from.IsStatic;
            ParameterInfo[] expected = from.GetParameters();
            ParameterInfo[] given = to.GetType().GetMethod("Invoke").GetParameters();
            int count = 1 + (isStatic ? 0 : 1) + expected.Length;
            if (given.Length != count || !typeof(Delegate).IsAssignableFrom(given[0].ParameterType))
                throw new ArgumentException("Hook target " + to.Method + " does not match " + from + ": expected (orig" + (isStatic ? "" : ", self") + ", " + expected.Length + " arguments)");
            Method = from; Target = to;
            caller = DetourTable.Caller(to);
            orig = DetourTable.OrigFactory(given[0].ParameterType, isStatic);
            // Only calls that pass through DetourTable.Invoke see this hook. Unlike MonoMod, which
            // patches the method itself so that every caller is redirected, a direct call to a
            // method that never calls Invoke runs unhooked.
            DetourTable.Add(from, this); IsApplied = true;
        }

        internal object Run(Func<object, object[], object> next, object self, object[] args)
        {
            int offset = isStatic ? 1 : 2;
            object[] flat = new object[offset + args.Length];
            flat[0] = orig(next);
            if (!isStatic) flat[1] = self;
            Array.Copy(args, 0, flat, offset, args.Length);
            return caller(flat);
        }

        public void Dispose()
        {
            if (!IsApplied) return;
            IsApplied = false; DetourTable.Remove(Method, this);
        }
    }

    public class ILHook : IDisposable
    {
        public MethodBase Method { get; }
        public ILContext.Manipulator Manipulator { get; }
        public bool IsApplied { get; private set; }

        public ILHook(MethodBase from, ILContext.Manipulator manipulator)
        {
            Method = from ?? throw new ArgumentNullException(nameof(from));
            Manipulator = manipulator ?? throw new ArgumentNullException(nameof(manipulator));
            DetourTable.Add(from, this); IsApplied = true;
        }

        public void Dispose()
        {
            if (!IsApplied) return;
            IsApplied = false; DetourTable.Remove(Method, this);
        }
    }
}

namespace MonoMod.Cil
{
    public enum MoveType { Before, AfterLabel, After }

    public sealed class ILLabel
    {
        internal ILLabel(ILContext context, Instruction target) { Context = context; Target = target; }
        public ILContext Context { get; }
        public Instruction Target { get; set; }
    }

    public class ILContext
    {
        public delegate void Manipulator(ILContext il);

        // Runtime members behind references made by Import and EmitDelegate, for the compiler.
        internal readonly Dictionary<MemberReference, MemberInfo> imported = new Dictionary<MemberReference, MemberInfo>();
        readonly List<ILLabel> labels = new List<ILLabel>();

        public ILContext(MethodDefinition method) { Method = method; IL = method.Body.GetILProcessor(); }
        public MethodDefinition Method { get; }
        public ILProcessor IL { get; }
        public Mono.Cecil.Cil.MethodBody Body => Method.Body;
        public ModuleDefinition Module => Method.Module;
        public Mono.Collections.Generic.Collection<Instruction> Instrs => Body.Instructions;

        // As MonoMod does: branch targets become ILLabels while the manipulator runs, and instructions again afterwards.
        public void Invoke(Manipulator manipulator)
        {
            foreach (Instruction instruction in Instrs)
            {
                if (instruction.Operand is Instruction target) instruction.Operand = DefineLabel(target);
                else if (instruction.Operand is Instruction[] targets) instruction.Operand = targets.Select(DefineLabel).ToArray();
            }
            manipulator(this);
            foreach (Instruction instruction in Instrs)
            {
                if (instruction.Operand is ILLabel label) instruction.Operand = label.Target;
                else if (instruction.Operand is ILLabel[] all) instruction.Operand = all.Select(l => l.Target).ToArray();
            }
        }

        public ILLabel DefineLabel(Instruction target) { ILLabel label = new ILLabel(this, target); labels.Add(label); return label; }
        public IEnumerable<ILLabel> GetIncomingLabels(Instruction target) => labels.Where(l => l.Target == target);

        public MethodReference Import(MethodBase method) { MethodReference reference = Module.ImportReference(method); imported[reference] = method; return reference; }
        public TypeReference Import(Type type) { TypeReference reference = Module.ImportReference(type); imported[reference] = type; return reference; }

        internal MethodReference ImportInvoker(DynamicMethod invoker)
        {
            MethodReference reference = new MethodReference(invoker.Name, Import(invoker.ReturnType), Import(typeof(DelegateStore)));
            foreach (Type parameter in invoker.GetParameters().Select(p => p.ParameterType)) reference.Parameters.Add(new ParameterDefinition(Import(parameter)));
            imported[reference] = invoker;
            return reference;
        }

        public override string ToString() => Method.FullName;
    }

    public class ILCursor
    {
        ILLabel[] afterLabels;

        public ILCursor(ILContext context) { Context = context; }
        public ILContext Context { get; }
        public int Index { get; set; }
        public Mono.Collections.Generic.Collection<Instruction> Instrs => Context.Instrs;
        public Instruction Next { get => Index < Instrs.Count ? Instrs[Index] : null; set => Goto(value); }
        public IEnumerable<ILLabel> IncomingLabels => Next == null ? Enumerable.Empty<ILLabel>() : Context.GetIncomingLabels(Next);

        public ILCursor Goto(int index, MoveType moveType = MoveType.Before)
        {
            if (index < 0) index += Instrs.Count;
            Index = Math.Max(0, Math.Min(Instrs.Count, index + (moveType == MoveType.After ? 1 : 0)));
            afterLabels = moveType == MoveType.AfterLabel ? IncomingLabels.ToArray() : null;
            return this;
        }
        public ILCursor Goto(Instruction instruction, MoveType moveType = MoveType.Before)
        {
            int index = instruction == null ? Instrs.Count : Instrs.IndexOf(instruction);
            if (index < 0) throw new ArgumentException("Instruction is not in " + Context);
            return Goto(index, moveType);
        }

        ILCursor Insert(CecilOpCode opcode, object operand)
        {
            // The opcode and operand are set directly on a nop instruction, so any operand is
            // stored unchecked. Cecil's Instruction.Create, by contrast, rejects an operand that
            // does not fit the opcode's operand type, so a mismatch here only surfaces later, when
            // CecilCompiler emits the instruction.
            Instruction instruction = Instruction.Create(CecilOpCodes.Nop);
            instruction.OpCode = opcode; instruction.Operand = operand;
            Instrs.Insert(Index, instruction);
            if (afterLabels != null) foreach (ILLabel label in afterLabels) label.Target = instruction;
            afterLabels = null;
            Index++;
            return this;
        }

        public ILCursor Emit(CecilOpCode opcode) => Insert(opcode, null);
        public ILCursor Emit(CecilOpCode opcode, int value) => Insert(opcode, opcode.OperandType == OperandType.ShortInlineI ? (object)(sbyte)value : value);
        public ILCursor Emit(CecilOpCode opcode, VariableDefinition variable) => Insert(opcode, variable);
        public ILCursor Emit(CecilOpCode opcode, MethodBase method) => Insert(opcode, Context.Import(method));

        // A static delegate becomes a direct call; any other is called through a small invoker taking the
        // delegate's arguments plus its id in the delegate store.
        public int EmitDelegate<T>(T callback) where T : Delegate
        {
            Delegate target = callback ?? throw new ArgumentNullException(nameof(callback));
            if (target.Target == null && target.Method.IsStatic && target.GetInvocationList().Length == 1)
            {
                Emit(CecilOpCodes.Call, target.Method);
                return -1;
            }
            int id = DelegateStore.Add(target);
            Emit(CecilOpCodes.Ldc_I4, id);
            Insert(CecilOpCodes.Call, Context.ImportInvoker(DelegateStore.Invoker(target.GetType())));
            return id;
        }
    }

    internal static class DelegateStore
    {
        static readonly List<Delegate> delegates = new List<Delegate>();
        static readonly Dictionary<Type, DynamicMethod> invokers = new Dictionary<Type, DynamicMethod>();
        static readonly MethodInfo getter = typeof(DelegateStore).GetMethod(nameof(Get), BindingFlags.Static | BindingFlags.NonPublic);

        internal static int Add(Delegate target) { lock (delegates) { delegates.Add(target); return delegates.Count - 1; } }
        internal static Delegate Get(int id) { lock (delegates) return delegates[id]; }

        internal static DynamicMethod Invoker(Type delegateType)
        {
            lock (invokers)
            {
                if (invokers.TryGetValue(delegateType, out DynamicMethod existing)) return existing;
                MethodInfo invoke = delegateType.GetMethod("Invoke");
                Type[] parameters = invoke.GetParameters().Select(p => p.ParameterType).Concat(new[] { typeof(int) }).ToArray();
                DynamicMethod method = new DynamicMethod("DelegateInvoker<" + delegateType.Name + ">", invoke.ReturnType, parameters, typeof(DelegateStore), true);
                ILGenerator il = method.GetILGenerator();
                il.Emit(OpCodes.Ldarg, (short)(parameters.Length - 1));
                il.Emit(OpCodes.Call, getter);
                il.Emit(OpCodes.Castclass, delegateType);
                for (int i = 0; i < parameters.Length - 1; i++) il.Emit(OpCodes.Ldarg, (short)i);
                il.Emit(OpCodes.Callvirt, invoke);
                il.Emit(OpCodes.Ret);
                invokers[delegateType] = method;
                return method;
            }
        }
    }

    // Turns a Cecil method body into a DynamicMethod: opcodes, locals, branches, exception blocks and member operands
    // resolved through reflection.
    internal static class CecilCompiler
    {
        static readonly Dictionary<short, OpCode> opcodes = typeof(OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static)
            .Select(f => (OpCode)f.GetValue(null)).ToDictionary(o => o.Value);
        const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;

        internal static Func<object[], object> Compile(MethodBase original, MethodDefinition definition, ILContext context)
        {
            Type owner = original.DeclaringType;
            List<Type> parameterTypes = new List<Type>();
            if (!original.IsStatic) parameterTypes.Add(owner.IsValueType ? owner.MakeByRefType() : owner);
            parameterTypes.AddRange(original.GetParameters().Select(p => p.ParameterType));
            Type returnType = original is MethodInfo info ? info.ReturnType : typeof(void);
            DynamicMethod method = new DynamicMethod(original.Name + "<ILHook>", returnType, parameterTypes.ToArray(), owner, true);
            Resolver resolver = new Resolver(original, context);
            Emit(method.GetILGenerator(), definition, resolver);
            Delegate compiled = method.CreateDelegate(Expression.GetDelegateType(parameterTypes.Concat(new[] { returnType }).ToArray()));
            return DetourTable.Caller(compiled);
        }

        sealed class Block { internal Instruction tryStart, tryEnd; internal List<ExceptionHandler> handlers = new List<ExceptionHandler>(); internal int end; }

        static void Emit(ILGenerator il, MethodDefinition definition, Resolver resolver)
        {
            CecilMethodBody body = definition.Body;
            var instructions = body.Instructions;
            int IndexOf(Instruction i) => i == null ? instructions.Count : instructions.IndexOf(i);
            LocalBuilder[] locals = body.Variables.Select(v => il.DeclareLocal(resolver.Type(v.VariableType), v.VariableType.IsPinned)).ToArray();
            Dictionary<Instruction, Label> labels = instructions.ToDictionary(i => i, i => il.DefineLabel());
            Label LabelOf(object target) => labels[target is ILLabel label ? label.Target : (Instruction)target];

            List<Block> blocks = body.ExceptionHandlers.GroupBy(h => (h.TryStart, h.TryEnd))
                .Select(g => new Block { tryStart = g.Key.TryStart, tryEnd = g.Key.TryEnd, handlers = g.OrderBy(h => IndexOf(h.HandlerStart)).ToList(), end = g.Max(h => IndexOf(h.HandlerEnd)) })
                .OrderBy(b => IndexOf(b.tryStart)).ThenByDescending(b => b.end).ToList();
            Stack<Block> open = new Stack<Block>();

            for (int index = 0; index <= instructions.Count; index++)
            {
                while (open.Count > 0 && open.Peek().end == index) { il.EndExceptionBlock(); open.Pop(); }
                if (index == instructions.Count) break;
                Instruction instruction = instructions[index];
                foreach (Block block in blocks.Where(b => b.tryStart == instruction)) { il.BeginExceptionBlock(); open.Push(block); }
                foreach (Block block in open)
                    foreach (ExceptionHandler handler in block.handlers)
                    {
                        if (handler.FilterStart == instruction) il.BeginExceptFilterBlock();
                        if (handler.HandlerStart != instruction) continue;
                        switch (handler.HandlerType)
                        {
                            case ExceptionHandlerType.Catch: il.BeginCatchBlock(resolver.Type(handler.CatchType)); break;
                            case ExceptionHandlerType.Filter: il.BeginCatchBlock(null); break;
                            case ExceptionHandlerType.Finally: il.BeginFinallyBlock(); break;
                            case ExceptionHandlerType.Fault: il.BeginFaultBlock(); break;
                        }
                    }
                il.MarkLabel(labels[instruction]);
                if (instruction.OpCode.Code == Code.Endfilter) continue;
                EmitInstruction(il, instruction, definition, resolver, locals, LabelOf);
            }
        }

        static OpCode LongForm(CecilOpCode opcode)
        {
            switch (opcode.Code)
            {
                case Code.Br_S: return OpCodes.Br;
                case Code.Brfalse_S: return OpCodes.Brfalse;
                case Code.Brtrue_S: return OpCodes.Brtrue;
                case Code.Beq_S: return OpCodes.Beq;
                case Code.Bge_S: return OpCodes.Bge;
                case Code.Bgt_S: return OpCodes.Bgt;
                case Code.Ble_S: return OpCodes.Ble;
                case Code.Blt_S: return OpCodes.Blt;
                case Code.Bne_Un_S: return OpCodes.Bne_Un;
                case Code.Bge_Un_S: return OpCodes.Bge_Un;
                case Code.Bgt_Un_S: return OpCodes.Bgt_Un;
                case Code.Ble_Un_S: return OpCodes.Ble_Un;
                case Code.Blt_Un_S: return OpCodes.Blt_Un;
                case Code.Leave_S: return OpCodes.Leave;
                case Code.Ldloc_S: return OpCodes.Ldloc;
                case Code.Stloc_S: return OpCodes.Stloc;
                case Code.Ldloca_S: return OpCodes.Ldloca;
                case Code.Ldarg_S: return OpCodes.Ldarg;
                case Code.Starg_S: return OpCodes.Starg;
                case Code.Ldarga_S: return OpCodes.Ldarga;
                default: return opcodes[opcode.Value];
            }
        }

        static void EmitInstruction(ILGenerator il, Instruction instruction, MethodDefinition definition, Resolver resolver, LocalBuilder[] locals, Func<object, Label> labelOf)
        {
            OpCode opcode = LongForm(instruction.OpCode);
            object operand = instruction.Operand;
            switch (instruction.OpCode.OperandType)
            {
                case OperandType.InlineNone: il.Emit(opcode); return;
                case OperandType.ShortInlineBrTarget:
                case OperandType.InlineBrTarget: il.Emit(opcode, labelOf(operand)); return;
                case OperandType.InlineSwitch:
                    il.Emit(opcode, ((IEnumerable<object>)operand).Select(labelOf).ToArray()); return;
                case OperandType.ShortInlineI:
                    if (operand is byte unsigned) il.Emit(opcode, unsigned); else il.Emit(opcode, Convert.ToSByte(operand));
                    return;
                case OperandType.InlineI: il.Emit(opcode, Convert.ToInt32(operand)); return;
                case OperandType.InlineI8: il.Emit(opcode, Convert.ToInt64(operand)); return;
                case OperandType.ShortInlineR: il.Emit(opcode, Convert.ToSingle(operand)); return;
                case OperandType.InlineR: il.Emit(opcode, Convert.ToDouble(operand)); return;
                case OperandType.InlineString: il.Emit(opcode, (string)operand); return;
                case OperandType.ShortInlineVar:
                case OperandType.InlineVar:
                case OperandType.InlineArg:
                case OperandType.ShortInlineArg:
                    if (operand is VariableDefinition variable) il.Emit(opcode, locals[variable.Index]);
                    else if (operand is ParameterDefinition parameter)
                        il.Emit(opcode, (short)(parameter == definition.Body.ThisParameter ? 0 : parameter.Index + (definition.HasThis ? 1 : 0)));
                    else il.Emit(opcode, Convert.ToInt16(operand));
                    return;
                case OperandType.InlineMethod:
                    EmitMember(il, opcode, resolver.Method((MethodReference)operand)); return;
                case OperandType.InlineField: il.Emit(opcode, resolver.Field((FieldReference)operand)); return;
                case OperandType.InlineType: il.Emit(opcode, resolver.Type((TypeReference)operand)); return;
                case OperandType.InlineTok:
                    if (operand is TypeReference type) il.Emit(opcode, resolver.Type(type));
                    else if (operand is FieldReference field) il.Emit(opcode, resolver.Field(field));
                    else EmitMember(il, opcode, resolver.Method((MethodReference)operand));
                    return;
                default: throw new NotSupportedException("ILHook: operand type " + instruction.OpCode.OperandType + " of " + instruction);
            }
        }

        static void EmitMember(ILGenerator il, OpCode opcode, MethodBase method)
        {
            if (method is ConstructorInfo constructor) il.Emit(opcode, constructor);
            else il.Emit(opcode, (MethodInfo)method);
        }

        // Resolves Cecil references to the loaded runtime members by name and signature.
        sealed class Resolver
        {
            readonly Type[] typeArguments, methodArguments;
            readonly ILContext context;

            internal Resolver(MethodBase original, ILContext context)
            {
                this.context = context;
                typeArguments = original.DeclaringType.IsGenericType ? original.DeclaringType.GetGenericArguments() : System.Type.EmptyTypes;
                methodArguments = original.IsGenericMethod ? original.GetGenericArguments() : System.Type.EmptyTypes;
            }

            bool TryImported(MemberReference reference, out MemberInfo member)
            {
                member = null;
                return context != null && context.imported.TryGetValue(reference, out member);
            }

            internal Type Type(TypeReference reference)
            {
                if (TryImported(reference, out MemberInfo known)) return (Type)known;
                switch (reference)
                {
                    case GenericParameter parameter:
                        return parameter.Type == GenericParameterType.Method ? methodArguments[parameter.Position] : typeArguments[parameter.Position];
                    case ByReferenceType byRef: return Type(byRef.ElementType).MakeByRefType();
                    case PointerType pointer: return Type(pointer.ElementType).MakePointerType();
                    case ArrayType array: return array.IsVector ? Type(array.ElementType).MakeArrayType() : Type(array.ElementType).MakeArrayType(array.Rank);
                    case GenericInstanceType generic: return Type(generic.ElementType).MakeGenericType(generic.GenericArguments.Select(Type).ToArray());
                    case TypeSpecification specification: return Type(specification.ElementType);
                }
                if (reference.IsNested)
                    return Type(reference.DeclaringType).GetNestedType(reference.Name, BindingFlags.Public | BindingFlags.NonPublic)
                        ?? throw new TypeLoadException("ILHook: cannot resolve " + reference.FullName);
                return Find(reference.FullName, ScopeName(reference));
            }

            static string ScopeName(TypeReference reference)
            {
                switch (reference.Scope)
                {
                    case ModuleDefinition module: return module.Assembly.Name.Name;
                    case AssemblyNameReference assembly: return assembly.Name;
                    default: return reference.Scope?.Name;
                }
            }

            static Type Find(string fullName, string assemblyName)
            {
                Assembly[] loaded = AppDomain.CurrentDomain.GetAssemblies();
                foreach (Assembly assembly in loaded.Where(a => a.GetName().Name == assemblyName))
                {
                    Type found = assembly.GetType(fullName, false);
                    if (found != null) return found;
                }
                Type named = System.Type.GetType(fullName + ", " + assemblyName, false);
                if (named != null) return named;
                foreach (Assembly assembly in loaded)
                {
                    Type found = assembly.IsDynamic ? null : assembly.GetType(fullName, false);
                    if (found != null) return found;
                }
                throw new TypeLoadException("ILHook: cannot resolve type " + fullName + " from " + assemblyName);
            }

            internal MethodBase Method(MethodReference reference)
            {
                if (TryImported(reference, out MemberInfo known)) return (MethodBase)known;
                if (reference is GenericInstanceMethod instance)
                    return ((MethodInfo)Method(instance.ElementMethod)).MakeGenericMethod(instance.GenericArguments.Select(Type).ToArray());
                Type declaring = Type(reference.DeclaringType);
                Type search = declaring.IsGenericType && !declaring.IsGenericTypeDefinition ? declaring.GetGenericTypeDefinition() : declaring;
                IEnumerable<MethodBase> candidates = reference.Name == ".ctor" || reference.Name == ".cctor"
                    ? search.GetConstructors(All).Cast<MethodBase>()
                    : search.GetMethods(All).Where(m => m.Name == reference.Name);
                string wanted = Signature(reference);
                MethodBase match = candidates.FirstOrDefault(m => m.Name == reference.Name && Signature(m) == wanted)
                    ?? throw new MissingMethodException("ILHook: cannot resolve " + reference.FullName);
                return search == declaring ? match : MethodBase.GetMethodFromHandle(match.MethodHandle, declaring.TypeHandle);
            }

            internal FieldInfo Field(FieldReference reference)
            {
                if (TryImported(reference, out MemberInfo known)) return (FieldInfo)known;
                Type declaring = Type(reference.DeclaringType);
                Type search = declaring.IsGenericType && !declaring.IsGenericTypeDefinition ? declaring.GetGenericTypeDefinition() : declaring;
                FieldInfo field = search.GetField(reference.Name, All) ?? throw new MissingFieldException("ILHook: cannot resolve " + reference.FullName);
                return search == declaring ? field : FieldInfo.GetFieldFromHandle(field.FieldHandle, declaring.TypeHandle);
            }

            static string Signature(MethodReference method)
                => method.GenericParameters.Count + "|" + Name(method.ReturnType) + "|" + string.Join(",", method.Parameters.Select(p => Name(p.ParameterType)));

            static string Signature(MethodBase method)
                => (method.IsGenericMethodDefinition ? method.GetGenericArguments().Length : 0) + "|"
                   + (method is MethodInfo info ? Name(info.ReturnType) : "System.Void") + "|"
                   + string.Join(",", method.GetParameters().Select(p => Name(p.ParameterType)));

            static string Name(TypeReference type)
            {
                switch (type)
                {
                    case GenericParameter parameter: return (parameter.Type == GenericParameterType.Method ? "!!" : "!") + parameter.Position;
                    case ByReferenceType byRef: return Name(byRef.ElementType) + "&";
                    case PointerType pointer: return Name(pointer.ElementType) + "*";
                    case ArrayType array: return Name(array.ElementType) + "[" + new string(',', array.Rank - 1) + "]";
                    case GenericInstanceType generic: return Name(generic.ElementType) + "<" + string.Join(",", generic.GenericArguments.Select(Name)) + ">";
                    case TypeSpecification specification: return Name(specification.ElementType);
                    default: return type.FullName.Replace('/', '+');
                }
            }

            static string Name(Type type)
            {
                if (type.IsGenericParameter) return (type.DeclaringMethod != null ? "!!" : "!") + type.GenericParameterPosition;
                if (type.IsByRef) return Name(type.GetElementType()) + "&";
                if (type.IsPointer) return Name(type.GetElementType()) + "*";
                if (type.IsArray) return Name(type.GetElementType()) + "[" + new string(',', type.GetArrayRank() - 1) + "]";
                if (type.IsGenericType) return type.GetGenericTypeDefinition().FullName + "<" + string.Join(",", type.GetGenericArguments().Select(Name)) + ">";
                return type.FullName ?? type.Name;
            }
        }
    }
}
