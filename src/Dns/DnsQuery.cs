/*
 * Plain carrier of a DNS question: transaction id, queried name, record type and the raw query
 * bytes.
 */
using TorroZo.Common.Kortex.Dns;

namespace TorroZo.Services.Kortex.Dns;

public class DnsQuery
{
    public ushort Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public DnsRecordType Type { get; set; }
    public byte[] RawQuery { get; set; } = Array.Empty<byte>();
}
