/*
 * Abstract node of an evaluated stack tree. Each node holds an instruction, the items that loaded
 * its operands, and the meta and extra instructions attached to it. AllInstructions flattens a
 * node in a fixed order: operand loads, then meta instructions, then the node's own instruction,
 * then extras. Subclasses supply all collections and flags.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Mono.Cecil.Cil;

namespace AlreTro.Modification.Stack
{
	public abstract class StackItem
	{
		readonly MethodBody _body;

		protected StackItem(MethodBody body)
		{
			_body = body;
		}

		public MethodBody Body
		{
			get { return _body; }
		}

		public abstract ReadOnlyCollection<StackItem> Loads { get; }
		public abstract Instruction Item { get; }
		public abstract ReadOnlyCollection<Instruction> LoadInstructions { get; }
		public abstract ReadOnlyCollection<Instruction> MetaInstructions { get; }
		public abstract ReadOnlyCollection<Instruction> ExtraInstructions { get; }
		public abstract bool HasInstruction { get; }
		public abstract bool HasLoads { get; }
		public abstract bool HasMetaInstructions { get; }
		public abstract bool HasExtraInstructions { get; }

		/// <summary>
		/// Each group is read only when its Has flag is true. The yielded order is what checks like
		/// Skip(1) in the inspections rely on, since the first load comes first.
		/// </summary>
		public IEnumerable<Instruction> AllInstructions
		{
			get
			{
				if (HasLoads)
				{
					foreach (var ins in LoadInstructions)
						yield return ins;
				}

				if (HasMetaInstructions)
				{
					foreach (var ins in MetaInstructions)
						yield return ins;
				}

				if (HasInstruction)
				{
					yield return Item;
				}

				if (HasExtraInstructions)
				{
					foreach (var ins in ExtraInstructions)
						yield return ins;
				}
			}
		}

		public abstract int NetStackCount { get; }
		public abstract StackItem SelfOrDuplicated { get; }

		public override string ToString()
		{
			return Item.ToString();
		}
	}
}
