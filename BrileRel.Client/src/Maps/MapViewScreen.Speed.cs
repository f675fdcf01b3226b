using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using BrileRel.Client.Audio;
using BrileRel.Client.Sessions;
using BrileRel.Client.Ui.Windows;
using BrileRel.Content.Interface;
using BrileRel.Content.Settings;
using BrileRel.Sim;
using BrileRel.Sim.Commands;
using BrileRel.Sim.Diseases;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Maps;

namespace BrileRel.Client.Maps;

internal sealed partial class MapViewScreen : IScreen, IDisposable, BrileRel.Client.Ui.IWindowHost
{
    /// <summary>
    /// Creates a debug patient of <paramref name="disease"/> near the view.
    /// </summary>
    private void MakeDebugPatient(DiseaseDefinition disease)
    {
        Simulation? simulation = Simulation;
        if (simulation == null || _session == null)
        {
            return; // only possible while a simulation is running
        }

        // Scan an ever wider ring around the view centre, near to far, for ground the rules say a
        // person may stand on, so the patient never appears inside a wall or off the map.
        Point centre = Camera.WorldToTile(_camera.Center);
        // Only radii 0 to 11 are searched. If none of those tiles fits, nothing is submitted and
        // no patient appears.
        for (int radius = 0; radius < 12; radius++)
        {
            for (int dy = -radius; dy <= radius; dy++)
            {
                for (int dx = -radius; dx <= radius; dx++)
                {
                    // Only cells on the square's edge pass, so radius 0 checks just the centre
                    // tile and radius r checks 8r tiles. For example, radius 2 checks the 16 edge
                    // tiles of a 5x5 square.
                    if (Math.Abs(dx) != radius && Math.Abs(dy) != radius)
                    {
                        continue; // only the ring itself
                    }

                    int x = centre.X + dx;
                    int y = centre.Y + dy;
                    // Contains is tested first so the map indexer is never read outside the map.
                    if (!simulation.Map.Contains(x, y) || !simulation.Map[x, y].Has(TileFlags.Passable)
                        || !simulation.Map[x, y].Has(TileFlags.Hospital))
                    {
                        continue;
                    }

                    _session.Submit(new MakeDebugPatientCommand(disease.Id, new TilePosition(x, y)));
                    return;
                }
            }
        }
    }

    private void EnsureTarget(Point size)
    {
        if (_target != null && _target.Width == size.X && _target.Height == size.Y)
        {
            return;
        }

        // A new target is made only when the size changes, and the old one is disposed first.
        _target?.Dispose();
        _target = new RenderTarget2D(_device, size.X, size.Y);
    }

    /// <summary>Advances the session by the elapsed time and lets idle people wander.</summary>
    private void AdvanceSession(GameTime gameTime)
    {
        if (_session == null)
        {
            return;
        }

        _session.Update(gameTime.ElapsedGameTime);
        PrepareMapIfReady();
        FurnishDemoRoom();
        PlaceDemoReceptionDesk();
        BuildDemoGeneralDiagnosis();
        PlaceDemoDrinksMachine();
        BuildDemoToilets();
        if (Simulation == null || !_wander || _hospitalTiles.Count == 0 || _session.IsPaused)
        {
            return;
        }

        foreach (Humanoid person in Simulation.Entities.OfType<Humanoid>())
        {
            // People who are busy, already heading somewhere or selected are left alone.
            if (person.Behaviour != null || person.Destination.HasValue || person.Id == _selected)
            {
                continue;
            }

            // A one-in-60 chance per update staggers when idle people start to wander.
            if (_random.Next(60) == 0)
            {
                _session.Submit(new MeanderCommand(person.Id));
            }
        }
    }

    /// <summary>Applies the game speed hotkeys, before simulation input so a paused game stops ticking.</summary>
    private void UpdateSpeed(KeyboardState keys, Func<Keys, bool> pressed)
    {
        IGameSession? session = _session;
        if (session == null || !session.CanChangeSpeed || _mainMenu != null)
        {
            return;
        }

        bool control = keys.IsKeyDown(Keys.LeftControl) || keys.IsKeyDown(Keys.RightControl);
        bool alt = keys.IsKeyDown(Keys.LeftAlt) || keys.IsKeyDown(Keys.RightAlt);
        foreach ((string hotkey, GameSpeed speed) in new (string Hotkey, GameSpeed Speed)[]
        {
            ("ingame_gamespeed_slowest", GameSpeed.Slowest),
            ("ingame_gamespeed_slower", GameSpeed.Slower),
            ("ingame_gamespeed_normal", GameSpeed.Normal),
            ("ingame_gamespeed_max", GameSpeed.MaxSpeed),
            ("ingame_gamespeed_thensome", GameSpeed.AndThenSomeMore)
        })
        {
            if (Input.HotkeyInput.Pressed(_hotkeys[hotkey], keys, pressed))
            {
                session.SetSpeed(speed);
            }
        }

        // The 6 key picks the insane speed only while neither Ctrl nor Alt is held.
        if (!control && !alt && pressed(Keys.D6))
        {
            session.SetSpeed(GameSpeed.Insane);
        }
        bool rotateWhilePlacing = IsPlacingObject
            && Input.HotkeyInput.Pressed(_hotkeys["ingame_rotateobject"], keys, pressed);
        // Space and the pause hotkey toggle pause, except when the same press rotates an object
        // being placed. The pause hotkey is also ignored while the build tool is active.
        if ((pressed(Keys.Space) && !rotateWhilePlacing)
            || (Input.HotkeyInput.Pressed(_hotkeys["ingame_pause"], keys, pressed)
                && !_buildTool.IsActive
                && !rotateWhilePlacing))
        {
            if (session.IsPaused)
            {
                session.ResumeSpeed();
            }
            else
            {
                session.SetSpeed(GameSpeed.Pause);
            }
        }

        // Speed up holds as long as its hotkey is down, then returns to the previous speed.
        bool holdSpeedUp = Input.HotkeyInput.Held(_hotkeys["ingame_gamespeed_speedup"], keys);
        if (holdSpeedUp)
        {
            session.SetSpeed(GameSpeed.SpeedUp);
            // Remembers that the hold set the speed, so the release resumes speed only once.
            _speedUpHeld = true;
        }
        else if (_speedUpHeld)
        {
            _speedUpHeld = false;
            // If pause was pressed in the same update as the release, that choice is kept.
            if (session.Speed == GameSpeed.SpeedUp)
            {
                session.ResumeSpeed();
            }
        }
    }

    /// <summary>Replay seeking: back or forward by a month, or a year with Shift. A no-op outside a replay.</summary>
    private void UpdateReplaySeek(KeyboardState keys, Func<Keys, bool> pressed)
    {
        if (_session is not ReplaySession replay)
        {
            return;
        }

        bool modifier = keys.IsKeyDown(Keys.LeftShift) || keys.IsKeyDown(Keys.RightShift);
        // Shift multiplies the step by 12, turning a month of frames into a year.
        long step = (modifier ? 12 : 1) * ReplaySeekMonth;
        if (pressed(Keys.OemOpenBrackets))
        {
            replay.Seek(replay.Simulation.Frame - step);
        }
        else if (pressed(Keys.OemCloseBrackets))
        {
            replay.Seek(replay.Simulation.Frame + step);
        }
    }
}
