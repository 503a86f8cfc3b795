/*
 * Immutable record pairing an IisDeploymentMode value with a display name, compared by value.
 */
using Elvofen.Core.Models;

namespace Elvofen.Desktop.ViewModels;

public sealed record IisModeOption(IisDeploymentMode Mode, string Name);
