/*
 * Drives a staff member resting in a staff room, from walking in, through using sofas, pool tables
 * or video games or meandering, to leaving and being handed a fresh work behaviour. Each use
 * lowers fatigue through Rest, and reaching zero fatigue sets the phase to Leaving; any object
 * still in use is interrupted and must report Done before the walk out starts. Resting members
 * read each other's TargetId and pending _nextTargetId so that two of them avoid choosing the same
 * object. If the room stops being active or its door is missing, the member goes straight back to
 * work.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Rooms;
using BrileRel.Sim.Serialization;
using BrileRel.Sim.Staff;

namespace BrileRel.Sim.People;

/// <summary>What an idle staff member does in a staff room.</summary>
public sealed class RestingBehaviour : HumanoidBehaviour
{
    // The kinds of resting object.
    private const string Sofa = "sofa";
    private const string PoolTable = "pool_table";
    private const string VideoGame = "video_game";

    // Older savegames store the room to go back to after resting.
    private int _legacyReturnRoomId;

    /// <summary>
    /// The number of completed use loops left before a pool table or video game applies its rest,
    /// as set by UseTime.
    /// </summary>
    private int _useTime;
    /// <summary>
    /// The object to switch to once the interrupted use reports Done: -1 means stand and meander, 0
    /// means nothing is pending.
    /// </summary>
    private int _nextTargetId;
    private int _meanders;
    /// <summary>
    /// Ticks counted towards Tiredness.RestPeriod, used on sofas and while meandering, and reset
    /// after each rest.
    /// </summary>
    private int _restTicks;

    private Meandering Meander { get; init; } = new();

    internal RestingBehaviour(int roomId, int parcel, RestReturn returnTo = RestReturn.None)
    {
        RoomId = roomId;
        Parcel = parcel;
        ReturnTo = returnTo;
    }

    /// <inheritdoc/>
    public override BehaviourKind Kind => BehaviourKind.Resting;

    /// <summary>The phase of resting.</summary>
    public RestingPhase Phase { get; private set; }

    /// <summary>The staff room being rested in.</summary>
    public int RoomId { get; private set; }

    /// <summary>The object being used, or 0.</summary>
    public int TargetId { get; private set; }

    /// <summary>The parcel of the staff room, kept to start a new one when resting is over.</summary>
    public int Parcel { get; }

    /// <summary>Where a staff member goes when they are rested, research or training.</summary>
    public RestReturn ReturnTo { get; private set; }

    /// <summary>The stages of using the object, or <c>null</c>.</summary>
    public ObjectUse? Use { get; private set; }

    internal override void Update(Simulation simulation, Humanoid humanoid)
    {
        // Any missing room or door ends resting at once, whatever the phase.
        if (simulation.FindEntity(RoomId) is not Room room || !room.IsActive
            || simulation.FindEntity(room.DoorId) is not RoomDoor door)
        {
            BackToWork(simulation, humanoid);
            return;
        }

        switch (Phase)
        {
            case RestingPhase.WalkingToRoom:
                TileRect area = room.Area;
                if (!area.Contains(humanoid.Tile))
                {
                    // Walking fails when no route exists, and then the member goes back to work
                    // rather than waiting.
                    if (!humanoid.WalkTo(simulation, door.InsideTile(room.Area)))
                    {
                        BackToWork(simulation, humanoid);
                    }

                    return;
                }

                // The member counts as a visitor once on entering, because PickNext moves them out
                // of this phase.
                HumanoidQueue? doorQueue = room.DoorQueue;
                if (doorQueue != null)
                {
                    doorQueue.VisitorCount++;
                }

                PickNext(simulation, humanoid, room);
                break;

            case RestingPhase.WalkingToObject:
                if (simulation.FindEntity(TargetId) is RoomObject target
                    && humanoid.Tile == RoomVisits.UseTile(simulation, target))
                {
                    Phase = RestingPhase.UsingObject;
                    _useTime = UseTime(simulation, target.ObjectType);
                    Use = ObjectUse.Start(simulation, humanoid, target, true, true);
                }
                else
                {
                    PickNext(simulation, humanoid, room);
                }

                break;

            case RestingPhase.UsingObject:
                UseStep(simulation, humanoid, room, door);
                break;

            case RestingPhase.Meandering:
                Meander.Update(simulation, humanoid, 0, () => false);

                // While meandering, standing rest is applied every rest period. A rested member
                // leaves, and anyone else tries an object again.
                if (++_restTicks >= Tiredness.RestPeriod(humanoid))
                {
                    _restTicks = 0;
                    if (Rest(simulation, humanoid, simulation.Rules.Tiredness.Rest.RestStanding))
                    {
                        Leave(simulation, humanoid, room, door);
                    }
                    else
                    {
                        PickNext(simulation, humanoid, room);
                    }
                }

                break;

            case RestingPhase.Leaving:
                // An interrupted use must run to Done first; UseStep then calls Leave because the
                // phase is Leaving.
                if (Use != null)
                {
                    UseStep(simulation, humanoid, room, door);
                    break;
                }

                if (room.Area.Contains(humanoid.Tile))
                {
                    if (!humanoid.WalkTo(simulation, RoomVisits.OutsideTile(room, door)))
                    {
                        BackToWork(simulation, humanoid);
                    }

                    return;
                }

                // A ReturnTo read from the stream is overridden by the legacy room id when one was
                // loaded.
                RestReturn returnTo = ReturnTo;
                if (_legacyReturnRoomId != 0)
                {
                    // Savegames captured where we need to go from the room.
                    returnTo = simulation.FindEntity(_legacyReturnRoomId) is Room legacy
                        ? legacy.RoomType switch
                        {
                            "research" => RestReturn.Research,
                            "training" => RestReturn.Training,
                            _ => RestReturn.None,
                        }
                        : RestReturn.None;
                }

                // BackToWork replaces humanoid.Behaviour, so this instance does not update again;
                // ReturnAfterRest then gets the saved destination.
                BackToWork(simulation, humanoid);
                RoomVisits.ReturnAfterRest(simulation, humanoid, returnTo);
                break;
        }
    }

    // Keeps using the object, choosing a new one when this one is rested enough.
    private void UseStep(Simulation simulation, Humanoid humanoid, Room room, RoomDoor door)
    {
        var object_ = simulation.FindEntity(TargetId) as RoomObject;
        // A missing use counts as Done, so the member moves straight on to the next choice.
        ObjectUseEvent event_ = Use?.Update(simulation, humanoid) ?? ObjectUseEvent.Done;

        switch (event_)
        {
            case ObjectUseEvent.Loop:
            case ObjectUseEvent.None:
                // Pool tables and video games rest the staff member when a use
                // is over; anything else rests them over time.
                if (event_ == ObjectUseEvent.Loop
                    && _nextTargetId == 0 && Phase == RestingPhase.UsingObject
                    && object_?.ObjectType is PoolTable or VideoGame)
                {
                    // Example: a UseTime of 3 applies the rest on the third completed loop.
                    if (--_useTime <= 0)
                    {
                        RestRules rules = simulation.Rules.Tiredness.Rest;
                        AfterRest(simulation, humanoid, room, object_,
                            object_.ObjectType == PoolTable ? rules.RestSnooker : rules.RestGame);
                    }
                }
                else if (_nextTargetId == 0 && Phase == RestingPhase.UsingObject && Use != null
                    && ++_restTicks >= Tiredness.RestPeriod(humanoid))
                {
                    _restTicks = 0;
                    AfterRest(simulation, humanoid, room, object_, simulation.Rules.Tiredness.Rest.RestSofa);
                }

                break;

            case ObjectUseEvent.Done:
                Use = null;
                // Leaving or zero fatigue ends resting; otherwise a pending object that still
                // exists is walked to, -1 means standing, and anything else, including a pending
                // object that has gone, leads to a fresh choice.
                if (Phase == RestingPhase.Leaving || humanoid.Fatigue == decimal.Zero)
                {
                    Leave(simulation, humanoid, room, door);
                }
                else if (simulation.FindEntity(_nextTargetId) is RoomObject next)
                {
                    GoTo(simulation, humanoid, next);
                }
                else if (_nextTargetId < 0)
                {
                    Stand();
                }
                else
                {
                    PickNext(simulation, humanoid, room);
                }

                // The pending target is cleared after it has been used, so other members' Decide
                // stops treating it as taken.
                _nextTargetId = 0;
                break;
        }
    }

    // Rests the staff member; once rested they leave, otherwise they keep the
    // object or move on to another one.
    private void AfterRest(
        Simulation simulation, Humanoid humanoid, Room room, RoomObject? target, int value)
    {
        // Once rested, the current use is interrupted and its Done event leads to Leave.
        if (Rest(simulation, humanoid, value))
        {
            Phase = RestingPhase.Leaving;
            Use!.Interrupt();
            return;
        }

        // Choose what to use next, or keep this one.
        RoomObject? next = Decide(simulation, humanoid, room);
        // Keeping the same object only renews its loop count, without interrupting it.
        if (next != null && next.Id == target?.Id)
        {
            _useTime = UseTime(simulation, next.ObjectType);
        }
        else
        {
            // Otherwise the switch is recorded and the use interrupted; the Done event then routes
            // on _nextTargetId, where -1 means nothing was found.
            _nextTargetId = next?.Id ?? -1;
            Use!.Interrupt();
        }
    }

    // True when the staff member has rested enough.
    private static bool Rest(Simulation simulation, Humanoid humanoid, int value)
    {
        // Fatigue is passed to Recovery in floored thousandths, and the result is taken as
        // thousandths and clamped at zero. Example: fatigue 0.4567 passes 456, and a recovery of
        // 100 leaves 0.3567.
        int fatigue = (int)decimal.Floor(humanoid.Fatigue * 1000);
        humanoid.Fatigue = Math.Max(
            decimal.Zero,
            humanoid.Fatigue
                - simulation.Rules.Tiredness.Rest.Recovery(value, fatigue) / 1000m);
        // Every rest call raises happiness by 0.01, whether or not the member is fully rested.
        Feelings.ChangeHappiness(simulation, humanoid, 0.01m);

        if (humanoid.Fatigue > decimal.Zero)
        {
            return false;
        }

        // Discontent is halved only once fatigue has reached exactly zero.
        humanoid.Discontent /= 2;
        return true;
    }

    private void Leave(Simulation simulation, Humanoid humanoid, Room room, RoomDoor door)
    {
        Use = null;
        TargetId = 0;
        Phase = RestingPhase.Leaving;
        // The return value of WalkTo is ignored here; the Leaving phase retries the walk and goes
        // back to work if it fails.
        humanoid.WalkTo(simulation, RoomVisits.OutsideTile(room, door));
    }

    private void PickNext(Simulation simulation, Humanoid humanoid, Room room)
    {
        Use = null;
        RoomObject? target = Decide(simulation, humanoid, room);

        if (target == null)
        {
            // Nothing to use.
            Stand();
        }
        else
        {
            GoTo(simulation, humanoid, target);
        }
    }

    // Stands still and meanders a little before resting or choosing an object.
    private void Stand()
    {
        Use = null;
        TargetId = 0;
        Phase = RestingPhase.Meandering;
        // Standing restarts the rest-tick count and the meander state, so standing rest is only
        // applied after a full period.
        _meanders = 1;
        _restTicks = 0;
        Meander.Reset();
    }

    private void GoTo(Simulation simulation, Humanoid humanoid, RoomObject object_)
    {
        // The rest-tick count restarts for each new object.
        TargetId = object_.Id;
        _restTicks = 0;
        Phase = RestingPhase.WalkingToObject;
        humanoid.WalkTo(simulation, RoomVisits.UseTile(simulation, object_));
    }

    // Decides what to use: now and then a pool table or a video game for some
    // kinds of staff, otherwise a sofa.
    private RoomObject? Decide(Simulation simulation, Humanoid humanoid, Room room)
    {
        // A roll of 0 picks a pool table for doctors and receptionists, and a roll of 1 picks a
        // video game for doctors and nurses; every other roll or class gets a sofa.
        int rnd = simulation.Random.Next(10);
        StaffClass? staffClass = humanoid.Profile?.Class;

        string kind = Sofa;
        if (rnd == 0 && staffClass is StaffClass.Doctor or StaffClass.Receptionist)
        {
            kind = PoolTable;
        }
        else if (rnd == 1 && staffClass is StaffClass.Doctor or StaffClass.Nurse)
        {
            kind = VideoGame;
        }

        // Don't crowd what somebody else is using.
        var taken = new HashSet<int>();
        foreach (Entity entity in simulation.Entities)
        {
            if (entity is Humanoid other
                && other.Behaviour is RestingBehaviour resting
                && entity.Id != humanoid.Id)
            {
                // Pending targets are also counted, so an object somebody is about to switch to is
                // not chosen.
                taken.Add(resting.TargetId);
                taken.Add(resting._nextTargetId);
            }
        }

        // Removing 0 keeps "no target" out of the set.
        taken.Remove(0);

        RoomObject? Nearest(string wanted)
        {
            // Keep the object in use when it is of the wanted kind.
            if (simulation.FindEntity(TargetId) is RoomObject current
                && !current.IsDestroyed && current.ObjectType == wanted)
            {
                return current;
            }

            // Otherwise the member takes the free object of that kind in this room with the
            // smallest Manhattan distance, and on a tie the lower id.
            return simulation.Entities.OfType<RoomObject>()
                .Where(o => o.RoomId == room.Id && o.ObjectType == wanted && !o.IsDestroyed
                    && !taken.Contains(o.Id))
                .OrderBy(o => Math.Abs(o.Tile.X - humanoid.Tile.X) + Math.Abs(o.Tile.Y - humanoid.Tile.Y))
                .ThenBy(o => o.Id)
                .FirstOrDefault();
        }

        RoomObject? result = Nearest(kind);
        // When no pool table or video game is free, a sofa is tried instead; null means nothing is
        // available and the caller stands.
        if (result == null && kind != Sofa)
        {
            result = Nearest(Sofa);
        }

        return result;
    }

    // How long a pool table or video game use lasts.
    private static int UseTime(Simulation simulation, string type)
    {
        // The loop counts fall between 2 and 5 for pool tables and between 2 and 15 for video
        // games; every other object gets 1.
        return type switch
        {
            PoolTable => simulation.Random.NextInclusive(2, 5),
            VideoGame => simulation.Random.NextInclusive(2, 15),
            _ => 1,
        };
    }

    private void BackToWork(Simulation simulation, Humanoid humanoid)
    {
        // The speed is updated before the new behaviour replaces this one, which needs the
        // humanoid to have a profile.
        Tiredness.UpdateSpeed(simulation, humanoid);
        humanoid.Behaviour = StaffHiring.NewBehaviour(humanoid.Profile!.Class);
        if (humanoid.Behaviour is HandymanBehaviour handyman)
        {
            // A handyman gets the staff room's parcel to work from.
            handyman.Parcel = Parcel;
        }
    }

    /// <inheritdoc/>
    protected override void WriteState(SimWriter writer)
    {
        // The order here must match ReadState, since each field is read back in the same sequence.
        writer.WriteInt32(RoomId);
        writer.WriteInt32(Parcel);
        writer.WriteByte((byte)Phase);
        writer.WriteInt32(TargetId);
        ObjectUse.WriteOptional(writer, Use);
        Meander.Write(writer);
        writer.WriteInt32(_useTime);
        writer.WriteInt32(_nextTargetId);
        writer.WriteInt32(_meanders);
        writer.WriteByte((byte)ReturnTo);
        writer.WriteInt32(_restTicks);
    }

    internal static RestingBehaviour ReadState(SimReader reader)
    {
        int roomId = reader.ReadInt32();
        int parcel = reader.ReadInt32();
        var phase = (RestingPhase)reader.ReadByte();
        int targetId = reader.ReadInt32();
        ObjectUse? use = ObjectUse.ReadOptional(reader);
        // The meander state follows the optional use in the stream, so it has to be read here,
        // after the use and before the int fields.
        var behaviour = new RestingBehaviour(roomId, parcel) { Phase = phase, Meander = Meandering.Read(reader) };
        behaviour.TargetId = targetId;
        behaviour.Use = use;
        behaviour._useTime = reader.ReadInt32();
        behaviour._nextTargetId = reader.ReadInt32();
        behaviour._meanders = reader.ReadInt32();
        // Streams of version 120 and later, and version 0, carry ReturnTo as a byte, and values
        // above 3 are rejected. Streams from 74 up to 120 carry the legacy room id instead, and
        // older ones carry neither.
        if (reader.Version >= 120 || reader.Version == 0)
        {
            byte returnTo = reader.ReadByte();
            if (returnTo > 3)
            {
                throw new InvalidDataException($"Bad rest return {returnTo}.");
            }

            behaviour.ReturnTo = (RestReturn)returnTo;
        }
        else if (reader.Version >= 74)
        {
            behaviour._legacyReturnRoomId = reader.ReadInt32();
        }

        // Rest ticks are stored from version 114 and in version 0; older streams start the count
        // at 0.
        behaviour._restTicks = reader.Version >= 114 || reader.Version == 0 ? reader.ReadInt32() : 0;
        return behaviour;
    }
}
