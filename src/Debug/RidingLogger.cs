/*
 * Builds and writes single-line debug log entries for riding events and movement, each gated by
 * its own settings flag, and decides when periodic movement logging is due.
 */
using Verse;

namespace Riding.Debug
{
    public static class RidingLogger
    {
        private const int DraftedLogIntervalTicks = 120;
        private const int UndraftedLogIntervalTicks = 30;

        /// <summary>
        /// Missing names, state or reason print as "-", so the key=value layout stays fixed. The
        /// labels are in Chinese.
        /// </summary>
        public static string Format(string eventName, string? riderName, string? mountName, string? state, string? reason = null)
        {
            return $"[骑乘] 事件={eventName} 骑手={riderName ?? "-"} 坐骑={mountName ?? "-"} 状态={state ?? "-"} 原因={reason ?? "-"}";
        }

        public static string FormatMovement(
            string eventName,
            string? riderName,
            string? mountName,
            string? state,
            string? reason,
            RidingMovementDebugSnapshot snapshot)
        {
            return Format(eventName, riderName, mountName, state, reason) +
                   $" 骑手Job={snapshot.RiderJob} 坐骑Job={snapshot.MountJob} " +
                   $"骑手移动={snapshot.RiderMoving} 坐骑移动={snapshot.MountMoving} " +
                   $"骑手目的地={snapshot.RiderDestination} 坐骑目的地={snapshot.MountDestination} " +
                   $"骑手位置={snapshot.RiderPosition} 坐骑位置={snapshot.MountPosition} " +
                   $"骑手下一格={snapshot.RiderNextCell} 坐骑下一格={snapshot.MountNextCell} " +
                   $"骑手朝向={snapshot.RiderRotation} 坐骑朝向={snapshot.MountRotation}";
        }

        /// <summary>
        /// Disabled logging overrides everything, and a divergence logs at once. Otherwise the gap
        /// since the last logged tick must reach the interval. Example: a drafted rider last logged
        /// at tick 1000 is skipped at tick 1100 (gap 100 &lt; 120) and logs at 1120. An undrafted
        /// rider already logs at 1030.
        /// </summary>
        public static bool ShouldLogRideMovement(bool debugEnabled, int currentTick, int lastLoggedTick, bool riderDrafted, bool hasDivergence)
        {
            if (!debugEnabled)
            {
                return false;
            }

            if (hasDivergence)
            {
                return true;
            }

            // Undrafted riders are sampled four times as often as drafted ones: every 30 ticks
            // against 120.
            var throttleInterval = riderDrafted ? DraftedLogIntervalTicks : UndraftedLogIntervalTicks;
            return currentTick - lastLoggedTick >= throttleInterval;
        }

        public static void Message(string eventName, string? riderName, string? mountName, string? state, string? reason = null)
        {
            if (!RidingMod.Settings.Data.EnableDebugLogging)
            {
                return;
            }

            Log.Message(Format(eventName, riderName, mountName, state, reason));
        }

        /// <summary>
        /// Uses the separate movement flag, so movement output can be enabled without the general
        /// event messages.
        /// </summary>
        public static void Movement(string eventName, string? riderName, string? mountName, string? state, string? reason, RidingMovementDebugSnapshot snapshot)
        {
            if (!RidingMod.Settings.Data.EnableMovementDebugLogging)
            {
                return;
            }

            Log.Message(FormatMovement(eventName, riderName, mountName, state, reason, snapshot));
        }
    }

    /// <summary>
    /// Every field is a preformatted string except the two moving flags, so the formatter only
    /// concatenates them.
    /// </summary>
    public readonly record struct RidingMovementDebugSnapshot(
        string RiderJob,
        string MountJob,
        bool RiderMoving,
        bool MountMoving,
        string RiderDestination,
        string MountDestination,
        string RiderPosition,
        string MountPosition,
        string RiderNextCell,
        string MountNextCell,
        string RiderRotation,
        string MountRotation);
}
