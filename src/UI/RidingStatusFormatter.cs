/*
 * Builds multi-line rider status text from a snapshot. Each non-blank field adds a line in a fixed
 * order: bonded mount, current ride, current lead, then a temporary-use notice when flagged, then
 * the charge status as given.
 */
using System;
using System.Text;
using Riding.Game;
using Riding.Rules;
using Riding.Settings;

namespace Riding.UI
{
    public static class RidingStatusFormatter
    {
        public static string BuildRiderStatus(RidingStatusSnapshot snapshot)
        {
            StringBuilder builder = new StringBuilder();

            if (!string.IsNullOrWhiteSpace(snapshot.BondedMount))
            {
                builder.AppendLine("已羁绊坐骑：" + snapshot.BondedMount);
            }

            if (!string.IsNullOrWhiteSpace(snapshot.CurrentRide))
            {
                builder.AppendLine("当前骑乘：" + snapshot.CurrentRide);
            }

            if (!string.IsNullOrWhiteSpace(snapshot.CurrentLead))
            {
                builder.AppendLine("当前牵引：" + snapshot.CurrentLead);
            }

            if (snapshot.TemporaryUse)
            {
                builder.AppendLine("临时使用中（主人失去操控能力）");
            }

            if (!string.IsNullOrWhiteSpace(snapshot.ChargeStatus))
            {
                builder.AppendLine(snapshot.ChargeStatus);
            }

            // TrimEnd drops the newline that AppendLine adds after the last line; an empty
            // snapshot yields an empty string.
            return builder.ToString().TrimEnd();
        }
    }

    public readonly record struct RidingStatusSnapshot(string BondedMount, string CurrentRide, string CurrentLead, bool TemporaryUse, string ChargeStatus = null);
}
