/*
 * Pairs a run status with its local run record.
 */
using MiriTo.Sync.Core.Store;
using MiriTo.Sync.Core.Storage;

namespace MiriTo.Sync.Core;

public sealed class PublishResult
{
    public required RunStatus Status { get; init; }
    public required LocalRun Local { get; init; }
}
