/*
 * Describes the Azure DNS provider type and builds Azure DNS provider instances from user-entered
 * settings. The constructor fixes the definition: six fields, with only the client secret marked
 * secret and only the zone optional. Create reads those same keys from a settings dictionary
 * through DnsValues.Required or DnsValues.Optional. It then passes them, with a named HTTP client
 * from the injected factory, to a new AzureDnsProvider.
 */
using System.Collections.Generic;
using System.Net.Http;
using Elvofen.Core.Models;

namespace Elvofen.Agent.Dns;

/// <summary>Azure DNS, authenticating with a service principal.</summary>
public sealed class AzureDnsProviderType : IDnsProviderType
{
    private readonly IHttpClientFactory httpFactory;

    public AzureDnsProviderType(IHttpClientFactory httpFactory)
    {
        this.httpFactory = httpFactory;
        Definition = new DnsProviderDefinition(
            "azure", "Azure DNS",
            "Uses a service principal (app registration) with the 'DNS Zone Contributor' role on the zone or resource group.",
            [
                new DnsProviderField("tenantId", "Tenant ID"),
                new DnsProviderField("clientId", "Client (application) ID"),
                new DnsProviderField("clientSecret", "Client secret", IsSecret: true),
                new DnsProviderField("subscriptionId", "Subscription ID"),
                new DnsProviderField("resourceGroup", "Resource group"),
                new DnsProviderField("zone", "Zone name", IsRequired: false, Help: "Optional. If empty, the longest matching zone in the resource group is used.")
            ]);
    }

    public DnsProviderDefinition Definition { get; }

    /// <summary>
    /// Each call takes a client named "AzureDnsProvider" from the factory. The dictionary keys must
    /// match the field names declared in Definition, so renaming a field requires changing both
    /// places.
    /// </summary>
    public IDnsProvider Create(IReadOnlyDictionary<string, string> values) => new AzureDnsProvider(
        httpFactory.CreateClient("AzureDnsProvider"),
        DnsValues.Required(values, "tenantId"),
        DnsValues.Required(values, "clientId"),
        DnsValues.Required(values, "clientSecret"),
        DnsValues.Required(values, "subscriptionId"),
        DnsValues.Required(values, "resourceGroup"),
        DnsValues.Optional(values, "zone"));
}
