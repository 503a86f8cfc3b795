namespace Elvofen.Desktop.ViewModels;

/// <summary>
/// One certificate authority as the Accounts tab offers it; Id "custom" stands for a directory URL
/// the user types.
/// </summary>
public sealed record CaOption(string Id, string Name, bool HasStaging, bool RequiresEab);
