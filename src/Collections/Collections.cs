// Collection helpers imported with `using static`; none is needed yet.
namespace AlreTro.Collections
{
    public static class Collections
    {
    }
}
