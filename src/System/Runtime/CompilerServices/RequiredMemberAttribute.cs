// ReSharper disable CheckNamespace

namespace System.Runtime.CompilerServices;

/// <summary>Specifies that a type has required members or that a member is required.</summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Field | AttributeTargets.Property,
    AllowMultiple = true, Inherited = false)]
internal sealed class RequiredMemberAttribute : Attribute
{
    /// <summary>
    /// This is matched by the compiler by name, which lets required members build on a framework
    /// lacking this type.
    /// </summary>
    public Type? RequiredContract { get; set; }
}
