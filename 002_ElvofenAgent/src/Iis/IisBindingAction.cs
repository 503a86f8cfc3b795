namespace Elvofen.Agent.Iis;

/// <summary>
/// One binding change. The planner decides the changes; IIS code makes
/// them; tests check the plan on fake sites without starting IIS.
/// </summary>
public abstract record IisBindingAction(long SiteId, string SiteName);

/// <summary>Swap the certificate on an existing binding.</summary>
public sealed record UpdateBindingAction(
    long SiteId,
    string SiteName,
    string BindingInformation,
    string Reason) : IisBindingAction(SiteId, SiteName);

/// <summary>Add a new binding, such as `*:443:host`.</summary>
public sealed record AddBindingAction(
    long SiteId,
    string SiteName,
    string BindingInformation,
    string Host) : IisBindingAction(SiteId, SiteName);

/// <summary>
/// An empty action list with warnings means nothing changes, but the user should be told why.
/// </summary>
public sealed record IisBindingPlan(
    IReadOnlyList<IisBindingAction> Actions,
    IReadOnlyList<string> Warnings);
