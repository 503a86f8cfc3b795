/*
 * Immutable record grouping one deployment's inputs: both certificates, optional previous
 * thumbprint and PFX path, an unprotect delegate and a log.
 */
using Elvofen.Acme;
using Elvofen.Core.Models;

namespace Elvofen.Agent.Services;

public sealed record DeploymentContext(
    ManagedCertificate Certificate,
    IssuedCertificate Issued,
    string? PreviousThumbprint,
    string? AgentPfxPath,
    Func<string, string> Unprotect,
    AcmeLog Log);
