/*
 * Declares an internal assembly-level attribute that takes an assembly name and may be applied
 * more than once.
 */
using System;

namespace System.Runtime.CompilerServices {
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    internal sealed class IgnoresAccessChecksToAttribute(string assemblyName) : Attribute;
}
