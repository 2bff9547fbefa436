// What a link.xml asks for a method it stubs; UnityAnnotationStore merges requests towards None.
namespace AlreTro
{
    public enum StubAction
    {
        None,
        IfNotUsed,
        Force
    }
}
