/*
 * Ordered Baby, Child, Adult, so the integer values rise with age.
 */
namespace Riding.World
{
    public enum DevelopmentalStageProxy
    {
        Baby,
        Child,
        Adult
    }
}
