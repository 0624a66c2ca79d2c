/*
 * Declares an internal module-level attribute, allowed once and not inherited, that stores its
 * constructor's integer as Version.
 */
namespace System.Runtime.CompilerServices {
    [global::System.AttributeUsage(global::System.AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
    internal sealed class RefSafetyRulesAttribute(int version) : global::System.Attribute {
        public readonly int Version = version;
    }
}
