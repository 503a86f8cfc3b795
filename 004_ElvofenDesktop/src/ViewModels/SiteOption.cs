/*
 * Immutable record pairing a numeric Id with display text; equality compares both fields.
 */
namespace Elvofen.Desktop.ViewModels;

public sealed record SiteOption(long Id, string Display);
