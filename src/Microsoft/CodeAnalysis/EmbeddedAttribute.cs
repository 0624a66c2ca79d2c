/*
 * Declares an internal, memberless attribute named EmbeddedAttribute in the Microsoft.CodeAnalysis
 * namespace.
 */
namespace Microsoft.CodeAnalysis {
    internal sealed class EmbeddedAttribute : System.Attribute { }
}
