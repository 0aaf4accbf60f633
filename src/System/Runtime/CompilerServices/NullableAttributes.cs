// ReSharper disable CheckNamespace

namespace System.Runtime.CompilerServices;

/// <summary>
///     Indicates the nullability of a type reference.
/// </summary>
[AttributeUsage(
    AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event |
    AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.GenericParameter,
    AllowMultiple = false, Inherited = false)]
internal sealed partial class NullableAttribute : Attribute
{
    /// <summary>
    /// The flags of the type reference: 0 oblivious, 1 not annotated, 2 annotated.
    /// </summary>
    public readonly byte[] NullableFlags;

    /// <summary>
    /// A single flag applies to the whole type reference.
    /// </summary>
    public NullableAttribute(byte flag) => this.NullableFlags = [flag];

    /// <summary>
    /// The array holds one flag per type in the reference, in order, for generic and array types.
    /// </summary>
    public NullableAttribute(byte[] flag) => this.NullableFlags = flag;
}

/// <summary>
///     Indicates the default nullability of type references within a piece of code.
/// </summary>
[AttributeUsage(
    AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Interface |
    AttributeTargets.Delegate, AllowMultiple = false, Inherited = false)]
internal sealed partial class NullableContextAttribute : Attribute
{
    /// <summary>
    /// The flag that applies to the references in this piece of code.
    /// </summary>
    public readonly byte Flag;

    /// <summary>
    /// This is the default flag for references that carry no NullableAttribute of their own.
    /// </summary>
    public NullableContextAttribute(byte flag) => this.Flag = flag;
}

/// <summary>
///     Indicates the version of the ref safety rules used by a module.
/// </summary>
[AttributeUsage(AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
internal sealed partial class RefSafetyRulesAttribute : Attribute
{
    /// <summary>
    /// The version of the ref safety rules that the module was compiled with.
    /// </summary>
    public readonly int Version;

    /// <summary>
    /// The compiler emits this on the module to record which ref safety rules were applied.
    /// </summary>
    public RefSafetyRulesAttribute(int version) => this.Version = version;
}
