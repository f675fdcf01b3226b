using BrileRel.Sim.Entities;
using BrileRel.Sim.Maps;

namespace BrileRel.Sim.People
{
    /// <summary>A behaviour whose humanoid can stand in a queue.</summary>
    internal interface IQueueMember
    {
        /// <summary>Sends the humanoid to a place in a queue, facing the given tile.</summary>
        void TakeQueuePlace(Simulation simulation, Humanoid humanoid, TilePosition tile, TilePosition face);

        /// <summary>True while the humanoid is standing in a queue.</summary>
        bool IsStandingInQueue(Humanoid humanoid);
    }
}
