/*
 * Result of resolving one query, echoing its id, name and type, plus a response code, an
 * authoritative flag, a TTL and the answer records.
 */
using TorroZo.Common.Kortex.Dns;

namespace TorroZo.Services.Kortex.Dns;

public class DnsQueryResponse
{
    public ushort Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public DnsRecordType Type { get; set; }
    public List<DnsResponseRecord> Records { get; set; } = new();
    public DnsResponseCode ResponseCode { get; set; }
    public bool IsAuthoritative { get; set; }
    /// <summary>
    /// Response-level TTL, taken from the first answer record or from the zone default.
    /// </summary>
    public int Ttl { get; set; }
}

/// <summary>
/// One answer record, copied field by field from a stored DNS record.
/// </summary>
public class DnsResponseRecord
{
    public string Name { get; set; } = string.Empty;
    public DnsRecordType Type { get; set; }
    public string Value { get; set; } = string.Empty;
    public int Ttl { get; set; }
    public int Priority { get; set; }
}
