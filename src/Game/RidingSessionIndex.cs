/*
 * Keeps lookup tables for active ride, lead and recall sessions, so either participant can find
 * its session by pawn. Each session kind has two dictionaries, one keyed by the rider or leader
 * and one keyed by the mount. Register and Unregister update both dictionaries together. Rebuild
 * discards everything and repopulates from the full session lists, while Register and Unregister
 * keep the tables current between rebuilds.
 */
using System.Collections.Generic;
using Verse;

namespace Riding.Game
{
    public sealed class RidingSessionIndex
    {
        private readonly Dictionary<Pawn, RideSession> riderToRide = new();
        private readonly Dictionary<Pawn, RideSession> mountToRide = new();
        private readonly Dictionary<Pawn, LeadSession> leaderToLead = new();
        private readonly Dictionary<Pawn, LeadSession> mountToLead = new();
        private readonly Dictionary<Pawn, RecallSession> riderToRecall = new();
        private readonly Dictionary<Pawn, RecallSession> mountToRecall = new();

        /// <summary>
        /// Null collections count as empty, so passing null for a kind just clears it. Sessions
        /// missing either pawn are skipped. When two sessions share a pawn, the later one in the
        /// sequence wins that key.
        /// </summary>
        public void Rebuild(IEnumerable<RideSession>? rides, IEnumerable<LeadSession>? leads, IEnumerable<RecallSession>? recalls)
        {
            riderToRide.Clear();
            mountToRide.Clear();
            leaderToLead.Clear();
            mountToLead.Clear();
            riderToRecall.Clear();
            mountToRecall.Clear();

            if (rides != null)
            {
                foreach (var ride in rides)
                {
                    if (ride?.Rider == null || ride.Mount == null)
                    {
                        continue;
                    }

                    riderToRide[ride.Rider] = ride;
                    mountToRide[ride.Mount] = ride;
                }
            }

            if (leads != null)
            {
                foreach (var lead in leads)
                {
                    if (lead?.Leader == null || lead.Mount == null)
                    {
                        continue;
                    }

                    leaderToLead[lead.Leader] = lead;
                    mountToLead[lead.Mount] = lead;
                }
            }

            if (recalls != null)
            {
                foreach (var recall in recalls)
                {
                    if (recall?.Rider == null || recall.Mount == null)
                    {
                        continue;
                    }

                    riderToRecall[recall.Rider] = recall;
                    mountToRecall[recall.Mount] = recall;
                }
            }
        }

        public void RegisterRide(RideSession? ride)
        {
            // Half-filled sessions are ignored so both tables stay in step. Registering overwrites
            // any session already stored under either pawn, but it leaves any entry an earlier
            // session made under a different partner pawn in the other table.
            if (ride?.Rider == null || ride.Mount == null)
            {
                return;
            }

            riderToRide[ride.Rider] = ride;
            mountToRide[ride.Mount] = ride;
        }

        public void UnregisterRide(RideSession? ride)
        {
            // Each side is removed on its own, by pawn key. Whatever session is stored under that
            // pawn is removed, even a different instance.
            if (ride?.Rider != null)
            {
                riderToRide.Remove(ride.Rider);
            }

            if (ride?.Mount != null)
            {
                mountToRide.Remove(ride.Mount);
            }
        }

        public void RegisterLead(LeadSession? lead)
        {
            if (lead?.Leader == null || lead.Mount == null)
            {
                return;
            }

            leaderToLead[lead.Leader] = lead;
            mountToLead[lead.Mount] = lead;
        }

        public void UnregisterLead(LeadSession? lead)
        {
            if (lead?.Leader != null)
            {
                leaderToLead.Remove(lead.Leader);
            }

            if (lead?.Mount != null)
            {
                mountToLead.Remove(lead.Mount);
            }
        }

        public void RegisterRecall(RecallSession? recall)
        {
            if (recall?.Rider == null || recall.Mount == null)
            {
                return;
            }

            riderToRecall[recall.Rider] = recall;
            mountToRecall[recall.Mount] = recall;
        }

        public void UnregisterRecall(RecallSession? recall)
        {
            if (recall?.Rider != null)
            {
                riderToRecall.Remove(recall.Rider);
            }

            if (recall?.Mount != null)
            {
                mountToRecall.Remove(recall.Mount);
            }
        }

        public RideSession? GetRideForRider(Pawn? rider)
        {
            // A null pawn returns null instead of reaching TryGetValue, which throws on a null
            // key.
            return rider != null && riderToRide.TryGetValue(rider, out var ride)
                ? ride
                : null;
        }

        public RideSession? GetRideForMount(Pawn? mount)
        {
            return mount != null && mountToRide.TryGetValue(mount, out var ride)
                ? ride
                : null;
        }

        public LeadSession? GetLeadForLeader(Pawn? leader)
        {
            return leader != null && leaderToLead.TryGetValue(leader, out var lead)
                ? lead
                : null;
        }

        public LeadSession? GetLeadForMount(Pawn? mount)
        {
            return mount != null && mountToLead.TryGetValue(mount, out var lead)
                ? lead
                : null;
        }

        public RecallSession? GetRecallForRider(Pawn? rider)
        {
            return rider != null && riderToRecall.TryGetValue(rider, out var recall)
                ? recall
                : null;
        }

        public RecallSession? GetRecallForMount(Pawn? mount)
        {
            return mount != null && mountToRecall.TryGetValue(mount, out var recall)
                ? recall
                : null;
        }
    }
}
