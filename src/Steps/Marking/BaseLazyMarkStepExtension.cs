/*
 * Defers marking work: each overridden mark call wraps its target and the base implementation in a
 * queued action instead of marking at once. DoAdditionalProcessing later runs the queue in
 * first-in, first-out order, but only when the subclass's ShouldProcessQueue is true; otherwise
 * the actions stay queued for a later call. Subclasses can add their own deferred work through the
 * generic Enqueue, and it shares the same order with the overrides' actions.
 */
using System.Collections.Generic;
using Mono.Cecil;
using AlreTro.Api;
using Mono.Cecil.Cil;
using Mono.Linker;
using Mono.Linker.Steps;

namespace AlreTro.Steps.Marking
{
	public abstract class BaseLazyMarkStepExtension : BaseMarkStepExtension
	{
		/// <summary>
		/// Pending deferred marks, kept in the order their Mark overrides or Enqueue calls
		/// happened.
		/// </summary>
		private readonly Queue<ILazyMarkAction> _lazyMarkActions = new Queue<ILazyMarkAction>();
		private readonly IMarkStepCallbacks _callbacks;

		protected BaseLazyMarkStepExtension(IMarkStepCallbacks callbacks) : base(callbacks)
		{
			_callbacks = callbacks;
		}

		/// <summary>
		/// Returns the same callbacks object handed to the base constructor, so subclasses can
		/// reach it directly rather than through the deferred overrides.
		/// </summary>
		protected IMarkStepCallbacks Immediate => _callbacks;

		public override void DoAdditionalProcessing()
		{
			// With an empty queue the method returns before ShouldProcessQueue is even read.
			if (_lazyMarkActions.Count == 0)
			{
				return;
			}

			// When the subclass says not yet, nothing is dequeued, so every pending action
			// survives until a later call.
			if (!ShouldProcessQueue)
			{
				return;
			}

			// Count is rechecked on every turn, so any action queued while others run is also
			// drained before this call returns.
			while (_lazyMarkActions.Count > 0)
			{
				_lazyMarkActions.Dequeue().Invoke();
			}
		}

		protected abstract bool ShouldProcessQueue { get; }

		protected override void MarkCustomAttribute(CustomAttribute attribute, in DependencyInfo reason, IMemberDefinition source)
		{
			// A lambda cannot capture an in parameter, so the reason is copied to a local that the
			// deferred call reads when it finally runs; the same pattern is used in each override
			// below.
			var copy = reason;
			Enqueue(attribute, a => base.MarkCustomAttribute(a, in copy, source));
		}

		protected override void MarkMethod(MethodReference method, in DependencyInfo reason, IMemberDefinition sourceLocationMember)
		{
			var copy = reason;
			Enqueue(method, m => base.MarkMethod(m, in copy, sourceLocationMember));
		}

		protected override void MarkMethods(TypeDefinition type, in DependencyInfo reason, IMemberDefinition sourceLocationMember)
		{
			var copy = reason;
			Enqueue(type, t => base.MarkMethods(t, in copy, sourceLocationMember));
		}

		protected override void MarkEvent(EventDefinition @event, in DependencyInfo reason)
		{
			var copy = reason;
			Enqueue(@event, e => base.MarkEvent(e, in copy));
		}

		protected override void MarkType(TypeReference type, in DependencyInfo reason, IMemberDefinition sourceLocationMember)
		{
			var copy = reason;
			Enqueue(type, t => base.MarkType(t, in copy, sourceLocationMember));
		}

		protected override void MarkDefaultConstructor(TypeDefinition type, in DependencyInfo reason, IMemberDefinition sourceLocationMember)
		{
			var copy = reason;
			Enqueue(type, t => base.MarkDefaultConstructor(t, in copy, sourceLocationMember));
		}

		protected override void MarkInterfaceImplementation(InterfaceImplementation interfaceImplementation, TypeDefinition type)
		{
			Enqueue(interfaceImplementation, iface => base.MarkInterfaceImplementation(iface, type));
		}

		protected override void MarkField(FieldReference reference, in DependencyInfo reason)
		{
			var copy = reason;
			Enqueue(reference, f => base.MarkField(f, in copy));
		}

		/// <summary>
		/// A bool result must be returned at call time, which a deferred mark cannot supply, so
		/// this override always throws instead of enqueueing.
		/// </summary>
		protected override bool MarkFields(TypeDefinition type, bool includeStatic, in DependencyInfo reason)
		{
			throw new System.NotSupportedException("The return value would make this hard to support.  Hopefully it's never needed.  If it is we could probably switch to a void return");
		}

		protected override void MarkMethodIfNotNull(MethodReference method, in DependencyInfo reason, IMemberDefinition sourceLocationMember)
		{
			var copy = reason;
			Enqueue(method, m => base.MarkMethodIfNotNull(m, in copy, sourceLocationMember));
		}

		protected override void MarkMethodBody(MethodBody body)
		{
			// With no reason to copy, the base method group is queued directly.
			Enqueue(body, base.MarkMethodBody);
		}

		protected override void MarkProperty(PropertyDefinition prop, in DependencyInfo reason)
		{
			var copy = reason;
			Enqueue(prop, p => base.MarkProperty(p, in copy));
		}

		protected override void MarkRequirementsForInstantiatedTypes(TypeDefinition type)
		{
			Enqueue(type, base.MarkRequirementsForInstantiatedTypes);
		}

		protected override void MarkIndirectlyCalledMethod(MethodDefinition method, in DependencyInfo reason, IMemberDefinition sourceLocationMember)
		{
			var copy = reason;
			Enqueue(method, m => base.MarkIndirectlyCalledMethod(m, in copy, sourceLocationMember));
		}

		/// <summary>
		/// Custom attributes get their own overload, but it builds the same kind of action as the
		/// generic Enqueue.
		/// </summary>
		private void Enqueue(CustomAttribute objectToMark, System.Action<CustomAttribute> markAction)
		{
			_lazyMarkActions.Enqueue(new LazyMarkAction<CustomAttribute>(objectToMark, markAction));
		}
		
		protected void Enqueue<TObject>(TObject objectToMark, System.Action<TObject> markAction)
		{
			_lazyMarkActions.Enqueue(new LazyMarkAction<TObject>(objectToMark, markAction));
		}

		private interface ILazyMarkAction
		{
			void Invoke();
		}

		/// <summary>
		/// Pairs a target with its typed action so it can sit in the non-generic queue; the
		/// debugger shows the target.
		/// </summary>
		[System.Diagnostics.DebuggerDisplay("{_objectToMark}")]
		private class LazyMarkAction<TObject> : ILazyMarkAction
		{
			private readonly TObject _objectToMark;
			public readonly System.Action<TObject> _markAction;

			public LazyMarkAction(TObject objectToMark, System.Action<TObject> markAction)
			{
				_objectToMark = objectToMark;
				_markAction = markAction;
			}

			public void Invoke()
			{
				_markAction(_objectToMark);
			}
		}
	}
}
