/*
 * Job driver that ends the pawn's ride in one toil, passing EndRide the flag to place the rider
 * near the mount; it reserves nothing beforehand.
 */
using System.Collections.Generic;
using Verse.AI;
using Riding.Game;

namespace Riding.Jobs;

public sealed class JobDriver_Dismount : JobDriver
{
    public override bool TryMakePreToilReservations(bool errorOnFailed)
    {
        return true;
    }

    protected override IEnumerable<Toil> MakeNewToils()
    {
        yield return Toils_General.Do(delegate
        {
            RidingGameComponent.Instance.EndRide(pawn, placeRiderNearMount: true);
        });
    }
}
