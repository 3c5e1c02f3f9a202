/*
 * Supplies EmbeddedAttribute and RefSafetyRulesAttribute, attribute types the C# compiler refers
 * to by full name; RefSafetyRulesAttribute stores the version passed to its constructor in
 * Version.
 */
namespace Microsoft.CodeAnalysis // For EmbeddedAttribute
{
    sealed class EmbeddedAttribute : System.Attribute
    {
    }
}

namespace System.Runtime.CompilerServices // For RefSafetyRulesAttribute
{
    [AttributeUsage(AttributeTargets.Module, Inherited = false, AllowMultiple = false)]
    sealed partial class RefSafetyRulesAttribute : Attribute
    {
        public readonly int Version;
        public RefSafetyRulesAttribute(int version) => Version = version;
    }
}
