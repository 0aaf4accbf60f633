// ReSharper disable CheckNamespace

namespace Microsoft.CodeAnalysis;

/// <summary>
///     Indicates that a top-level declared type is embedded into the current assembly.
/// </summary>
internal sealed class EmbeddedAttribute : Attribute;
