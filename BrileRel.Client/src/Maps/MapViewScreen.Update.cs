/*
 * Runs one frame of the map screen. Input passes through a priority chain: movie playback, lost
 * focus, a window capturing a hotkey, Escape, a fullscreen window's own keys, chat, F3 and the
 * level list, then the menu bar, adviser, bottom panel and windows. Whatever is left drives the
 * camera, hover tiles and the simulation. Each layer that consumes input swaps in a copy of the
 * mouse or keyboard state with its buttons set back to the previous frame, so layers below see no
 * new press. ShakeOffset turns the simulation's earthquake state into a random screen offset.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using BrileRel.Client.Audio;
using BrileRel.Client.Input;
using BrileRel.Client.Movies;
using BrileRel.Client.Rendering;
using BrileRel.Client.Sessions;
using BrileRel.Client.Ui;
using BrileRel.Client.Ui.Windows;
using BrileRel.Content;
using BrileRel.Content.Interface;
using BrileRel.Content.Settings;
using BrileRel.Net.Protocol;
using BrileRel.Sim;
using BrileRel.Sim.Disasters;
using BrileRel.Sim.Economy;
using BrileRel.Sim.Maps;
using BrileRel.Sim.Staff;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace BrileRel.Client.Maps;

/// <summary>Текущий уровень как экран. Колесо — приближение к курсору.</summary>
internal sealed partial class MapViewScreen : IScreen, IDisposable, IWindowHost
{
	public void Update(GameTime gameTime, bool hasFocus)
	{
		// _mouseReleased is only ever cleared here, once the screen has focus and any of the three
		// buttons is down.
		if (_mouseReleased && hasFocus)
		{
			var pressed = InputScript.Mouse();
			if (pressed.LeftButton == ButtonState.Pressed ||
				pressed.RightButton == ButtonState.Pressed ||
				pressed.MiddleButton == ButtonState.Pressed)
			{
				_mouseReleased = false;
			}
		}

		_music.Update();
		ShowUpdateFound();
		// While a movie plays it owns the whole frame; nothing below runs, including the saving of
		// previous input states.
		if (_movie.IsPlaying)
		{
			UpdateMovie(hasFocus);
			return;
		}

		UpdateDemoIdle(gameTime);
		// Without focus the session still advances, but no keyboard or mouse input is read.
		if (!hasFocus)
		{
			AdvanceSession(gameTime);
			return;
		}

		var keys = InputScript.Keyboard();
		var mouse = InputScript.Mouse();
		var viewSize = ViewSize;
		// rawKeys keeps the real keyboard, so _previousKeys records it even after keys is blanked
		// or filtered below.
		KeyboardState rawKeys = keys;
		// Пока окно ждёт новую клавишу хоткея, нажатия достаются только ему.
		IKeyCaptureWindow? capture = _windows.Windows.OfType<IKeyCaptureWindow>().FirstOrDefault(window => window.IsCapturing);
		if (capture is not null)
		{
			if (HotkeyInput.Captured(keys, _previousKeys) is { } captured)
			{
				capture.Capture(captured);
			}
			// Blanking keys makes every later check see nothing pressed this frame,
			// KeyPressedRepeating and Escape included.
			keys = default;
		}

		if (HotkeyInput.Pressed(_hotkeys["global_fullscreen_toggle"], keys, key => KeyPressedRepeating(key)))
		{
			ToggleFullscreen();
		}

		// Each Escape press undoes only the first matching state in this order, so several presses
		// may be needed to back out fully.
		if (KeyPressedRepeating(Keys.Escape))
		{
			if (_hiring is not null)
			{
				_hiring = null;
			}
			else if (_pickingRoomToEdit)
			{
				_pickingRoomToEdit = false;
			}
			else if (_buildTool.HasEditPanel && _windows.Windows.LastOrDefault(window => !window.IsPinned) is BrileRel.Client.Ui.Windows.RoomEditWindow)
			{
				// With the build tool's edit panel showing as the top unpinned window, Escape sets
				// _buildBack instead of closing that window.
				_buildBack = true;
			}
			else if (_windows.CloseTop())
			{
				// Only a window that closes with Esc stops it here; the watch and the like let it on.
			}
			else if (_mainMenu is not null)
			{
				// При открытом главном меню Escape ничего не делает.
			}
			else if (_levelList)
			{
				_levelList = false;
			}
			else if (_roomList)
			{
				_roomList = false;
			}
			else if (_buildTool.IsActive || _furnishTool.IsActive)
			{
				_buildBack = true;
			}
			else if (_editorTool is not null)
			{
				OpenMapEditorWindow();
			}
			else if (IsWindowHostReady)
			{
				if (OriginalMenuBar.IsAvailable(this))
				{
					_menuBar.Appear(Environment.TickCount64);
				}
				else
				{
					_windows.Open(new MenuWindow(MenuAction));
				}
			}
			else
			{
				// Exit is requested only when nothing above applies and the window host is not
				// ready.
				ExitRequested = true;
			}
		}

		// Локальный хоткей полноэкранного окна получает клавишу первым; глобальные хоткеи сюда не входят.
		if (IsWindowHostReady &&
			_windows.Windows.LastOrDefault(window => !window.IsPinned) is { } topWindow && topWindow.IsFullscreen(this))
		{
			// taken collects the keys bound to actions the top fullscreen window accepts, so they
			// can be removed from keys and map hotkeys below do not fire as well.
			List<Keys> taken = [];
			foreach ((string action, Keys key) in WindowKeys())
			{
				if (topWindow.TakesKey(action))
				{
					taken.Add(key);
					if (KeyPressedRepeating(key))
					{
						topWindow.FullscreenKey(this, action);
					}
				}
			}
			if (taken.Count > 0)
			{
				// The state is rebuilt from the pressed keys minus the taken ones; rawKeys still
				// holds them for the next frame's comparison.
				keys = new KeyboardState([.. keys.GetPressedKeys().Where(key => !taken.Contains(key))]);
			}
		}
		// Chat gets Enter only on the frame it goes down, not while it is held.
		UpdateChat(keys.IsKeyDown(Keys.Enter) && !_previousKeys.IsKeyDown(Keys.Enter));
		// F3 без Shift: в сетевой игре открывает и закрывает лобби.
		if (_session is NetworkSession network
			&& KeyPressedRepeating(Keys.F3)
			&& !keys.IsKeyDown(Keys.LeftShift) && !keys.IsKeyDown(Keys.RightShift))
		{
			ToggleLobby(network);
		}
		// F3 без Shift: список уровней — выбрать любой сразу, без просмотра по очереди.
		else if (_levels.Count > 0 && KeyPressedRepeating(Keys.F3)
			&& !keys.IsKeyDown(Keys.LeftShift) && !keys.IsKeyDown(Keys.RightShift))
		{
			// Because of the else, F3 reaches the level list only outside a network session;
			// opening the list also closes the room list.
			_levelList = !_levelList;
			_roomList = false;
		}
		if (_levelList)
		{
			// Щелчок по строке — переход на выбранный уровень; Escape закрывает список (выше).
			if (mouse.LeftButton == ButtonState.Pressed && _previousMouse.LeftButton == ButtonState.Released)
			{
				(Rectangle Row, int Index) row = _levelListRows.FirstOrDefault(row => row.Row.Contains(mouse.Position));
				// Any left click closes the list; a click outside every row yields the default
				// tuple, whose Rectangle.Empty selects no level.
				_levelList = false;
				if (row.Row != Rectangle.Empty)
				{
					SelectLevel(row.Index);
				}
			}
			// The open level list is modal: previous states are saved and the frame ends before
			// the adviser, windows, camera and simulation.
			_previousKeys = rawKeys;
			_previousMouse = mouse;
			return;
		}

		UpdateAdviser();
		if (_tutorial is { IsActive: true } tutorial
			&& TutorialView() is { } tutorialView)
		{
			tutorial.Update(tutorialView);
		}
		MouseState rawMouse = mouse;
		if (IsWindowHostReady
			&& OriginalMenuBar.IsAvailable(this)
			&& _menuBar.Update(this, MenuBarMenus(), MenuBarMeasure, mouse, _previousMouse, Environment.TickCount64))
		{
			// When the menu bar uses the mouse, wheel, left and right are set to last frame's
			// values so no new click or scroll reaches lower layers; the middle button stays live
			// for dragging.
			mouse = new MouseState(mouse.X, mouse.Y, _previousMouse.ScrollWheelValue, _previousMouse.LeftButton, mouse.MiddleButton, _previousMouse.RightButton, mouse.XButton1, mouse.XButton2);
		}

		if (ClickAdviser(mouse))
		{
			// An adviser click masks left and right only; the wheel still zooms.
			mouse = new MouseState(mouse.X, mouse.Y, mouse.ScrollWheelValue, _previousMouse.LeftButton, mouse.MiddleButton, _previousMouse.RightButton, mouse.XButton1, mouse.XButton2);
		}

		bool bottomPanelHandled = IsWindowHostReady
			&& _bottomPanel is not null
			&& _bottomPanel.Update(_device.Viewport, mouse, _previousMouse, PanelFaxes().Count, BottomPanelButton);
		// The window area starts below the status bar and stops above the bottom panel; Math.Max
		// keeps its height at least 1 on a very small viewport.
		int bottomReserve = _bottomPanel is null ? 0 : OriginalBottomPanel.Height;
		bool handledByWindow = IsWindowHostReady && _windows.Update(this, mouse, _previousMouse,
			new Rectangle(0, StatusHeight, _device.Viewport.Width, Math.Max(1, _device.Viewport.Height - StatusHeight - bottomReserve)))
			|| bottomPanelHandled;
		_cursorOverWindow = handledByWindow;
		// Циклический звук исследования длится, пока окно исследования открыто.
		_sounds.SetLoop(_windows.Windows.Any(window => window is ResearchWindow) ? "Research.wav" : null);
		if (handledByWindow)
		{
			// Over a window every button and the wheel are frozen to last frame's values, so the
			// map sees the cursor position but no input.
			mouse = new MouseState(mouse.X, mouse.Y, _previousMouse.ScrollWheelValue, _previousMouse.LeftButton, _previousMouse.MiddleButton, _previousMouse.RightButton, _previousMouse.XButton1, _previousMouse.XButton2);
		}

		// Камера работает на карте, не над ее окнами.
		if (KeyPressedRepeating(Keys.Home))
		{
			ResetCamera();
		}
		UpdateCameraKeys(keys, mouse, viewSize, KeyPressedRepeating);
		if (KeyPressedRepeating(Keys.O) && !keys.IsKeyDown(Keys.LeftShift) && !keys.IsKeyDown(Keys.RightShift))
		{
			// Cycles the overlay, wrapping from the last enum value back to the first.
			_overlay = (MapOverlay)(((int)_overlay + 1) % Enum.GetValues<MapOverlay>().Length);
		}
		if (KeyPressedRepeating(Keys.U))
		{
			// Scale goes 1, 2, 4, then back to 1; any other value also resets to 1. All four
			// renderers get the same scale.
			int scale = _blocks.Scale switch { 1 => 2, 2 => 4, _ => 1 };
			_blocks.SetScale(scale);
			_animations.SetScale(scale);
			_blueprints.SetScale(scale);
			_floatingDollars.SetScale(scale);
		}

		bool localScrollModifier = !keys.IsKeyDown(Keys.LeftAlt) && !keys.IsKeyDown(Keys.RightAlt)
			&& !keys.IsKeyDown(Keys.LeftControl) && !keys.IsKeyDown(Keys.RightControl);
		// Each axis is one of -1, 0 or 1; holding both opposite keys cancels to 0. WASD counts
		// only while neither Alt nor Ctrl is down.
		int scrollX = (ScrollKeyHeld("ingame_scroll_right", keys) || (localScrollModifier && keys.IsKeyDown(Keys.D)) ? 1 : 0)
			- (ScrollKeyHeld("ingame_scroll_left", keys) || (localScrollModifier && keys.IsKeyDown(Keys.A)) ? 1 : 0);
		int scrollY = (ScrollKeyHeld("ingame_scroll_down", keys) || (localScrollModifier && keys.IsKeyDown(Keys.S)) ? 1 : 0)
			- (ScrollKeyHeld("ingame_scroll_up", keys) || (localScrollModifier && keys.IsKeyDown(Keys.W)) ? 1 : 0);
		bool precise = keys.IsKeyDown(Keys.LeftShift) || keys.IsKeyDown(Keys.RightShift);
		bool rightDragMode = _editorTool is null && _config.RightMouseScrolling;
		// В редакторе правая кнопка занята, поэтому перетаскивание правой кнопкой в нём выключено.
		bool rightDrag = (rightDragMode && mouse.RightButton == ButtonState.Pressed)
			|| mouse.MiddleButton == ButtonState.Pressed;
		bool wasRightDrag = (rightDragMode && _previousMouse.RightButton == ButtonState.Pressed)
			|| _previousMouse.MiddleButton == ButtonState.Pressed;
		// Dragging needs the button down on this frame and the last, so the press frame itself
		// does not move the camera.
		if (rightDrag && wasRightDrag)
		{
			var (dragX, dragY) = _scrolling.Drag(mouse.X - _previousMouse.X, mouse.Y - _previousMouse.Y, _camera.Zoom);
			_camera.Center += new Vector2((float)dragX, (float)dragY);
		}

		int wheelDelta = mouse.ScrollWheelValue - _previousMouse.ScrollWheelValue;
		if (wheelDelta != 0)
		{
			// The delta is converted to notches of 120, so a delta of -240 passes -2.
			_scrolling.Wheel(wheelDelta / 120d);
		}
		(int edgeX, int edgeY) = _scrolling.EdgePull(mouse.X, mouse.Y, _device.Viewport.Width, _device.Viewport.Height, _config.Fullscreen);
		Point cursor = new(mouse.X, mouse.Y - StatusHeight);
		_scrollMilliseconds += gameTime.ElapsedGameTime.TotalMilliseconds;
		int ticks = 0;
		// Scrolling runs in fixed steps of TickMilliseconds. After a long frame, at most
		// MaxScrollTicksPerFrame steps run and the remaining time is dropped instead of carried
		// over.
		while (_scrollMilliseconds >= MapScrolling.TickMilliseconds)
		{
			if (ticks == MaxScrollTicksPerFrame)
			{
				_scrollMilliseconds = 0;
				break;
			}

			_scrollMilliseconds -= MapScrolling.TickMilliseconds;
			ScrollStep step = _scrolling.Tick(new ScrollInput(scrollX, scrollY, precise, edgeX, edgeY, rightDrag));
			_camera.Center += new Vector2((float)step.X, (float)step.Y);
			// A zoom step applies only if Zoomed returns a value no smaller than MinimumZoom for
			// this view, and it is anchored at the cursor.
			if (step.Zoom != 0 && _scrolling.Zoomed(_camera.Zoom, step.Zoom, _device.Viewport.Width) is { } zoom && zoom >= MinimumZoom(viewSize))
			{
				_camera.ZoomAt((float)zoom, cursor, viewSize);
			}

			ticks++;
		}

		// Clamping follows all keyboard, drag, edge and zoom movement of this frame.
		ClampCamera();

		// The view has the mouse only below the status bar, inside the view size and not over a
		// window.
		bool viewHasMouse = !handledByWindow && mouse.Y >= StatusHeight && mouse.X >= 0 && mouse.X < viewSize.X && mouse.Y < StatusHeight + viewSize.Y;
		Vector2 hoverWorld = _camera.ScreenToWorld(new Point(mouse.X, mouse.Y - StatusHeight), viewSize);
		Point tile = Camera.WorldToTile(hoverWorld);
		_hoveredTile = viewHasMouse && Map is { } hoverMap && hoverMap.Contains(tile.X, tile.Y) ? tile : null;
		_hoveredFraction = Camera.WorldToTileFraction(hoverWorld);
		// Курсор сотрудника смещен на 14 пикселей вниз.
		Point staffTile = Camera.WorldToTile(_camera.ScreenToWorld(new Point(mouse.X, mouse.Y - StatusHeight + StaffCursorDrop), viewSize));
		// The staff tile becomes null when the shifted point falls outside the map.
		_staffTile = viewHasMouse && Map is { } staffMap && staffMap.Contains(staffTile.X, staffTile.Y) ? staffTile : null;
		_hoveredWorld = viewHasMouse
			? new Point((int)Math.Floor(hoverWorld.X), (int)Math.Floor(hoverWorld.Y))
			: null;
		UpdateHover();
		UpdateSimulation(gameTime, mouse, keys, KeyPressedRepeating);

		// rawMouse was taken before the menu bar, adviser and window masking, so next frame's edge
		// checks follow the physical buttons.
		_previousKeys = rawKeys;
		_previousMouse = rawMouse;

		// A key that went down this frame, or has been held past the repeat delay and is due to
		// repeat again. It reads this frame's keys, so a key taken away above counts as up.
		bool KeyPressedRepeating(Keys key)
		{
			// Releasing a key drops its repeat schedule, so the next press starts with the full
			// delay again.
			if (!keys.IsKeyDown(key))
			{
				_keyRepeats.Remove(key);
				return false;
			}
			long now = Environment.TickCount64;
			if (!_previousKeys.IsKeyDown(key))
			{
				// A fresh press fires at once and schedules the first repeat KeyRepeatDelay later;
				// after that it fires every KeyRepeatEvery while held.
				_keyRepeats[key] = now + KeyRepeatDelay;
				return true;
			}
			// A key held with no schedule entry, for example one already down before it was
			// checked, does not repeat.
			if (!_keyRepeats.TryGetValue(key, out long due) || now < due)
			{
				return false;
			}
			_keyRepeats[key] = now + KeyRepeatEvery;
			return true;
		}
	}

	/// <summary>Смещение камеры-тряски в зависимости от интенсивности землетрясения.</summary>
	private Point ShakeOffset()
	{
		// Shake is nonzero only when it is enabled, the session is not paused and a simulation
		// exists.
		float intensity = _config.EnableScreenShake && _session is { IsPaused: false } session && session.Simulation is { } simulation
			? simulation.Earthquakes.Shake switch
			{
				EarthquakeShake.Warning => 0.2f,
				EarthquakeShake.Small => 0.5f,
				EarthquakeShake.Large => 1.0f,
				_ => 0,
			}
			: 0;
		// NextSingle is in [0, 1), so 0.5 minus it lies in (-0.5, 0.5] and the offset spans about
		// plus or minus intensity times ShakeMaxMovement. For intensity 0.5 and a draw of 0.1 it
		// is floor(0.4 × ShakeMaxMovement).
		int Offset(float intensity) => (int)MathF.Floor((0.5f - _random.NextSingle()) * intensity * ShakeMaxMovement * 2);
		// X and Y draw separate random values; with zero intensity no random number is drawn.
		return intensity == 0 ? Point.Zero : new Point(Offset(intensity), Offset(intensity));
	}
}
