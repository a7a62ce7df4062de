/*
 * Runs the in-vehicle computer: Open, Close and Toggle set the visible state, and Process runs
 * once per frame, choosing between the placement editor, the closed state, a forced close when the
 * player is out of an emergency vehicle, the Pause display path and the Live input-then-draw path.
 * The Pause display mode is read from config on every call, so switching the setting takes effect
 * on the next frame. While the CAD owns input it pauses the game, sets time scale to zero and
 * freezes the player and vehicle positions. It records each of those steps in its own flag so that
 * ReleaseCadPause undoes only what was applied, and it sets the shared CadInputCaptured flag on
 * the context. The Pause layout is drawn in a 1920x1080 pixel space, with a tab strip, a scrolling
 * list showing 15 rows, a details panel and an alert rail.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Rage;
using Rage.Native;
using PatrolSuite.CAD.Models;
using PatrolSuite.CompuPro.RawCanvas;
using PatrolSuite.Core;
using PatrolSuite.Data;
using PatrolSuite.Data.Models;
using PatrolSuite.Integrations;
using PatrolSuite.Providers;
using PatrolSuite.Providers.Records;
using PatrolSuite.UI;
using PatrolSuite.Utilities;
using RAGENativeUI;
using RAGENativeUI.Elements;

namespace PatrolSuite.CAD
{
    /// <summary>
    /// CompuPro in-vehicle computer terminal for LSPDFR.
    /// It opens only while the player is in an emergency vehicle.
    /// </summary>
    public sealed partial class CadController
    {
        /// <summary>
        /// Size of the virtual pixel space; the Pause backdrop draws a rectangle of exactly this
        /// size centred at 960,540, so it covers the whole screen.
        /// </summary>
        private const int VirtualScreenWidth = 1920;
        private const int VirtualScreenHeight = 1080;
        private const float WorkspaceLeft = 0.125f;
        private const float WorkspaceTop = 0.08f;
        private const float WorkspaceWidth = 0.75f;
        private const float WorkspaceHeight = 0.785f;
        private const float MainLeft = 0.285f;
        private const float MainWidth = 0.365f;
        private const float MainHeaderHeight = 0.036f;
        private const float MainPanelAlpha = 222f;

        private readonly PatrolSuiteContext _context;
        private readonly List<string> _homeItems = new List<string>();
        private readonly CadBackgroundRenderer _backgroundRenderer = new CadBackgroundRenderer();
        private readonly CompuProCanvasRenderer _rawCanvasRenderer = new CompuProCanvasRenderer();
        private readonly SelectedRecordContext _recordContext = new SelectedRecordContext();
        /// <summary>
        /// Main open flag; Process takes its early closed branch whenever this is false.
        /// </summary>
        private bool _visible;
        private string _activePage = "Home";
        private int _selectedIndex;
        /// <summary>
        /// -1 means no ALPR alert is selected; both the constructor and Open reset it to -1.
        /// </summary>
        private int _selectedAlprAlertIndex;
        private AlprHitRecord _activeVehicleLookupHit;
        private string _manualPlateLookup;
        private string _manualPersonLookup;
        private string _manualFirearmLookup;
        private CompuProVehicleRecord _manualVehicleLookupRecord;
        private CompuProPedRecord _manualPedLookupRecord;
        private CompuProFirearmRecord _manualFirearmLookupRecord;
        private string _activeVehicleTab = "Search";
        private string _activePersonTab = "Search";
        private string _activeFirearmTab = "Search";
        private string _activeCalendarTab = "Month";
        private string _activeCourtTab = "Pending";
        private string _activeShiftHistoryTab = "All";
        private string _activeCalloutTab = "Summary";
        private readonly List<string> _recentVehicleSearches = new List<string>();
        private readonly List<string> _recentPersonSearches = new List<string>();
        private readonly List<string> _recentIdentifiedPeople = new List<string>();

        private string _citationNotes = string.Empty;
        private string _arrestNotes = string.Empty;
        private readonly List<OffenseDefinition> _citationSelectedOffenses = new List<OffenseDefinition>();
        private readonly List<ChargeDefinition> _arrestSelectedCharges = new List<ChargeDefinition>();
        private string _citationReportSearch = string.Empty;
        private string _arrestReportSearch = string.Empty;
        private int _citationOffenseIndex;
        private int _arrestChargeIndex;
        /// <summary>
        /// These start at -1 while the other report indices start at 0.
        /// </summary>
        private int _citationOpenCategoryIndex = -1;
        private int _arrestOpenCategoryIndex = -1;
        private int _citationCategoryScroll;
        private int _citationItemScroll;
        private int _arrestCategoryScroll;
        private int _arrestItemScroll;
        private bool _reportSelectedWindowOpen;
        private int _reportSelectedScroll;
        private const int ReportVisibleRows = 5;
        private int _courtCaseIndex;
        private string _legalDetailTitle = string.Empty;
        private string _legalDetailSubtitle = string.Empty;
        private string _legalDetailFine = string.Empty;
        private string _legalDetailSentence = string.Empty;
        private string _legalDetailProbation = string.Empty;
        private string _legalDetailOutcome = string.Empty;
        private string _legalDetailNarrative = string.Empty;
        private string _legalDetailSource = string.Empty;
        private bool _legalDetailWindowOpen;
        private bool _legalCatalogLoaded;
        private DateTime _offensesLastWriteUtc;
        private DateTime _chargesLastWriteUtc;
        private DateTime _courtLastWriteUtc;
        private string _lastCadStatus = "Ready";
        private bool _upWasDown;
        private bool _downWasDown;
        private bool _enterWasDown;
        private bool _backWasDown;
        private bool _tabWasDown;
        private bool _deleteWasDown;
        private bool _leftMouseWasDown;
        private bool _keyboardInputActive;
        private string _keyboardInputField;
        private string _keyboardInputValue = string.Empty;
        private int _keyboardInputMaxLength;
        private int _keyboardInputCursorIndex;
        private readonly Dictionary<Keys, bool> _textKeyStates = new Dictionary<Keys, bool>();
        private readonly Dictionary<Keys, bool> _textRepeatKeyStates = new Dictionary<Keys, bool>();
        private readonly Dictionary<Keys, DateTime> _textRepeatNextTimes = new Dictionary<Keys, DateTime>();
        private int _pedHeadshotHandle = -1;
        private string _pedHeadshotTxd;
        private Ped _pedHeadshotPed;
        private uint _lastPedPreviewRefreshTime;
        private bool _placementMode;
        private bool _placementDragging;
        private bool _virtualCursorReady;
        private int _virtualCursorX;
        private int _virtualCursorY;
        private int _dragOffsetX;
        private int _dragOffsetY;
        private uint _lastPlacementHelpTime;
        /// <summary>
        /// Set by Close so that Process, after HandleInput, can tell that a close happened during
        /// this frame's input handling and hide the canvas instead of drawing it. Open, the
        /// placement editor and Process clear it again.
        /// </summary>
        private bool _closeRequestedThisFrame;
        private bool _cadPauseApplied;
        /// <summary>
        /// These three flags record which parts of the modal pause were applied. ReleaseCadPause
        /// reads them to decide whether there is anything to undo.
        /// </summary>
        private bool _gamePauseApplied;
        private bool _entityFreezeApplied;
        /// <summary>
        /// The ped and vehicle captured on the first freeze, so that the release unfreezes those
        /// same entities even if the player's current vehicle has changed since.
        /// </summary>
        private Ped _frozenPlayerPed;
        private Vehicle _frozenPlayerVehicle;
        /// <summary>
        /// Game time of the last Close; Open ignores requests that come within 350 ms of it.
        /// </summary>
        private uint _lastClosedGameTime;
        private uint _lastActiveCalloutProbeTime;
        private bool _activeCalloutProbeComplete;
        private string _lastActiveCalloutSourceText = "Unavailable";
        private ActiveCalloutSnapshot _activeCalloutSnapshot;
        private const uint ActiveCalloutProbeIntervalMs = 750;

        private bool _trafficStopSessionActive;
        private Ped _trafficStopSessionSuspect;
        private Vehicle _trafficStopSessionVehicle;
        private string _trafficStopSessionPlate = string.Empty;
        private string _trafficStopSessionVehicleName = string.Empty;

        /// <summary>
        /// Win32 imports for reading the screen cursor position, converting it to window client
        /// coordinates, and getting the foreground window and its client size.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(out POINT lpPoint);

        [DllImport("user32.dll")]
        private static extern bool ScreenToClient(IntPtr hWnd, ref POINT lpPoint);

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern bool GetClientRect(IntPtr hWnd, out RECT lpRect);

        private RAGENativeUI.MenuPool _pauseMenuPool;
        private RAGENativeUI.UIMenu _pauseMainMenu;
        private RAGENativeUI.UIMenu _pauseVehicleMenu;
        private RAGENativeUI.UIMenu _pausePersonMenu;
        private RAGENativeUI.UIMenu _pauseFirearmMenu;
        private RAGENativeUI.UIMenu _pauseTrafficStopMenu;
        private RAGENativeUI.UIMenu _pauseEvidenceMenu;
        private RAGENativeUI.UIMenu _pauseReportsMenu;
        private RAGENativeUI.UIMenu _pauseCitationMenu;
        private RAGENativeUI.UIMenu _pauseArrestMenu;
        private RAGENativeUI.UIMenu _pauseCourtMenu;
        private RAGENativeUI.UIMenu _pauseCaseFilesMenu;
        private RAGENativeUI.UIMenu _pauseShiftHistoryMenu;
        private RAGENativeUI.UIMenu _pauseSystemMenu;
        private RAGENativeUI.UIMenu _pauseAlertsMenu;
        private RAGENativeUI.UIMenu _pauseActiveMenu;
        private bool _pauseMenusReady;
        private bool _pauseBackWasDown;
        private bool _pauseDeleteWasDown;
        private int _pauseComputerTabIndex;
        private int _pauseComputerRowIndex;
        private bool _pauseQWasDown;
        private bool _pauseEWasDown;
        private bool _pauseLeftWasDown;
        private bool _pauseRightWasDown;
        /// <summary>
        /// Pause layout constants, in pixels of the 1920x1080 space. The X/Y values are top-left
        /// edges, and the draw calls pass centres derived from them.
        /// </summary>
        private const int PauseComputerShellX = 258;
        private const int PauseComputerShellY = 86;
        private const int PauseComputerShellW = 1398;
        private const int PauseComputerShellH = 818;
        private const int PauseComputerPanelX = 286;
        private const int PauseComputerTabY = 132;
        private const int PauseComputerTabW = 148;
        private const int PauseComputerTabH = 36;
        private const int PauseComputerRowX = 286;
        private const int PauseComputerRowY = 218;
        private const int PauseComputerRowW = 430;
        private const int PauseComputerRowH = 34;
        /// <summary>
        /// Each list row advances by RowH + RowGap = 37 pixels.
        /// </summary>
        private const int PauseComputerRowGap = 3;
        private const int PauseComputerDetailsX = 742;
        private const int PauseComputerDetailsY = 190;
        private const int PauseComputerDetailsW = 624;
        private const int PauseComputerDetailsH = 610;
        private const int PauseComputerAlertRailX = 1388;
        private const int PauseComputerAlertRailY = 190;
        private const int PauseComputerAlertRailW = 240;
        private const int PauseComputerAlertRailH = 610;

        /// <summary>
        /// Stores the shared context; the selected-alert index starts at -1 (none) to match what
        /// Open resets it to.
        /// </summary>
        public CadController(PatrolSuiteContext context)
        {
            _context = context;
            _selectedAlprAlertIndex = -1;
        }

        public bool IsPlacementMode
        {
            get { return _placementMode; }
        }

        public bool IsVisible
        {
            get { return _visible; }
        }

        /// <summary>
        /// Builds the home page item list; this must run before the first draw so the list is not
        /// empty.
        /// </summary>
        public void Initialize()
        {
            RebuildHomeItems();
        }

        /// <summary>
        /// Shows the computer on its Home page with the selection reset. It does nothing during the
        /// reopen debounce or when CanOpen refuses.
        /// </summary>
        public void Open()
        {
            // Unsigned subtraction: if Close happened at 10000, a request at 10200 gives 200 and
            // is ignored, while one at 10350 gives 350 and passes.
            if (Game.GameTime - _lastClosedGameTime < 350u)
            {
                return;
            }

            if (!CanOpen())
            {
                return;
            }

            _closeRequestedThisFrame = false;
            _visible = true;
            _activePage = "Home";
            _selectedIndex = 0;
            _selectedAlprAlertIndex = -1;
            // Clears any legal detail popup left from the previous session.
            CloseLegalDetailWindow();

            // Right after opening, this is true in Pause mode, so other systems see the input as
            // captured from the first frame on.
            if (ShouldCadOwnInput())
            {
                SetCadInputCaptured(true);
            }

            // Pause mode uses the menu-driven computer, which ProcessPauseComputerMenu then runs
            // each frame.
            if (IsPauseDisplayMode())
            {
                OpenPauseComputerMenu();
            }
        }

        public void Toggle()
        {
            if (_visible)
            {
                Close();
            }
            else
            {
                Open();
            }
        }

        /// <summary>
        /// Tears down every piece of per-session state: placement, legal popup, text entry,
        /// headshot, pause menus, the game pause and freezes, and the canvas.
        /// </summary>
        public void Close()
        {
            _visible = false;
            _placementMode = false;
            _placementDragging = false;
            // Lets Process skip this frame's Draw when the close came from inside HandleInput.
            _closeRequestedThisFrame = true;
            _lastClosedGameTime = Game.GameTime;
            CloseLegalDetailWindow();
            EndKeyboardInput();
            ClearPedHeadshot();
            ClosePauseComputerMenus();
            ReleaseCadPause();
            _rawCanvasRenderer.HideNow();
        }

        /// <summary>
        /// Switches to the display placement editor and hides the computer itself. From then on
        /// Process routes every frame to HandlePlacementEditor until placement mode is cleared.
        /// </summary>
        public void OpenDisplayPlacementEditor()
        {
            _placementMode = true;
            _placementDragging = false;
            _visible = false;
            _closeRequestedThisFrame = false;
            ClosePauseComputerMenus();
            ReleaseCadPause();
            _rawCanvasRenderer.HideNow();
            _lastPlacementHelpTime = 0;
            // Gives the virtual cursor a starting position before the first editor frame.
            SeedPlacementCursor();
        }

        /// <summary>
        /// Per-frame entry point. The order matters: placement mode wins over everything, a hidden
        /// CAD only makes sure the pause and canvas are released, the vehicle check runs before any
        /// drawing, and Pause mode returns before the Live path.
        /// </summary>
        public void Process()
        {
            if (_placementMode)
            {
                // Called every frame here so that no pause or freeze survives into placement
                // editing.
                ReleaseCadPause();
                HandlePlacementEditor();
                return;
            }

            if (!_visible)
            {
                ReleaseCadPause();
                _rawCanvasRenderer.HideNow();
                // Drops a close flag left from an earlier frame so it cannot suppress drawing
                // after the next Open.
                _closeRequestedThisFrame = false;
                return;
            }

            // Leaving the emergency vehicle force-closes the computer and tells the player why.
            if (!EmergencyVehicleGuard.IsPlayerInEmergencyVehicle())
            {
                Close();
                Game.DisplayNotification("~b~CompuPro~s~ disconnected. Emergency vehicle required.");
                return;
            }

            if (IsPauseDisplayMode())
            {
                ProcessPauseComputerMenu();
                return;
            }

            // Live path: if the mode setting changed from Pause to Live while open, this removes
            // the pause menus first, and ApplyCadPauseIfNeeded then lifts the hard pause.
            ClosePauseComputerMenus();
            ApplyCadPauseIfNeeded();
            HandleInput();

            // HandleInput can call Close or change _visible, so this check is done again before
            // drawing.
            if (!_visible || _closeRequestedThisFrame)
            {
                _rawCanvasRenderer.HideNow();
                _closeRequestedThisFrame = false;
                return;
            }

            Draw(false);
        }

        /// <summary>
        /// Best-effort cleanup for plugin unload; any exception is swallowed so the unload is not
        /// interrupted.
        /// </summary>
        public void Shutdown()
        {
            try
            {
                ClosePauseComputerMenus();
                ReleaseCadPause();
                _rawCanvasRenderer.HideNow();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Keeps pause and input capture in line with the current state. In Pause mode it reapplies
        /// the hard pause each frame. In Live mode it releases any leftover pause and captures
        /// input only while a text field is being typed into, disabling gameplay controls so the
        /// keystrokes do not reach the game.
        /// </summary>
        private void ApplyCadPauseIfNeeded()
        {
            try
            {
                if (!_visible)
                {
                    ReleaseCadPause();
                    return;
                }

                if (IsPauseDisplayMode())
                {
                    ApplyCadHardModalPauseFrame(true);
                    SetCadInputCaptured(true);
                    _cadPauseApplied = true;
                    return;
                }

                // Leftovers can remain from a Pause session if the mode setting changed while the
                // computer was open.
                if (_cadPauseApplied || _gamePauseApplied || _entityFreezeApplied)
                {
                    ReleaseCadPause();
                }

                bool typing = _keyboardInputActive;
                // Capture is also released here when typing stops, so game controls come back
                // straight away.
                SetCadInputCaptured(typing);
                if (typing)
                {
                    ApplyNativeCursorFrame();
                    DisableAllGameplayControls();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// True only while visible and either in Pause mode or typing; any exception counts as not
        /// owning input.
        /// </summary>
        private bool ShouldCadOwnInput()
        {
            try
            {
                return _visible && (IsPauseDisplayMode() || _keyboardInputActive);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Applies one frame of the modal pause. Pausing and control disabling sit in separate try
        /// blocks, so a failure while pausing still leaves the controls disabled. When
        /// preserveMenuControls is true it disables controls in a way meant to keep the pause menus
        /// usable; otherwise it takes the cursor and disables everything.
        /// </summary>
        private void ApplyCadHardModalPauseFrame(bool preserveMenuControls)
        {
            try
            {
                TrySetGamePaused(true);
                NativeFunction.Natives.SET_TIME_SCALE(0f);
                FreezePlayerEntityFrame();
            }
            catch
            {
            }

            try
            {
                if (preserveMenuControls)
                {
                    DisablePauseComputerGameplayControls();
                }
                else
                {
                    ApplyNativeCursorFrame();
                    DisableAllGameplayControls();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Tries the RAGE Game.IsPaused property first and falls back to the SET_GAME_PAUSED native
        /// only if that throws.
        /// </summary>
        private void TrySetGamePaused(bool paused)
        {
            try
            {
                Game.IsPaused = paused;
                // The flag is only ever set to true here, never cleared, even when unpausing;
                // ReleaseCadPause clears it in its finally block.
                _gamePauseApplied = paused || _gamePauseApplied;
                return;
            }
            catch
            {
            }

            try
            {
                NativeFunction.Natives.SET_GAME_PAUSED(paused);
                _gamePauseApplied = paused || _gamePauseApplied;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Called every frame while paused and sets the frozen state again each time. The ped and
        /// vehicle references are stored only on the first freeze of a session, so later frames do
        /// not replace what will be released.
        /// </summary>
        private void FreezePlayerEntityFrame()
        {
            try
            {
                Ped player = Game.LocalPlayer.Character;
                if (player == null || !player.Exists())
                {
                    return;
                }

                if (!_entityFreezeApplied)
                {
                    _frozenPlayerPed = player;
                }

                player.IsPositionFrozen = true;

                // The vehicle lookup has its own try, so a failure there still leaves the ped
                // frozen and the flag set.
                Vehicle vehicle = null;
                try
                {
                    if (player.IsInAnyVehicle(false))
                    {
                        vehicle = player.CurrentVehicle;
                    }
                }
                catch
                {
                    vehicle = null;
                }

                if (vehicle != null && vehicle.Exists())
                {
                    if (!_entityFreezeApplied)
                    {
                        _frozenPlayerVehicle = vehicle;
                    }

                    vehicle.IsPositionFrozen = true;
                }

                _entityFreezeApplied = true;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Unfreezes the recorded ped and vehicle, each in its own try so one failure does not
        /// block the other. It then drops both references and clears the freeze flag.
        /// </summary>
        private void ReleaseFrozenEntities()
        {
            if (!_entityFreezeApplied)
            {
                return;
            }

            try
            {
                if (_frozenPlayerPed != null && _frozenPlayerPed.Exists())
                {
                    _frozenPlayerPed.IsPositionFrozen = false;
                }
            }
            catch
            {
            }

            try
            {
                if (_frozenPlayerVehicle != null && _frozenPlayerVehicle.Exists())
                {
                    _frozenPlayerVehicle.IsPositionFrozen = false;
                }
            }
            catch
            {
            }

            _frozenPlayerPed = null;
            _frozenPlayerVehicle = null;
            _entityFreezeApplied = false;
        }

        /// <summary>
        /// A null context is ignored; this flag is how the rest of the plugin learns that the
        /// computer owns input.
        /// </summary>
        private void SetCadInputCaptured(bool captured)
        {
            try
            {
                if (_context != null)
                {
                    _context.CadInputCaptured = captured;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Input capture is cleared first and on every call. The remaining steps run only when some
        /// pause flag is set, which keeps it cheap to call every frame.
        /// </summary>
        private void ReleaseCadPause()
        {
            SetCadInputCaptured(false);

            if (!_cadPauseApplied && !_gamePauseApplied && !_entityFreezeApplied)
            {
                return;
            }

            try
            {
                // Undoes the SET_TIME_SCALE(0) from the hard pause frame.
                NativeFunction.Natives.SET_TIME_SCALE(1f);
            }
            catch
            {
            }

            try
            {
                if (_gamePauseApplied)
                {
                    TrySetGamePaused(false);
                }
            }
            catch
            {
            }

            try
            {
                try
                {
                    ReleaseFrozenEntities();
                }
                catch
                {
                }
            }
            finally
            {
                // Cleared in finally so the flags reset even if unfreezing throws;
                // _entityFreezeApplied is cleared inside ReleaseFrozenEntities instead.
                _cadPauseApplied = false;
                _gamePauseApplied = false;
            }
        }

        /// <summary>
        /// Pause mode means the config value equals "Pause" with case ignored. Any other value, a
        /// null config path or an exception means Live.
        /// </summary>
        private bool IsPauseDisplayMode()
        {
            try
            {
                return _context != null
                    && _context.Config != null
                    && _context.Config.PatrolLinkCad != null
                    && string.Equals(_context.Config.PatrolLinkCad.CompuProDisplayMode, "Pause", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        private string GetCompuProDisplayMode()
        {
            return IsPauseDisplayMode() ? "Pause" : "Live";
        }

        /// <summary>
        /// While typing, only the backdrop and keyboard overlay are drawn. Otherwise the selection
        /// is clamped to the current rows before any panel uses it, so the highlight and details
        /// refer to an existing row.
        /// </summary>
        private void DrawPauseComputerShell()
        {
            if (_keyboardInputActive)
            {
                DrawPauseComputerBackdrop();
                DrawPauseKeyboardInputOverlay();
                return;
            }

            List<PauseComputerRow> rows = GetPauseComputerRows();
            ClampPauseComputerSelection(rows);
            DrawPauseComputerBackdrop();
            DrawPauseComputerTabs();
            DrawPauseComputerRows(rows);
            DrawPauseComputerDetails(rows);
            DrawPauseComputerAlertRail();
            DrawPauseComputerContextStrip();
            DrawPauseComputerInstructions();
            DrawPauseLegalDetailOverlay();
        }

        /// <summary>
        /// DrawPauseRectPx takes centre coordinates. For example, the shell at centre 957 with
        /// width 1398 spans 258 to 1656, matching PauseComputerShellX. The list panel at 501 with
        /// width 430 spans 286 to 716, matching PauseComputerRowX. Details at 1054 with width 624
        /// start at 742, and the rail at 1508 with width 240 starts at 1388.
        /// </summary>
        private void DrawPauseComputerBackdrop()
        {
            CadPalette palette = GetCurrentPalette();

            DrawPauseRectPx(960, 540, VirtualScreenWidth, VirtualScreenHeight, 0, 0, 0, 218);
            DrawPauseRectPx(957, 495, PauseComputerShellW, PauseComputerShellH, palette.HeaderR, palette.HeaderG, palette.HeaderB, 246);
            DrawPauseRectPx(957, 114, PauseComputerShellW, 56, palette.SidebarR, palette.SidebarG, palette.SidebarB, 244);
            DrawPauseRectPx(957, 880, PauseComputerShellW, 48, palette.SidebarR, palette.SidebarG, palette.SidebarB, 242);
            DrawPauseRectPx(957, 143, PauseComputerShellW, 2, palette.AccentR, palette.AccentG, palette.AccentB, 230);
            DrawPauseRectPx(957, 855, PauseComputerShellW, 1, palette.AccentR, palette.AccentG, palette.AccentB, 190);

            DrawPauseTextPx("COMPU", 292, 99, 0.36f, palette.AccentTextR, palette.AccentTextG, palette.AccentTextB, 248, false);
            DrawPauseTextPx("PRO", 390, 99, 0.36f, palette.AccentR, palette.AccentG, palette.AccentB, 248, false);
            DrawPauseTextPx("COMPUTER SYSTEM", 500, 105, 0.255f, palette.AccentR, palette.AccentG, palette.AccentB, 240, false);
            DrawPauseTextPx("PAUSED / INPUT LOCKED", 1404, 104, 0.225f, 214, 230, 242, 225, false);

            DrawPauseRectPx(501, 504, PauseComputerRowW, 640, palette.PanelR, palette.PanelG, palette.PanelB, 244);
            DrawPauseRectPx(501, 191, PauseComputerRowW, 42, palette.SidebarR, palette.SidebarG, palette.SidebarB, 242);
            DrawPauseRectPx(501, 213, PauseComputerRowW, 2, palette.AccentR, palette.AccentG, palette.AccentB, 205);
            DrawPauseTextPx(GetPauseComputerLeftPanelTitle(), 300, 176, 0.23f, palette.AccentR, palette.AccentG, palette.AccentB, 245, false);

            DrawPauseRectPx(1054, 495, PauseComputerDetailsW, PauseComputerDetailsH, palette.PanelR, palette.PanelG, palette.PanelB, 244);
            DrawPauseRectPx(1054, 216, PauseComputerDetailsW, 52, palette.SidebarR, palette.SidebarG, palette.SidebarB, 242);
            DrawPauseRectPx(1054, 242, PauseComputerDetailsW, 2, palette.AccentR, palette.AccentG, palette.AccentB, 210);

            DrawPauseRectPx(1508, 495, PauseComputerAlertRailW, PauseComputerAlertRailH, palette.PanelR, palette.PanelG, palette.PanelB, 244);
            DrawPauseRectPx(1508, 216, PauseComputerAlertRailW, 52, palette.SidebarR, palette.SidebarG, palette.SidebarB, 242);
            DrawPauseRectPx(1508, 242, PauseComputerAlertRailW, 2, palette.AccentR, palette.AccentG, palette.AccentB, 210);
        }

        /// <summary>
        /// Tabs are spaced 153 px apart and are 148 px wide, leaving a 5 px gap. Each is centred at
        /// tabX + 74, half its width; for example, tab 2 starts at 286 + 306 = 592 and is centred
        /// at 666. The selected tab gets the selected fill and a thicker, brighter accent line.
        /// </summary>
        private void DrawPauseComputerTabs()
        {
            CadPalette palette = GetCurrentPalette();
            int startX = PauseComputerPanelX;
            int tabY = PauseComputerTabY;

            for (int i = 0; i < PauseComputerTabs.Length; i++)
            {
                bool selected = i == _pauseComputerTabIndex;
                int tabX = startX + i * 153;
                int fillR = selected ? palette.SelectedR : palette.SidebarR;
                int fillG = selected ? palette.SelectedG : palette.SidebarG;
                int fillB = selected ? palette.SelectedB : palette.SidebarB;
                int fillA = selected ? 238 : 226;

                DrawPauseRectPx(tabX + 74, tabY + 18, PauseComputerTabW, PauseComputerTabH, fillR, fillG, fillB, fillA);
                DrawPauseRectPx(tabX + 74, tabY - 1, PauseComputerTabW, selected ? 5 : 2, palette.AccentR, palette.AccentG, palette.AccentB, selected ? 245 : 175);
                DrawPauseRectPx(tabX + 74, tabY + PauseComputerTabH, PauseComputerTabW, 1, palette.AccentR, palette.AccentG, palette.AccentB, selected ? 180 : 88);
                DrawPauseTextPx(
                    GetPauseTabDisplayName(PauseComputerTabs[i]),
                    tabX + 74,
                    tabY + 10,
                    0.198f,
                    selected ? palette.AccentTextR : 224,
                    selected ? palette.AccentTextG : 234,
                    selected ? palette.AccentTextB : 244,
                    245,
                    true);
            }
        }

        /// <summary>
        /// Shows a window of 15 rows. Once the selection passes row 14, the window scrolls so the
        /// selected row stays last; for example, index 20 gives firstRow 6, showing rows 6 to 20.
        /// </summary>
        private void DrawPauseComputerRows(List<PauseComputerRow> rows)
        {
            CadPalette palette = GetCurrentPalette();
            int visibleRows = 15;
            int firstRow = 0;
            if (_pauseComputerRowIndex >= visibleRows)
            {
                firstRow = _pauseComputerRowIndex - visibleRows + 1;
            }

            for (int i = 0; i < visibleRows && firstRow + i < rows.Count; i++)
            {
                PauseComputerRow row = rows[firstRow + i];
                bool selected = firstRow + i == _pauseComputerRowIndex;
                // Row Action values "Header" and "Info" change styling, matched with case ignored;
                // header rows never get selection highlighting.
                bool isHeader = string.Equals(row.Action, "Header", StringComparison.OrdinalIgnoreCase);
                bool isInfo = string.Equals(row.Action, "Info", StringComparison.OrdinalIgnoreCase);
                // Rows step 37 px from y 218. Rectangles are centred at rowY + 17, roughly half
                // the 34 px row height.
                int rowY = PauseComputerRowY + i * (PauseComputerRowH + PauseComputerRowGap);

                if (isHeader)
                {
                    DrawPauseRectPx(501, rowY + 17, PauseComputerRowW, PauseComputerRowH, palette.SelectedR, palette.SelectedG, palette.SelectedB, 210);
                    DrawPauseRectPx(290, rowY + 17, 8, PauseComputerRowH, palette.AccentR, palette.AccentG, palette.AccentB, 230);
                    DrawPauseTextPx(row.Label, 302, rowY + 8, 0.215f, palette.AccentTextR, palette.AccentTextG, palette.AccentTextB, 245, false);
                    continue;
                }

                int fillR = selected ? palette.SelectedR : palette.PanelR;
                int fillG = selected ? palette.SelectedG : palette.PanelG;
                int fillB = selected ? palette.SelectedB : palette.PanelB;
                int fillA = selected ? 232 : isInfo ? 198 : 214;

                DrawPauseRectPx(501, rowY + 17, PauseComputerRowW, PauseComputerRowH, fillR, fillG, fillB, fillA);
                DrawPauseRectPx(290, rowY + 17, selected ? 8 : 3, 30, palette.AccentR, palette.AccentG, palette.AccentB, selected ? 245 : 118);
                DrawPauseRectPx(501, rowY + PauseComputerRowH, PauseComputerRowW, 1, palette.AccentR, palette.AccentG, palette.AccentB, selected ? 150 : 72);

                int labelR = selected ? palette.AccentTextR : 116;
                int labelG = selected ? palette.AccentTextG : 204;
                int labelB = selected ? palette.AccentTextB : 255;
                int valueR = selected ? 250 : 238;
                int valueG = selected ? 250 : 238;
                int valueB = selected ? 250 : 238;

                // With a value, the label is cut to 22 characters and the value to 34 and placed
                // in two columns. Without one, the label alone may use 48 characters.
                if (!string.IsNullOrWhiteSpace(row.Value))
                {
                    DrawPauseTextPx(Shorten(row.Label, 22), 303, rowY + 8, 0.218f, labelR, labelG, labelB, 248, false);
                    DrawPauseTextPx(Shorten(row.Value, 34), 474, rowY + 8, 0.218f, valueR, valueG, valueB, 248, false);
                }
                else
                {
                    DrawPauseTextPx(Shorten(row.Label, 48), 303, rowY + 8, 0.222f, valueR, valueG, valueB, 248, false);
                }
            }

            // The position counter appears only when the list overflows. It sits below the last
            // visible row at 218 + 15 × 37 + 14 = 787.
            if (rows.Count > visibleRows)
            {
                DrawPauseTextPx(
                    (_pauseComputerRowIndex + 1).ToString() + " / " + rows.Count.ToString(),
                    658,
                    PauseComputerRowY + visibleRows * (PauseComputerRowH + PauseComputerRowGap) + 14,
                    0.2f,
                    230,
                    235,
                    240,
                    235,
                    false);
            }
        }
    }
}
