/*
 * Scans every engine module's assembly, its main module and each type defined in it, along with
 * each type's fields, properties, events and methods. Every item carrying the required-by-native
 * marker is registered against its module in the stripping annotations. Process walks all modules
 * from the context, while the public static ProcessEngineModule lets the same scan run for a
 * single module with a given context.
 */
using Unity.Cecil.Awesome;
using AlreTro.EngineStripping;
using Mono.Cecil;
using AlreTro.Steps;

namespace AlreTro.Steps
{
    public class EngineStrippingAnnotationStep : BaseUnityStep
    {
        protected override void Process()
        {
            foreach (var module in Context.EngineStripping.GetModules())
            {
                ProcessEngineModule(Context, module);
            }
        }

        public static void ProcessEngineModule(UnityLinkContext context, EngineModule module)
        {
            // The assembly and its main module are checked separately because attributes can sit
            // on either one.
            RecordIfHasRequiredByNative(context, module, module.Assembly);
            RecordIfHasRequiredByNative(context, module, module.Assembly.MainModule);

            foreach (TypeDefinition type in module.Assembly.AllDefinedTypes())
            {
                ProcessType(context, module, type);
            }
        }

        private static void ProcessType(UnityLinkContext context, EngineModule module, TypeDefinition type)
        {
            RecordIfHasRequiredByNative(context, module, type);
            foreach (FieldDefinition field in type.Fields)
                RecordIfHasRequiredByNative(context, module, field);

            foreach (PropertyDefinition property in type.Properties)
                RecordIfHasRequiredByNative(context, module, property);

            foreach (EventDefinition eventDef in type.Events)
                RecordIfHasRequiredByNative(context, module, eventDef);

            foreach (MethodDefinition method in type.Methods)
                RecordIfHasRequiredByNative(context, module, method);
        }

        static void RecordIfHasRequiredByNative(UnityLinkContext context, EngineModule module, ICustomAttributeProvider provider)
        {
            // Items without the marker are skipped, so a module with none registers nothing here.
            if (provider.HasRequiredByNative())
            {
                context.Annotations.EngineStripping.RegisterRequiredByNative(module, provider);
            }
        }
    }
}
