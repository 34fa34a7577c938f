/*
 * Names the configuration change messages: one created, one updated and one deleted value for each
 * of proxy, DNS, CDN and load-balancing entities, twelve in all.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using TorroZo.Common.Kortex.Cdn;
using TorroZo.Common.Kortex.Dns;
using TorroZo.Common.Kortex.Proxy;
using TorroZo.Services.Kortex.Configuration;

namespace TorroZo.Services.Kortex.MessageQueue;

/// <summary>
/// Message types for configuration updates
/// </summary>
public enum ConfigurationUpdateType
{
    ProxyCreated,
    ProxyUpdated,
    ProxyDeleted,
    DnsCreated,
    DnsUpdated,
    DnsDeleted,
    CdnCreated,
    CdnUpdated,
    CdnDeleted,
    LoadBalancingCreated,
    LoadBalancingUpdated,
    LoadBalancingDeleted
}
