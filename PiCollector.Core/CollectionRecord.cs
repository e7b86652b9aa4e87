/*
 * Holds the data of one collection run as an immutable record, the exception a failed step throws,
 * and the id and trigger time of a one-off test. A new record starts as running, with a fresh id,
 * the current UTC start time and sync status local_only; later changes are made as copies through
 * with expressions.
 */
namespace PiCollector.Core;

/// <summary>
/// 一次采集的记录。
/// </summary>
public sealed record CollectionRecord
{
    public int SchemaVersion { get; init; } = 1;
    /// <summary>
    /// The N format gives 32 hex digits with no hyphens.
    /// </summary>
    public string RecordId { get; init; } = Guid.NewGuid().ToString("N");
    public required string DeviceId { get; init; }
    public required string DeviceCode { get; init; }
    public required string DeviceName { get; init; }
    public required string Trigger { get; init; }
    public DateTimeOffset? ScheduledFor { get; init; }
    public DateTimeOffset StartedAt { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? CompletedAt { get; init; }
    public string? Nickname { get; init; }
    public string? RawNickname { get; init; }
    public string? AccountAnchor { get; init; }
    public string? NameSource { get; init; }
    public decimal? NodeReward { get; init; }
    public int? OutgoingConnections { get; init; }
    public int? IncomingConnections { get; init; }
    public string Status { get; init; } = "running";
    public string? SignInCode { get; init; }
    public string? ErrorCode { get; init; }
    public string? ErrorMessage { get; init; }
    public string SyncStatus { get; init; } = "local_only";
}

/// <summary>
/// Carries a short error code and an optional sign-in code beside the message; OcrReader throws it
/// with code model_missing.
/// </summary>
public sealed class CollectionException(string code, string message, string? signInCode = null)
    : Exception(message)
{
    public string Code { get; } = code;
    public string? SignInCode { get; } = signInCode;
}

/// <summary>
/// 临时测试的标识与触发时间。
/// </summary>
public sealed record OneTimeTest(string Id, DateTimeOffset At);
