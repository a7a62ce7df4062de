/*
 * Gives the UI tests a single way to drive the plug-in. The constructor seeds the game folder
 * through the optional hook before Host.Program.Start, so files written there are what the plug-in
 * reads when it starts. Tests then send host commands and read HostControl's last frame text and
 * message list. The host world and HostControl are static, and the assembly attribute runs tests
 * one at a time so sessions never overlap.
 */
using System;
using System.IO;
using System.Linq;
using LSPD_First_Response.Mod.API;
using Rage;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PatrolSuite.Tests
{
    /// <summary>
    /// Starts the plug-in in the host example's world, in a fresh game folder, and drives it with
    /// the host's own commands; Dispose calls Finally and removes the folder.
    /// </summary>
    internal sealed class GameSession : IDisposable
    {
        /// <summary>
        /// The working directory is captured at construction so Dispose can put it back for the
        /// tests that follow.
        /// </summary>
        private readonly string _previousDirectory = Environment.CurrentDirectory;
        private bool _stopped;

        public GameSession(Action<string> prepareGameFolder = null)
        {
            GameFolder = Path.Combine(Path.GetTempPath(), "PatrolSuiteTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(GameFolder);
            if (prepareGameFolder != null)
                prepareGameFolder(GameFolder);
            // Discards the host's text output.
            HostControl.Output = delegate { };
            Plugin = Host.Program.Start(GameFolder);
            // A short host wait lets the plug-in run its first updates before any assertion.
            Run("wait 2");
        }

        public string GameFolder { get; private set; }
        public Plugin Plugin { get; private set; }

        public string PluginFolder
        {
            get { return Path.Combine(GameFolder, "plugins", "LSPDFR", "PatrolSuite"); }
        }

        public string ConfigPath
        {
            get { return Path.Combine(PluginFolder, "Config.ini"); }
        }

        public Ped Player
        {
            get { return Game.LocalPlayer.Character; }
        }

        /// <summary>Runs host commands, one a line.</summary>
        public void Run(params string[] commands)
        {
            foreach (string command in commands)
                Host.Commands.Run(command);
        }

        public string Screen
        {
            get { return string.Join("\n", HostControl.LastFrameText); }
        }

        public string Messages
        {
            get { return string.Join("\n", HostControl.Messages); }
        }

        /// <summary>Moves the selection of the open menu to the item that starts with the text and selects it.</summary>
        public void Select(string itemStart)
        {
            // Moves down at most 60 times; if the wanted item is never highlighted, the exception
            // shows the whole screen.
            for (int i = 0; i < 60; i++)
            {
                // The highlighted menu line starts with '> '. If no line has it, no menu is open
                // and the test fails at once.
                string selected = HostControl.LastFrameText.FirstOrDefault(t => t.StartsWith("> "));
                Assert.NotNull(selected);
                // This is an ordinal prefix match on the text after the marker, so 'Auto lock:
                // Off' does not match while the item reads On.
                if (selected.Substring(2).StartsWith(itemStart, StringComparison.Ordinal))
                {
                    Run("press Return");
                    return;
                }

                Run("press Down");
            }

            throw new InvalidOperationException("No menu item starts with " + itemStart + "\n" + Screen);
        }

        public string ReadLog()
        {
            // FileShare.ReadWrite lets the log be read while the plug-in's logger still holds it
            // open for writing.
            using (FileStream stream = new FileStream(Path.Combine(PluginFolder, "Logs", "PatrolSuite.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }

        public void Stop()
        {
            // A test may call Stop and then Dispose calls it again; the flag makes Finally run
            // once.
            if (_stopped)
                return;
            _stopped = true;
            Plugin.Finally();
            // One more frame after Finally lets the host process the shut-down.
            HostControl.RunFrame();
        }

        public void Dispose()
        {
            Stop();
            Environment.CurrentDirectory = _previousDirectory;
            // A file that cannot be deleted leaves the folder behind instead of failing the test.
            try
            {
                Directory.Delete(GameFolder, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
