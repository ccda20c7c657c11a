// Stand-in for MonoMod (not served here): the few IL-hook types and helpers the mod calls,
// handing the runtime patching on to Harmony. An ILHook is a Harmony transpiler that runs the
// mod's manipulator over the method's instruction list.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using MonoMod.Cil;

namespace MonoMod.ModInterop
{
    /// <summary>Marks the namespace that the mod imports.</summary>
    public static class ModInteropNamespace { }
}

namespace MonoMod.Utils
{
    public static class Extensions
    {
        /// <summary>The MoveNext of an iterator's state machine.</summary>
        public static MethodInfo GetStateMachineTarget(this MethodInfo method) =>
            method.GetCustomAttribute<StateMachineAttribute>()?.StateMachineType
                .GetMethod("MoveNext", BindingFlags.Instance | BindingFlags.NonPublic);

        public static Type GetRealDeclaringType(this MemberInfo member) => member.DeclaringType;
    }
}

namespace MonoMod.RuntimeDetour
{
    public class ILHook : IDisposable
    {
        static readonly Dictionary<MethodBase, ILContext.Manipulator> manipulators = new();
        readonly Harmony harmony = new("ILHook." + Guid.NewGuid());
        readonly MethodBase method;

        public ILHook(MethodBase method, ILContext.Manipulator manipulator)
        {
            this.method = method;
            // This stub keeps one manipulator per method, so a second ILHook on the same method
            // replaces the first's manipulator, where MonoMod chains any number of IL hooks on one
            // method.
            manipulators[method] = manipulator;
            harmony.Patch(method, transpiler: new HarmonyMethod(typeof(ILHook), nameof(Transpiler)));
        }

        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, ILGenerator generator, MethodBase original)
        {
            // In this stub the instructions are Harmony's CodeInstruction objects, not the Cecil
            // instructions that a MonoMod ILContext holds.
            ILContext il = new(instructions.ToList(), generator);
            manipulators[original](il);
            return il.Instrs;
        }

        public void Dispose()
        {
            manipulators.Remove(method);
            harmony.UnpatchAll(harmony.Id);
        }
    }
}

namespace MonoMod.Cil
{
    public enum MoveType { Before, After }

    public class ILContext
    {
        public delegate void Manipulator(ILContext il);

        public readonly List<CodeInstruction> Instrs;
        public readonly ILGenerator Generator;

        public ILContext(List<CodeInstruction> instrs, ILGenerator generator)
        {
            Instrs = instrs;
            Generator = generator;
        }
    }

    public class ILCursor
    {
        readonly ILContext context;
        public int Index;

        public ILCursor(ILContext context) => this.context = context;

        public CodeInstruction Next => Index < context.Instrs.Count ? context.Instrs[Index] : null;

        public bool TryGotoNext(Func<CodeInstruction, bool> predicate) => TryGotoNext(MoveType.Before, predicate);

        /// <summary>
        /// This stub matches a single instruction, where MonoMod's TryGotoNext takes several
        /// predicates that must match consecutive instructions.
        /// </summary>
        public bool TryGotoNext(MoveType moveType, Func<CodeInstruction, bool> predicate) =>
            Goto(Enumerable.Range(Index, context.Instrs.Count - Index), moveType, predicate);

        public bool TryGotoPrev(MoveType moveType, Func<CodeInstruction, bool> predicate) =>
            Goto(Enumerable.Range(0, Index).Reverse(), moveType, predicate);

        public bool TryGotoPrev(Func<CodeInstruction, bool> predicate) => TryGotoPrev(MoveType.Before, predicate);

        bool Goto(IEnumerable<int> indices, MoveType moveType, Func<CodeInstruction, bool> predicate)
        {
            foreach (int i in indices)
            {
                if (predicate(context.Instrs[i]))
                {
                    Index = moveType == MoveType.After ? i + 1 : i;
                    return true;
                }
            }
            return false;
        }

        void Emit(OpCode opcode, object operand = null) => context.Instrs.Insert(Index++, new CodeInstruction(opcode, operand));

        /// <summary>Emits a call to the delegate's static method.</summary>
        public void EmitDelegate<T>(T callback) where T : Delegate => Emit(OpCodes.Call, callback.Method);
        public void EmitLdarg0() => Emit(OpCodes.Ldarg_0);
        public void EmitLdloc1() => Emit(OpCodes.Ldloc_1);
        public void EmitPop() => Emit(OpCodes.Pop);
        public void EmitDup() => Emit(OpCodes.Dup);
        public void EmitLdfld(FieldInfo field) => Emit(OpCodes.Ldfld, field);
        public void EmitLdstr(string value) => Emit(OpCodes.Ldstr, value);

        public void EmitBrtrue(CodeInstruction target)
        {
            Label label = context.Generator.DefineLabel();
            target.labels.Add(label);
            Emit(OpCodes.Brtrue, label);
        }
    }

    public static class InstructionMatchers
    {
        public static bool MatchLdstr(this CodeInstruction instr, string value) => instr.opcode == OpCodes.Ldstr && (string)instr.operand == value;
        public static bool MatchLdfld<T>(this CodeInstruction instr, string name) => instr.LoadsField(typeof(T).GetField(name));
        public static bool MatchCallOrCallvirt<T>(this CodeInstruction instr, string name) =>
            instr.operand is MethodInfo method && method.DeclaringType == typeof(T) && method.Name == name && (instr.opcode == OpCodes.Call || instr.opcode == OpCodes.Callvirt);
        public static bool MatchLdcI4(this CodeInstruction instr, int value) => instr.LoadsConstant(value);
        public static bool MatchLdcR4(this CodeInstruction instr, float value) => instr.opcode == OpCodes.Ldc_R4 && (float)instr.operand == value;
        public static bool MatchLdloc3(this CodeInstruction instr) => instr.opcode == OpCodes.Ldloc_3;
        public static bool MatchMul(this CodeInstruction instr) => instr.opcode == OpCodes.Mul;
        public static bool MatchPop(this CodeInstruction instr) => instr.opcode == OpCodes.Pop;
    }
}
