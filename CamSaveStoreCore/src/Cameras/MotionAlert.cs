/*
 * Immutable record of a motion alert: id, Uid, time and optional snapshot bytes.
 */
namespace CamSaveStore.Core.Cameras;

public sealed record MotionAlert(long Id, string Uid, DateTimeOffset At, byte[]? Snapshot);
