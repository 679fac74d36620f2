/*
 * Holds the result of probing API resources: one entry per path and HTTP method, with a status, an
 * optional HTTP code and notes, plus whether a write probe ran. Both timestamps default to the UTC
 * time of creation.
 */
using System;
using System.Collections.Generic;

namespace CashMigrator.Domain;

public sealed class ApiCapabilityReport
{
    public DateTime GeneratedAtUtc { get; set; } = DateTime.UtcNow;

    public bool WriteProbeExecuted { get; set; }

    public IReadOnlyList<ApiCapabilityEntry> Entries { get; set; } = Array.Empty<ApiCapabilityEntry>();
}

public sealed class ApiCapabilityEntry
{
    public string ResourcePath { get; set; } = string.Empty;

    public string HttpMethod { get; set; } = string.Empty;

    public ApiCapabilityStatus Status { get; set; }

    public int? HttpStatus { get; set; }

    public string Notes { get; set; } = string.Empty;

    public DateTime ProbedAtUtc { get; set; } = DateTime.UtcNow;
}
