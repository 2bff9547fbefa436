using System.Collections.Generic;
using Mono.Cecil;

namespace AlreTro.Modification
{
    /// <summary>
    /// The driver of the method queue, as seen by a step that finds a method waiting on others.
    /// </summary>
    public interface IModificationPass
    {
        void ReenqueueAfter(MethodDefinition method, IEnumerable<MethodDefinition> dependencies);
        bool CouldBeProcessedFurther(MethodDefinition method);
        bool IsLinkableMethod(MethodDefinition method);
    }
}
