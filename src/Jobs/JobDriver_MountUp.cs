/*
 * Sends a pawn to touch a target mount and, on arrival, starts a ride if RidingRuntime allows it,
 * then ends any lead the pawn held with following restored. The job fails if the target despawns,
 * and a target that is not a pawn lets the job end without riding.
 */
using System.Collections.Generic;
using Riding.Game;
using Verse;
using Verse.AI;

namespace Riding.Jobs
{
    public sealed class JobDriver_MountUp : JobDriver
    {
        public override bool TryMakePreToilReservations(bool errorOnFailed)
        {
            return true;
        }

        protected override IEnumerable<Toil> MakeNewToils()
        {
            this.FailOnDespawnedOrNull(TargetIndex.A);
            yield return Toils_Goto.GotoThing(TargetIndex.A, PathEndMode.Touch);
            yield return Toils_General.Do(delegate
            {
                var mount = job.GetTarget(TargetIndex.A).Thing as Pawn;
                if (mount == null)
                {
                    return;
                }

                if (!RidingRuntime.CanUseMount(pawn, mount, out var errorKey))
                {
                    EndJobWith(JobCondition.Incompletable);
                    return;
                }

                RidingGameComponent.Instance.StartRide(pawn, mount);
                RidingGameComponent.Instance.EndLead(pawn, stopMountJob: true);
            });
        }
    }

}
