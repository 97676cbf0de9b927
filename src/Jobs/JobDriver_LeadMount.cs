/*
 * Job driver that walks the pawn until it touches target A, then starts a lead session with that
 * target if it is a pawn. The job fails if the target despawns or becomes null on the way.
 */
using System.Collections.Generic;
using Verse;
using Verse.AI;
using Riding.Game;

namespace Riding.Jobs;

public sealed class JobDriver_LeadMount : JobDriver
{
    public override bool TryMakePreToilReservations(bool errorOnFailed)
    {
        return true;
    }

    protected override IEnumerable<Toil> MakeNewToils()
    {
        this.FailOnDespawnedOrNull(TargetIndex.A);

        yield return Toils_Goto.GotoThing(TargetIndex.A, PathEndMode.Touch);

        Toil finish = ToilMaker.MakeToil("Riding_BeginLead");
        finish.initAction = delegate
        {
            if (job.GetTarget(TargetIndex.A).Thing is Pawn mount)
            {
                RidingGameComponent.Instance.StartLead(pawn, mount);
            }
        };
        finish.defaultCompleteMode = ToilCompleteMode.Instant;
        yield return finish;
    }
}
