/*
 * Starts sessions and checks what the plugin sets up for itself: the loaded notification, its log,
 * its XML data files, and a Config.ini with every section and default values. It also checks that
 * stopping writes the config again. The other tests check that a changed menu key takes effect,
 * that an unreadable value falls back to its default, and how the main menu lists modules,
 * switches them, reports record providers and hands over to the computer.
 */
using System.IO;
using System.Linq;
using Rage;
using Xunit;

namespace PatrolSuite.Tests
{
    public class StartupTests
    {
        [Fact]
        public void StartMakesTheFilesAndNotifiesAndQuitSavesTheConfig()
        {
            using (GameSession session = new GameSession())
            {
                Assert.Contains("NOTIFICATION: ~b~Patrol Suite~s~ loaded.", session.Messages);
                Assert.True(File.Exists(Path.Combine(session.PluginFolder, "Logs", "PatrolSuite.log")));
                Assert.True(File.Exists(Path.Combine(session.PluginFolder, "PatrolSuite.Offenses.xml")));
                Assert.True(File.Exists(Path.Combine(session.PluginFolder, "PatrolSuite.Charges.xml")));
                Assert.True(File.Exists(Path.Combine(session.PluginFolder, "Runtime", "PatrolSuite.Data.xml")));
                string ini = File.ReadAllText(session.ConfigPath);
                foreach (string section in new[] { "General", "Modules", "Integrations", "PatrolLinkCad", "PatrolTools", "VehicleControl", "PatrolHud", "Aftermath", "Menu", "Saving" })
                    Assert.Contains("[" + section + "]", ini);
                Assert.Contains("OpenMainMenuKey=O", ini);
                Assert.Contains("FuelConsumptionMultiplier=500", ini);

                // The config is deleted before Stop, so finding it afterwards proves that quitting
                // writes it anew; the host log must also show that the main fiber ended.
                File.Delete(session.ConfigPath);
                session.Stop();

                Assert.True(File.Exists(session.ConfigPath));
                Assert.Contains("Main fiber ended.", File.ReadAllText(Path.Combine(session.GameFolder, "RagePluginHook.log")));
            }
        }

        [Fact]
        public void ChangedMenuKeyTakesEffectAndAnUnreadableValueKeepsTheDefault()
        {
            using (GameSession session = new GameSession(folder =>
            {
                string pluginFolder = Path.Combine(folder, "plugins", "LSPDFR", "PatrolSuite");
                Directory.CreateDirectory(pluginFolder);
                // The menu key is moved to P, and PrimaryColorR is given text that is not a
                // number.
                File.WriteAllText(Path.Combine(pluginFolder, "Config.ini"), "[General]\nOpenMainMenuKey=P\n[Menu]\nPrimaryColorR=lots\n");
            }))
            {
                session.Run("press LControlKey+O");
                Assert.DoesNotContain("MENU Patrol Suite", session.Screen);

                session.Run("press LControlKey+P");
                Assert.Contains("MENU Patrol Suite - Main Menu [banner #202020, background #101010]", session.Screen);

                string ini = File.ReadAllText(session.ConfigPath);
                Assert.Contains("OpenMainMenuKey=P", ini);
                Assert.Contains("PrimaryColorR=32", ini);
            }
        }

        [Fact]
        public void MainMenuListsModulesSwitchesThemAndShowsTheProviderStatus()
        {
            using (GameSession session = new GameSession())
            {
                session.Run("press LControlKey+O");
                Assert.Contains("Aftermath Control [Off]", session.Screen);
                Assert.Contains("Records: Native active / Auto provider selection", session.Screen);

                session.Select("Aftermath Control");
                Assert.Contains("MENU Aftermath Control", session.Screen);
                // Selecting Off for Aftermath Control only logs that the module is parked.
                session.Select("Enabled: Off");
                Assert.Contains("Aftermath Control is parked for now.", session.ReadLog());

                session.Run("press Back");
                Assert.Contains("MENU Patrol Suite", session.Screen);
                // Selecting the Records line sends each record provider's status as one
                // notification.
                session.Select("Records:");
                Assert.Contains("StopThePed: unavailable | Policing Redefined: unavailable | Native: ready", session.Messages);

                // The same key closes the menu again.
                session.Run("press LControlKey+O");
                Assert.DoesNotContain("MENU", session.Screen);

                // Opening the computer closes the menu, so the next keys move the computer alone.
                session.Run("wait 25", "press LControlKey+O");
                session.Select("CompuPro");
                session.Select("Open CompuPro");
                Assert.DoesNotContain("MENU", session.Screen);
                session.Run("press Down", "press Return");
                Assert.Contains("PERSON SEARCH", session.Screen);
            }
        }
    }
}
