/*
 * Connects the plugin to LSPDFR's lifecycle. Initialize builds and initializes a
 * PatrolSuitePlugin, then starts a named game fiber that calls its Tick once per frame. The fiber
 * keeps looping until Finally sets the stop flag, the plugin reference is cleared, or the plugin
 * reports it is no longer running. If startup throws, the error is logged and the player is
 * notified.
 */
namespace PatrolSuite
{
    using System;
    using LSPD_First_Response.Mod.API;
    using Rage;

    public class EntryPoint : Plugin
    {
        private static PatrolSuitePlugin _plugin;
        private static GameFiber _mainFiber;
        private static bool _stopping;

        public override void Initialize()
        {
            Game.LogTrivial("[PatrolSuite] LSPDFR Initialize reached.");
            // Cleared here so that a second Initialize after Finally starts a working loop again.
            _stopping = false;

            try
            {
                _plugin = new PatrolSuitePlugin();
                _plugin.Initialize();

                _mainFiber = GameFiber.StartNew(delegate
                {
                    Game.LogTrivial("[PatrolSuite] Main fiber started.");

                    // Finally ends the loop in three ways: it sets the flag, Shutdown clears
                    // IsRunning, and the reference is set to null.
                    while (!_stopping && _plugin != null && _plugin.IsRunning)
                    {
                        try
                        {
                            _plugin.Tick();
                        }
                        catch (Exception ex)
                        {
                            Game.LogTrivial("[PatrolSuite] Tick exception: " + ex);
                        }

                        // Yielding every pass hands control back to the game; without it the loop
                        // would never let a frame finish.
                        GameFiber.Yield();
                    }

                    Game.LogTrivial("[PatrolSuite] Main fiber ended.");
                }, "PatrolSuite_MainFiber");
            }
            catch (Exception ex)
            {
                // When plugin initialization throws, no fiber is started, but _plugin still holds
                // the half-built instance, so Finally will call Shutdown on it.
                Game.LogTrivial("[PatrolSuite] Fatal startup exception: " + ex);
                Game.DisplayNotification("~r~Patrol Suite failed to start.~s~ Check RagePluginHook.log.");
            }
        }

        public override void Finally()
        {
            Game.LogTrivial("[PatrolSuite] LSPDFR Finally reached.");
            _stopping = true;

            try
            {
                if (_plugin != null)
                {
                    _plugin.Shutdown();
                    _plugin = null;
                }
            }
            catch (Exception ex)
            {
                Game.LogTrivial("[PatrolSuite] Shutdown exception: " + ex);
            }

            // The fiber is not aborted here; it stops by itself when the loop condition next
            // fails.
            _mainFiber = null;
        }
    }
}
