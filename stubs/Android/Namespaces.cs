// Stands in for the namespaces Java.Util (Mono.Android) and AndroidX.Core.App (AndroidX.Core): 004 imports them but calls nothing in them; each class below only makes its namespace exist.
namespace Java.Util
{
    internal static class ImportedNamespace
    {
    }
}

namespace AndroidX.Core.App
{
    internal static class ImportedNamespace
    {
    }
}
