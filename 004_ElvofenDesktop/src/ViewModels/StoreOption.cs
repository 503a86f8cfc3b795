/*
 * Immutable record of a name, display text and optional Hint that defaults to null.
 */
namespace Elvofen.Desktop.ViewModels;

public sealed record StoreOption(string Name, string Display, string? Hint = null);
