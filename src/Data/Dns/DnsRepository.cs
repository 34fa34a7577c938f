using Microsoft.Extensions.Configuration;
using TorroZo.Common.Kortex.Dns;

namespace TorroZo.Data.Repositories.Kortex.Dns;

/// <summary>Zones (table dns_zones) and their records (table dns_records, each row naming its ZoneId); names match in any case.</summary>
public class DnsRepository(IConfiguration configuration)
    : SqliteRepository<Zone>(configuration, "dns_zones")
{
    private readonly RecordTable _records = new(configuration);

    public async Task<List<Zone>> GetActiveZonesAsync()
        => (await FindAllAsync()).Where(z => z.Status == EntityStatus.Active).ToList();

    public async Task<Zone?> GetZoneByNameAsync(string name)
        => (await QueryAsync("lower(json_extract(data, '$.Name')) = lower($name)", ("$name", name))).FirstOrDefault();

    public Task<List<DnsRecord>> GetRecordsAsync(DbObjectId zoneId, string name, DnsRecordType type)
        => _records.Where(
            "json_extract(data, '$.ZoneId') = $zoneId AND lower(json_extract(data, '$.Name')) = lower($name) AND json_extract(data, '$.Type') = $type",
            ("$zoneId", zoneId.ToString()), ("$name", name), ("$type", type.ToString()));

    public Task<List<DnsRecord>> GetZoneRecordsAsync(DbObjectId zoneId)
        => _records.Where("json_extract(data, '$.ZoneId') = $zoneId", ("$zoneId", zoneId.ToString()));

    /// <summary>Saves the zone, and each record it carries as a row of its own (where lookups read records).</summary>
    public async Task SaveZoneAsync(Zone zone)
    {
        await UpsertAsync(zone.Id, zone);
        foreach (var record in zone.Records ?? []) await _records.Save(record);
    }

    public Task SaveRecordAsync(DnsRecord record) => _records.Save(record);

    public Task DeleteRecordAsync(DbObjectId recordId) => _records.Delete(recordId);

    private class RecordTable(IConfiguration configuration) : SqliteRepository<DnsRecord>(configuration, "dns_records")
    {
        public Task<List<DnsRecord>> Where(string where, params (string Name, object? Value)[] parameters) => QueryAsync(where, parameters);
        public Task Save(DnsRecord record) => UpsertAsync(record.Id, record);
        public Task Delete(DbObjectId id) => RemoveAsync(id);
    }
}
