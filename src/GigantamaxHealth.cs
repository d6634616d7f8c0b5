/*
 * Wraps HealthComponent.TakeDamageProcess so damage to a body owned by a busy Gigantamax session
 * is rewritten before the game decides the body died. Install first patches the method to call
 * BeforeDeath just before the alive check that follows ServerDamageDealt, and only after that
 * succeeds adds AroundDamage around the whole call; any failure removes both and disables the
 * feature. AroundDamage pushes a per-thread Frame with the health, shield and barrier seen on
 * entry, which BeforeDeath uses to restore them while entering or returning, or to hold health
 * above zero while active. After a component's outermost frame unwinds, a depleted active session
 * starts its return.
 */
using R2API.Utils;
using RoR2;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using Mono.Cecil.Cil;
using UnityEngine;
using UnityEngine.Networking;

namespace BlastoiseSurvivor
{
	internal static class GigantamaxHealth
	{
		static ILHook ilHook;
		static Hook wrapper;
		/// <summary>
		/// One stack per thread; nested damage calls each push their own frame, innermost on top.
		/// </summary>
		[ThreadStatic] static Stack<Frame> frames;
		internal static bool Ready { get; private set; }

		internal static void Install()
		{
			try
			{
				MethodInfo target = typeof(HealthComponent).GetMethod("TakeDamageProcess", BindingFlags.Instance | BindingFlags.NonPublic);
				if (target is null) throw new MissingMethodException("TakeDamageProcess");
				ilHook = new ILHook(target, Inject);
				// Ready is set only at the end of Inject, so it proves Locate matched the pattern.
				if (!Ready) throw new InvalidOperationException("Health semantic pattern did not validate.");
				wrapper = new Hook(target, AroundDamage);
				Plugin.Log.LogInfo("GMAX_HEALTH_READY compatibility=semantic-validated semantic-pattern=ServerDamageDealt/final-alive/native-execution cardinality=1 reentry=per-call");
			}
			catch (Exception exception) { Dispose(); GigantamaxAssets.Disable("health hook: " + exception.Message); }
		}

		static bool Call(Mono.Cecil.Cil.Instruction instruction, string type, string method)
		{
			Mono.Cecil.MethodReference target = instruction.Operand as Mono.Cecil.MethodReference;
			return target is not null && target.DeclaringType.FullName == type && target.Name == method;
		}

		internal static void Locate(Mono.Cecil.Cil.MethodBody body, out Mono.Cecil.Cil.Instruction insertion, out Mono.Cecil.Cil.VariableDefinition execution)
		{
			var all = body.Instructions;
			var dealt = all.Where(i => Call(i, "RoR2.GlobalEventManager", "ServerDamageDealt")).ToArray();
			var executed = all.Where(i => Call(i, "RoR2.GlobalEventManager", "ServerCharacterExecuted")).ToArray();
			// Exactly one call to each callback must exist; any other count aborts the patch
			// instead of guessing which one to use.
			if (dealt.Length != 1 || executed.Length != 1) throw new InvalidOperationException("Health callbacks cardinality changed.");
			var branch = dealt[0].Next;
			// The insertion point must be the sequence ldarg.0, call get_alive, brtrue directly
			// after ServerDamageDealt.
			if (branch is null || branch.OpCode != OpCodes.Ldarg_0 || !Call(branch.Next, "RoR2.HealthComponent", "get_alive") || (branch.Next.Next.OpCode != OpCodes.Brtrue && branch.Next.Next.OpCode != OpCodes.Brtrue_S)) throw new InvalidOperationException("Final death branch changed.");
			insertion = branch;
			// The execution gate is searched only between that alive check and
			// ServerCharacterExecuted: a set_killingDamageType call, then loading a bool local,
			// then a branch when false; that local becomes the execution flag.
			var window = all.Skip(all.IndexOf(branch)).Take(all.IndexOf(executed[0]) - all.IndexOf(branch)).ToArray();
			var gates = window.Where(i => Call(i, "RoR2.HealthComponent", "set_killingDamageType") && i.Next.Operand is Mono.Cecil.Cil.VariableDefinition variable && variable.VariableType.MetadataType == Mono.Cecil.MetadataType.Boolean && (i.Next.Next.OpCode == OpCodes.Brfalse || i.Next.Next.OpCode == OpCodes.Brfalse_S)).ToArray();
			if (gates.Length != 1) throw new InvalidOperationException("Native execution gate cardinality changed.");
			execution = (Mono.Cecil.Cil.VariableDefinition)gates[0].Next.Operand;
			MonoMod.Cil.ILLabel label = gates[0].Next.Next.Operand as MonoMod.Cil.ILLabel;
			Mono.Cecil.Cil.Instruction gateTarget = label != null
				? label.Target
				: gates[0].Next.Next.Operand as Mono.Cecil.Cil.Instruction;
			// The gate must jump past ServerCharacterExecuted, so a false flag skips the native
			// execution.
			if (gateTarget is null || all.IndexOf(gateTarget) <= all.IndexOf(executed[0])) throw new InvalidOperationException("Execution gate target changed.");
		}

		static void Inject(MonoMod.Cil.ILContext il)
		{
			Locate(il.Body, out Mono.Cecil.Cil.Instruction insertion, out Mono.Cecil.Cil.VariableDefinition execution);
			ILCursor cursor = new ILCursor(il);
			// Pushes the component, the DamageInfo argument and the execution local as
			// BeforeDeath's three arguments ahead of the alive check.
			cursor.Goto(insertion); cursor.Emit(OpCodes.Ldarg_0); cursor.Emit(OpCodes.Ldarg_1); cursor.Emit(OpCodes.Ldloc, execution);
			cursor.EmitDelegate<Action<HealthComponent, DamageInfo, bool>>(BeforeDeath);
			Ready = true;
		}

		static void AroundDamage(Action<HealthComponent, DamageInfo> original, HealthComponent health, DamageInfo info)
		{
			GigantamaxSession session = NetworkServer.active && health ? GigantamaxSession.For(health.body, false) : null;
			if (!session || !session.Busy || !session.Owns(health.body)) { original(health, info); return; }
			Frame frame = new Frame { health = health, session = session, generation = session.Generation, hp = health.health, shield = health.shield, barrier = health.barrier }; (frames ??= new Stack<Frame>()).Push(frame);
			try { original(health, info); }
			finally
			{
				// A top frame other than this one means the stack no longer matches call nesting,
				// so the feature is disabled and the stack emptied instead of popping another
				// call's frame.
				if (frames.Count == 0 || frames.Peek() != frame) { Ready = false; GigantamaxAssets.Disable("health context stack corrupted"); frames.Clear(); }
				else frames.Pop();
				// Return begins only when no outer frame for this component remains and the
				// session is the same generation, still owns the body, the body lives, Depleted is
				// set and the phase is still Active.
				if (!frames.Any(f => f.health == health) && session && health && session.Generation == frame.generation && session.Owns(health.body) && health.alive && session.Depleted && session.Phase == GigantamaxPhase.Active) session.BeginReturn();
			}
		}

		static void BeforeDeath(HealthComponent health, DamageInfo info, bool execution)
		{
			if (!Ready || !NetworkServer.active || frames is null || frames.Count == 0) return;
			Frame frame = frames.Peek(); GigantamaxSession session = frame.session;
			if (frame.health != health || !session || session.Generation != frame.generation || !session.Owns(health.body) || !session.Busy) return;
			bool fatal = health.health <= 0f;
			// Execution, DoT, or a fatal hit with void death or the sign bit in either damage type
			// field is left to the game; this frame and every outer frame for the component become
			// special so none rewrite it, and a fatal one invalidates the session.
			if (execution || 0 != (info.damageType & DamageType.DoT) || (fatal && (0 != (info.damageType & DamageType.VoidDeath) || 0 != ((int)info.damageType.damageType & int.MinValue) || 0 != ((int)info.damageType.damageTypeExtended & int.MinValue)))) { frame.special = true; foreach (var outer in frames) if (outer.health == health) outer.special = true; if (fatal) session.Invalidate("native-special-death"); return; }
			if (frame.special) return;
			// Entering or returning restores the entry values, so the hit has no net effect.
			if (session.Phase == GigantamaxPhase.Entering || session.Phase == GigantamaxPhase.Returning) { health.Networkhealth = frame.hp; health.Networkshield = frame.shield; health.Networkbarrier = frame.barrier; return; }
			// Holding health at 0.0001 keeps the alive check passing, and Depleted lets
			// AroundDamage start the return afterwards.
			if (session.Phase == GigantamaxPhase.Active && fatal) { health.Networkhealth = 0.0001f; session.Depleted = true; }
		}

		internal static void Dispose()
		{
			Ready = false;
			wrapper?.Dispose(); wrapper = null;
			ilHook?.Dispose(); ilHook = null;
			frames?.Clear();
		}

		sealed class Frame { internal HealthComponent health; internal GigantamaxSession session; internal uint generation; internal float hp, shield, barrier; internal bool special; }
	}
}
