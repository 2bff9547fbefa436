/*
 * Indexes one method body in a single pass so later code can ask which instructions read or write
 * a given argument, local or field, which instructions branch, which instructions are jumped to
 * and from where, and where locals are touched. InitializeVariantCaches walks every instruction
 * once and fills the public tables. ClearVariantCaches empties them and resets the initialized
 * flag, so code that edits the body must clear and then initialize again before trusting the
 * tables. Queries made before initialization find empty tables and get empty results. Try blocks
 * are computed lazily on first access and are dropped on clear.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Mono.Cecil.Cil;
using AlreTro.Modification;
using AlreTro.Modification.ExceptionHandlers;
using AlreTro.Modification.Extensions;
using Unity.IL2CPP.Common;

namespace AlreTro.Modification
{
	/// <summary>
	/// Aggregates information of a <see cref="MethodBody"/> through all its instructions
	/// </summary>
	public class BodyScan : IContainModificationCaches
	{
		private readonly MethodBody _body;
		/// <summary>
		/// Keyed by the object KeyForLoadOrStore returns (a parameter, variable or field operand);
		/// each list holds the matching store instructions in body order.
		/// </summary>
		public readonly Dictionary<object, List<Instruction>> Writes = new Dictionary<object, List<Instruction>>();
		/// <summary>
		/// Same keys as Writes, but each list holds the instructions that IsLoad accepts, in body
		/// order.
		/// </summary>
		public readonly Dictionary<object, List<Instruction>> Reads = new Dictionary<object, List<Instruction>>();
		/// <summary>
		/// Maps a target instruction to every instruction whose operand points at it; a switch that
		/// lists the same target twice adds itself twice to that target's list.
		/// </summary>
		public readonly Dictionary<Instruction, List<Instruction>> InstructionsTargetted = new Dictionary<Instruction, List<Instruction>>();
		public readonly List<Instruction> Branches = new List<Instruction>();
		public readonly List<Instruction> LocalsUsages = new List<Instruction>();
		private ReadOnlyCollection<TryBlock> _tryBlocks;
		private bool _initialized;
		internal bool Initialized => _initialized;

		public BodyScan(MethodBody body)
		{
			_body = body;
		}
		
		/// <summary>
		/// Ranges in the instructions indicating protected sequences of instructions, such
		/// as in methods with exception handling.
		/// </summary>
		public ReadOnlyCollection<TryBlock> TryBlocks
		{
			get
			{
				// Computed on first read and kept until ClearVariantCaches sets it back to null,
				// so the next read after an edit recomputes it.
				if (_tryBlocks == null)
					_tryBlocks = _body.TryBlocks().AsReadOnly();

				return _tryBlocks;
			}
		}

		public ReadOnlyCollection<Instruction> TargetedBy(Instruction ins)
		{
			if (InstructionsTargetted.TryGetValue(ins, out List<Instruction> list))
				return list.AsReadOnly();
			// An instruction nobody jumps to gets a new empty collection, never null.
			return new Instruction[0].AsReadOnly();
		}

		/// <summary>
		/// Determine whether an instruction is a branch target
		/// </summary>
		/// <param name="ins">The instruction that we want to know if it's targetted</param>
		/// <returns>true if the instruction is targetted</returns>
		public bool IsTargeted(Instruction ins) => InstructionsTargetted.ContainsKey(ins);

		/// <summary>
		/// Returns the live list stored in the table, so changes to it change the scan; an
		/// instruction with no key, or with no recorded writes, gets a new empty list that is not
		/// stored.
		/// </summary>
		public List<Instruction> WritesFor(Instruction ins) => GetTableListValue(KeyForLoadOrStore(ins), Writes);
		public List<Instruction> ReadsFor(Instruction ins) => GetTableListValue(KeyForLoadOrStore(ins), Reads);

		private List<TValue> GetTableListValue<TKey, TValue>(TKey key, Dictionary<TKey, List<TValue>> table)
		{
			if (key != null && table.TryGetValue(key, out List<TValue> instructions))
				return instructions;
			return new List<TValue>();
		}

		private void PopulateLocalsUsages(Instruction ins)
		{
			if (ins.IsLoadOrStoreLocal())
				LocalsUsages.Add(ins);
		}

		private void PopulateBranches(Instruction ins)
		{
			if (ins.IsBranch())
				Branches.Add(ins);
		}

		private void PopulateBranchTargets(Instruction ins)
		{
			// A switch carries an array of targets; every other jump carries one target
			// instruction.
			if (ins.Operand is Instruction single)
				AddInstructionsTargetted(ins, single);
			else if (ins.Operand is Instruction[] many)
			{
				foreach (var target in many)
					AddInstructionsTargetted(ins, target);
			}
		}

		private void AddInstructionsTargetted(Instruction ins, Instruction target)
		{
			// Creates the list the first time a target is seen, then appends the source on every
			// visit.
			if (!InstructionsTargetted.TryGetValue(target, out List<Instruction> instructions))
				InstructionsTargetted[target] = instructions = new List<Instruction>();

			instructions.Add(ins);
		}

		private void PopulateReadsAndWrites(Instruction ins)
		{
			// Load and store are tested separately, so an instruction that both checks accept is
			// recorded in both tables under one key.
			object key = KeyForLoadOrStore(ins);
			if (key != null && ins.IsLoad())
			{
				if (!Reads.TryGetValue(key, out List<Instruction> reads))
					Reads[key] = reads = new List<Instruction>();

				reads.Add(ins);
			}

			if (key != null && ins.IsStore())
			{
				if (!Writes.TryGetValue(key, out List<Instruction> writes))
					Writes[key] = writes = new List<Instruction>();

				writes.Add(ins);
			}
		}

		/// <summary>
		/// Maps stores as well as loads, so reads and writes of one variable share a key.
		/// </summary>
		private object KeyForLoadOrStore(Instruction ins)
		{
			// Long forms carry the parameter, variable or field as operand; short forms carry
			// none, so it is looked up by index. In an instance method ldarg.0 is the hidden this,
			// which shifts the others: ldarg.1 maps to Parameters[0] there, while in a static
			// method it maps to Parameters[1]. Opcodes not listed here return null and are left
			// out of Reads and Writes.
			switch (ins.OpCode.Code)
			{
					case Code.Ldarga:
					case Code.Ldarga_S:
					case Code.Ldarg:
					case Code.Ldarg_S:
					case Code.Starg:
					case Code.Starg_S:
						return ins.Operand;
					case Code.Ldarg_0:
						return _body.Method.HasThis ? _body.ThisParameter : _body.Method.Parameters[0];
					case Code.Ldarg_1:
						return _body.Method.HasThis ? _body.Method.Parameters[0] : _body.Method.Parameters[1];
					case Code.Ldarg_2:
						return _body.Method.HasThis ? _body.Method.Parameters[1] : _body.Method.Parameters[2];
					case Code.Ldarg_3:
						return _body.Method.HasThis ? _body.Method.Parameters[2] : _body.Method.Parameters[3];

					case Code.Ldloca:
					case Code.Ldloca_S:
					case Code.Ldloc:
					case Code.Ldloc_S:
					case Code.Stloc:
					case Code.Stloc_S:
						return ins.Operand;
					case Code.Ldloc_0:
						return _body.Variables[0];
					case Code.Ldloc_1:
						return _body.Variables[1];
					case Code.Ldloc_2:
						return _body.Variables[2];
					case Code.Ldloc_3:
						return _body.Variables[3];

					case Code.Stloc_0:
						return _body.Variables[0];
					case Code.Stloc_1:
						return _body.Variables[1];
					case Code.Stloc_2:
						return _body.Variables[2];
					case Code.Stloc_3:
						return _body.Variables[3];

					case Code.Ldfld:
					case Code.Ldflda:
					case Code.Stfld:
						return ins.Operand;
			}

			return null;
		}

		void IContainModificationCaches.InitializeInvariantCaches()
		{
		}

		void IContainModificationCaches.InitializeVariantCaches()
		{
			// Each populate step looks only at the current instruction, so their order within the
			// loop does not change the results.
			foreach (Instruction ins in _body.Instructions)
			{
				PopulateReadsAndWrites(ins);
				PopulateBranches(ins);
				PopulateBranchTargets(ins);
				PopulateLocalsUsages(ins);
			}

			_initialized = true;
		}

		void IContainModificationCaches.ClearVariantCaches()
		{
			Writes.Clear();
			Reads.Clear();
			InstructionsTargetted.Clear();
			Branches.Clear();
			LocalsUsages.Clear();
			// Try blocks are dropped with the rest so they are rebuilt from the body as it is
			// after any edit.
			_tryBlocks = null;
			_initialized = false;
		}
	}
}
