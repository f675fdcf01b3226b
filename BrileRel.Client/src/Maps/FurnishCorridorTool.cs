/*
 * Keeps the object being placed, its orientation, the hovered tile and the problem found there.
 * Start with a list queues several definitions. Each successful placement returns one
 * PlaceObjectCommand and then moves on to the next queued item, keeping the orientation when it
 * can, or stops. Carrying mode (StartMove, StartCarrying) returns put-down, sell or put-back
 * commands instead, and then waits FinishTicks before acting again. Update is called once per
 * input frame and returns at most one command. Status describes the state left by the latest
 * Update.
 */
using Microsoft.Xna.Framework;
using BrileRel.Client.Ui;
using BrileRel.Sim;
using BrileRel.Sim.Commands;
using BrileRel.Sim.Definitions;
using BrileRel.Sim.Economy;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Maps;
using BrileRel.Sim.Objects;

namespace BrileRel.Client.Maps;

/// <summary>Furnishing the corridors: buys and places the chosen objects one after another, or
/// carries a placed object to a new spot.</summary>
internal sealed class FurnishCorridorTool
{
    /// <summary>
    /// Tint for the ghost when the spot is blocked or the item can't be afforded.
    /// </summary>
    private static readonly Color BlockedGhost = new Color(120, 120, 120) * 0.9f;

    private BrileRel.Sim.Definitions.ObjectDefinition? _placing;
    private BrileRel.Sim.Entities.Direction _orientation;
    private TilePosition? _ghostTile;
    private ObjectPlacementProblem _problem;
    private bool _cannotAfford;
    /// <summary>
    /// Tick at which a put-down, sell or put-back command was sent; -1 means none is pending.
    /// </summary>
    private long _finishSent = -1;
    private const int FinishTicks = 30;

    public Action<string>? PlaySound { get; set; }

    private readonly Queue<BrileRel.Sim.Definitions.ObjectDefinition> _queue = new();

    /// <summary>
    /// Start takes the first of these that the definition allows, and Turn walks them in this
    /// order, wrapping around.
    /// </summary>
    private static readonly Direction[] Turns =
        [Direction.East, Direction.South, Direction.West, Direction.North];

    public bool IsActive => _placing is not null;
    public int MovingId { get; private set; }
    public bool IsCarrying { get; private set; }
    public string? PlacingId => _placing?.Id;

    public (string ObjectType, TilePosition Tile, Direction Orientation, Color Tint)? Ghost => _placing is null || _ghostTile is null ? null
        : (_placing.Id, _ghostTile.Value, _orientation,
            _problem == ObjectPlacementProblem.None && !_cannotAfford ? Color.White : BlockedGhost);

    public void Start(IEnumerable<BrileRel.Sim.Definitions.ObjectDefinition> definitions)
    {
        _queue.Clear();
        foreach (var option in definitions)
            _queue.Enqueue(option);
        if (_queue.TryDequeue(out var first))
            Start(first);
    }

    public void StartMove(BrileRel.Sim.Definitions.ObjectDefinition definition, RoomObject placed)
    {
        StartCarrying(definition, placed.Orientation);
        MovingId = placed.Id;
        PlaySound?.Invoke("pickup.wav");
    }

    /// <summary>Lifts a piece already in the hospital's hand to set it back down.</summary>
    public void StartCarrying(BrileRel.Sim.Definitions.ObjectDefinition definition, BrileRel.Sim.Entities.Direction orientation)
    {
        _queue.Clear();
        Start(definition);
        // Keeps the piece's own orientation when the definition allows it; otherwise the one Start
        // chose stays.
        _orientation = definition.Orientations.ContainsKey(orientation) ? orientation : _orientation;
        IsCarrying = true;
    }

    public void Start(BrileRel.Sim.Definitions.ObjectDefinition definition)
    {
        MovingId = 0;
        IsCarrying = false;
        _finishSent = -1;
        _placing = definition;
        // First throws if the definition allows none of the four directions.
        _orientation = Turns.First(definition.Orientations.ContainsKey);
        _ghostTile = null;
    }

    public void Stop()
    {
        _placing = null;
        MovingId = 0;
        IsCarrying = false;
        _finishSent = -1;
        _queue.Clear();
    }

    public int Queued => _queue.Count;

    public void Cycle(GameContent content, bool backwards)
    {
        var corridorItems = content.Objects.Where(o => o.CorridorObject).ToList();
        if (_placing is null || corridorItems.Count == 0)
            return;
        int at = corridorItems.FindIndex(o => o.Id == _placing.Id);
        // With five corridor items and the current one at index 0, stepping backwards gives (0 +
        // 4) % 5 = 4, the last item.
        var next = corridorItems[(at + (backwards ? corridorItems.Count - 1 : 1)) % corridorItems.Count];
        var orientation = _orientation;
        Start(next);
        if (next.Orientations.ContainsKey(orientation))
            _orientation = orientation;
    }

    public BrileRel.Sim.Commands.Command? Update(Simulation simulation, int player, BuildInput input)
    {
        if (_placing is null)
            return null;

        if (IsCarrying)
        {
            // While the hospital holds the piece, MovingId is cleared. If nothing is held and the
            // moving object no longer exists, carrying is over and the tool stops.
            CarriedObject? carried = player >= 0 && player < simulation.Hospitals.Count
                ? simulation.Hospitals[player].Carried : null;
            if (carried is not null)
                MovingId = 0;
            else if (MovingId == 0 || simulation.FindEntity(MovingId) is not RoomObject)
            {
                Stop();
                return null;
            }

            if (_finishSent >= 0)
            {
                // Inside the wait after a sent command, the ghost stays hidden and no further
                // command can be sent.
                if (simulation.Tick - _finishSent < FinishTicks)
                {
                    _ghostTile = null;
                    return null;
                }
                _finishSent = -1;
            }

            // In carrying mode Esc and Delete send a command rather than stop the tool. The tool
            // stops later, through the check above, once nothing is held.
            if (input.Sell || input.Back)
            {
                _finishSent = simulation.Tick;
                _ghostTile = null;
                return input.Sell ? new SellCarriedObjectCommand() : new PutBackCarriedObjectCommand();
            }
        }
        else if (input.Back || input.Sell)
        {
            Stop();
            return null;
        }

        if (input.RightClicked || input.Rotate)
        {
            PlaySound?.Invoke("swoosh.wav");
            Turn();
        }
        _ghostTile = input.Hovered;

        // MovingId is non-zero only before the piece has been picked up, so a move of that object
        // is checked. Otherwise the check is a fresh placement of _placing.
        RoomObject? carriedObject = simulation.FindEntity(MovingId) as RoomObject;
        // Nothing hovered counts as OutsideMap, which Status leaves unmentioned.
        _problem = _ghostTile is { } tile
            ? carriedObject is not null
                ? BrileRel.Sim.Objects.CorridorObjects.CheckMove(simulation, carriedObject, tile, _orientation, player)
                : ObjectPlacer.Check(simulation, _placing.Id, tile, _orientation, player)
            : ObjectPlacementProblem.OutsideMap;
        // A carried piece is already owned, so money matters only when buying.
        _cannotAfford = !IsCarrying && !RoomPurchases.CanAffordObject(simulation, _placing.Id, player);

        if (IsCarrying && input.LeftPressed && _ghostTile is { } placeTile && _problem == ObjectPlacementProblem.None)
        {
            _finishSent = simulation.Tick;
            _ghostTile = null;
            PlaySound?.Invoke("place_r.wav");
            return new PutDownCarriedObjectCommand(placeTile, _orientation);
        }

        if (!IsCarrying && input.LeftPressed && _ghostTile is { } target
            && _problem == ObjectPlacementProblem.None && !_cannotAfford)
        {
            var command = new PlaceObjectCommand(_placing.Id, target, _orientation);
            // Taking the next queued item before returning lets a click that buys one piece go
            // straight on to the next.
            if (_queue.TryDequeue(out var next))
            {
                var orientation = _orientation;
                Start(next);
                if (next.Orientations.ContainsKey(orientation))
                    _orientation = orientation;
            }
            else
                Stop();
            PlaySound?.Invoke("place_r.wav");
            return command;
        }
        return null;
    }

    public string Status(Simulation? simulation)
    {
        if (_placing is null)
            return string.Empty;
        if (IsCarrying)
        {
            // OutsideMap is also what an unhovered cursor yields, so it gets no note.
            var note = _problem is ObjectPlacementProblem.None or ObjectPlacementProblem.OutsideMap
                ? string.Empty : "  " + BuildRoomTool.ExplainPlacement(_problem);
            return UiText.Format("brilerel.build_tool.move_object",
                "%1%: click to put it down, right click turns it, Delete sells it%2%   Esc: put it back",
                UiText.Object(_placing), note);
        }
        var cost = simulation is null ? string.Empty : " (" + MoneyText.Format(simulation.Rules.ObjectCost(_placing.Id)) + ")";
        var warning = _cannotAfford ? "   (" + UiText.Get("brilerel.build_tool.not_enough_money", "not enough money") + ")"
            : _problem is ObjectPlacementProblem.None or ObjectPlacementProblem.OutsideMap ? string.Empty
            : "  " + BuildRoomTool.ExplainPlacement(_problem);
        return UiText.Format("brilerel.build_tool.corridor_object",
            "%1%%2%: click to buy and place it, right click turns it, Tab: next item%3%   Esc: cancel",
            UiText.Object(_placing), cost, warning);
    }

    private void Turn()
    {
        // If the current direction is the only one allowed, the loop comes back to it after four
        // steps and nothing changes.
        int at = Array.IndexOf(Turns, _orientation);
        for (int step = 1; step <= Turns.Length; step++)
        {
            var candidate = Turns[(at + step) % Turns.Length];
            if (_placing!.Orientations.ContainsKey(candidate)) { _orientation = candidate; return; }
        }
    }
}
