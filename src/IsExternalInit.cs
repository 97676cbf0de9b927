// Lets records and init accessors compile for net472, which lacks this marker type.
namespace System.Runtime.CompilerServices
{
    internal static class IsExternalInit { }
}
