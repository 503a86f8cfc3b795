using CommunityToolkit.Mvvm.ComponentModel;
using Elvofen.Core.Models;

namespace Elvofen.Desktop.ViewModels;

/// <summary>One creatable kind, as the deployments page's toolbar buttons see it.</summary>
public sealed record DeploymentTaskKindOption(
    DeploymentTaskKind Kind,
    string Name,
    string Description,
    string Icon);
