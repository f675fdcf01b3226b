using BrileRel.Sim.Entities;
using BrileRel.Sim.Maps;

namespace BrileRel.Sim.People
{
    /// <summary>A behaviour of staff who work in a room.</summary>
    internal interface IRoomStaff
    {
        /// <summary>The room the staff member works in.</summary>
        int RoomId { get; }

        /// <summary>Sends the humanoid to a tile inside the room.</summary>
        void GoToRoom(Simulation simulation, Humanoid humanoid, Room room, TilePosition inside);
    }
}
