using System;
using System.Collections.Generic;
using Mono.Cecil;
using Mono.Linker;
using Mono.Linker.Steps;

namespace AlreTro.Steps.Rooting
{
    public abstract class BaseRootingStep : IStep
    {
        public abstract void Process(LinkContext context);

        protected void MarkMethods(LinkContext context, IEnumerable<MethodDefinition> methods)
        {
            MarkMethods(context, methods, UnityDependencyInfo.Todo);
        }

        protected void MarkMethods(LinkContext context, IEnumerable<MethodDefinition> methods, in DependencyInfo reason)
        {
            foreach (var method in methods)
            {
                MarkMethod(context, method, in reason);
            }
        }

        protected void MarkFields(LinkContext context, IEnumerable<FieldDefinition> fields)
        {
            MarkFields(context, fields, UnityDependencyInfo.Todo);
        }

        protected void MarkFields(LinkContext context, IEnumerable<FieldDefinition> fields, in DependencyInfo reason)
        {
            foreach (var field in fields)
            {
                MarkField(context, field, in reason);
            }
        }

        protected void MarkProperties(LinkContext context, IEnumerable<PropertyDefinition> properties)
        {
            MarkProperties(context, properties, UnityDependencyInfo.Todo);
        }

        protected void MarkProperties(LinkContext context, IEnumerable<PropertyDefinition> properties, in DependencyInfo reason)
        {
            foreach (var property in properties)
            {
                MarkProperty(context, property, in reason);
            }
        }

        protected static void MarkEvents(LinkContext context, IEnumerable<EventDefinition> events)
        {
            foreach (var ev in events)
            {
                MarkEvent(context, ev);
            }
        }

        protected static void MarkEvents(LinkContext context, IEnumerable<EventDefinition> events, in DependencyInfo reason)
        {
            foreach (var ev in events)
            {
                MarkEvent(context, ev, in reason);
            }
        }

        void MarkField(LinkContext context, FieldDefinition field)
            => MarkField(context, field, UnityDependencyInfo.Todo);

        void MarkField(LinkContext context, FieldDefinition field, in DependencyInfo reason)
        {
            context.Annotations.Mark(field.DeclaringType, UnityDependencyInfo.Todo);
            context.Annotations.Mark(field, in reason);
        }

        protected static void MarkMethod(LinkContext context, MethodDefinition method)
            => MarkMethod(context, method, UnityDependencyInfo.Todo);

        protected static void MarkMethod(LinkContext context, MethodDefinition method, in DependencyInfo reason)
        {
            context.Annotations.Mark(method.DeclaringType, UnityDependencyInfo.Todo);
            context.Annotations.Mark(method, in reason);
            // ForceParse makes the linker parse this method's body, so what it calls and
            // references is marked in turn.
            context.Annotations.SetAction(method, MethodAction.ForceParse);
        }

        /// <summary>
        /// Takes a non-generic ICollection so Cecil's method collections can be passed straight in.
        /// The foreach casts each element to MethodDefinition, so any other element type throws
        /// InvalidCastException.
        /// </summary>
        protected void MarkMethodsIf(LinkContext context, System.Collections.ICollection methods, Func<MethodDefinition, bool> predicate)
        {
            MarkMethodsIf(context, methods, predicate, UnityDependencyInfo.Todo);
        }

        protected void MarkMethodsIf(LinkContext context, System.Collections.ICollection methods, Func<MethodDefinition, bool> predicate, in DependencyInfo reason)
        {
            foreach (MethodDefinition method in methods)
            {
                if (predicate(method))
                {
                    MarkMethod(context, method, in reason);
                }
            }
        }

        void MarkProperty(LinkContext context, PropertyDefinition property)
            => MarkProperty(context, property, UnityDependencyInfo.Todo);

        void MarkProperty(LinkContext context, PropertyDefinition property, in DependencyInfo reason)
        {
            // Either accessor may be null, e.g. a get-only property has no SetMethod. Each
            // accessor present is marked as a method, which also marks the declaring type and sets
            // ForceParse.
            if (property.SetMethod != null)
            {
                MarkMethod(context, property.SetMethod, in reason);
            }

            if (property.GetMethod != null)
            {
                MarkMethod(context, property.GetMethod, in reason);
            }
        }

        protected static void MarkEvent(LinkContext context, EventDefinition evt)
            => MarkEvent(context, evt, UnityDependencyInfo.Todo);

        protected static void MarkEvent(LinkContext context, EventDefinition evt, in DependencyInfo reason)
        {
            context.Annotations.Mark(evt.DeclaringType, UnityDependencyInfo.Todo);
            context.Annotations.Mark(evt, in reason);

            if (evt.AddMethod != null)
            {
                MarkMethod(context, evt.AddMethod);
            }

            if (evt.RemoveMethod != null)
            {
                MarkMethod(context, evt.RemoveMethod);
            }
        }
    }
}
