/*
 * Computes every plugin file and folder path from the process's current directory, creates the
 * folders, and moves files from earlier locations into the current layout. Initialize must run
 * before any path property is read, since each stays null until then. Every migration step
 * swallows its own exceptions, so a failed move or copy leaves the old file where it was and
 * startup continues.
 */
using System;
using System.IO;

namespace PatrolSuite.Core
{
    public static class PatrolSuitePaths
    {
        public static string GameDirectory { get; private set; }
        public static string LspdfrPluginDirectory { get; private set; }
        public static string PluginFolderPath { get; private set; }
        public static string LogsFolderPath { get; private set; }
        public static string LogFilePath { get; private set; }
        public static string ConfigFilePath { get; private set; }
        public static string SettingsFilePath { get; private set; }
        public static string OffensesFilePath { get; private set; }
        public static string ChargesFilePath { get; private set; }
        public static string InternalDataFolderPath { get; private set; }
        public static string RuntimeImagesPath { get; private set; }
        public static string RuntimeVehicleImagesPath { get; private set; }
        public static string RuntimeWeaponImagesPath { get; private set; }
        public static string RuntimePlateImagesPath { get; private set; }
        public static string RuntimeCadImagesPath { get; private set; }
        public static string CourtFilePath { get; private set; }
        public static string RuntimeDataFilePath { get; private set; }
        public static string FuelDataFilePath { get; private set; }
        public static string CadBackgroundFolderPath { get; private set; }
        public static string RawCanvasUiFolderPath { get; private set; }
        public static string RawCanvasUiTexturesPath { get; private set; }
        public static string RawCanvasUiStylesheetPath { get; private set; }

        public static void Initialize()
        {
            // The current directory is taken as the game directory, so every path depends on the
            // working directory at the moment of this call.
            GameDirectory = Directory.GetCurrentDirectory();
            LspdfrPluginDirectory = Path.Combine(GameDirectory, "plugins", "LSPDFR");
            PluginFolderPath = Path.Combine(LspdfrPluginDirectory, "PatrolSuite");
            LogsFolderPath = Path.Combine(PluginFolderPath, "Logs");
            LogFilePath = Path.Combine(LogsFolderPath, "PatrolSuite.log");
            ConfigFilePath = Path.Combine(PluginFolderPath, "Config.ini");
            SettingsFilePath = Path.Combine(PluginFolderPath, "settings.ini");
            OffensesFilePath = Path.Combine(PluginFolderPath, "PatrolSuite.Offenses.xml");
            ChargesFilePath = Path.Combine(PluginFolderPath, "PatrolSuite.Charges.xml");
            InternalDataFolderPath = Path.Combine(PluginFolderPath, "Runtime");
            RuntimeImagesPath = Path.Combine(InternalDataFolderPath, "Images");
            RuntimeVehicleImagesPath = Path.Combine(RuntimeImagesPath, "Vehicles");
            RuntimeWeaponImagesPath = Path.Combine(RuntimeImagesPath, "Weapons");
            RuntimePlateImagesPath = Path.Combine(RuntimeImagesPath, "Plates");
            RuntimeCadImagesPath = Path.Combine(RuntimeImagesPath, "CAD");
            CourtFilePath = Path.Combine(InternalDataFolderPath, "PatrolSuite.Court.xml");
            RuntimeDataFilePath = Path.Combine(InternalDataFolderPath, "PatrolSuite.Data.xml");
            FuelDataFilePath = Path.Combine(InternalDataFolderPath, "PatrolSuite.Fuel.xml");
            CadBackgroundFolderPath = Path.Combine(RuntimeImagesPath, "CAD", "Backgrounds");
            RawCanvasUiFolderPath = Path.Combine(InternalDataFolderPath, "RawCanvasUI");
            RawCanvasUiTexturesPath = Path.Combine(RawCanvasUiFolderPath, "textures");
            RawCanvasUiStylesheetPath = Path.Combine(RawCanvasUiFolderPath, "stylesheet.xml");

            // Folders are created before migration because the migration steps move files into
            // them; CreateDirectory does nothing for an existing folder, so calling Initialize
            // again is harmless.
            Directory.CreateDirectory(LspdfrPluginDirectory);
            Directory.CreateDirectory(PluginFolderPath);
            Directory.CreateDirectory(LogsFolderPath);
            Directory.CreateDirectory(InternalDataFolderPath);
            Directory.CreateDirectory(RuntimeImagesPath);
            Directory.CreateDirectory(RuntimeVehicleImagesPath);
            Directory.CreateDirectory(RuntimeWeaponImagesPath);
            Directory.CreateDirectory(RuntimeCadImagesPath);
            Directory.CreateDirectory(CadBackgroundFolderPath);
            Directory.CreateDirectory(RawCanvasUiFolderPath);
            Directory.CreateDirectory(RawCanvasUiTexturesPath);

            // Files at their earlier locations inside the plugin folder are moved to the current
            // paths.
            MigrateLegacyConfigFile(Path.Combine(PluginFolderPath, "PatrolSuite.ini"), ConfigFilePath);
            MigrateDirectoryFiles(Path.Combine(PluginFolderPath, "CADBG"), CadBackgroundFolderPath);
            MigrateDirectoryFiles(Path.Combine(PluginFolderPath, "RawCanvasUI"), RawCanvasUiFolderPath);
            MigrateInternalRuntimeFile(Path.Combine(PluginFolderPath, "PatrolSuite.Court.xml"), CourtFilePath);
            MigrateInternalRuntimeFile(Path.Combine(PluginFolderPath, "PatrolSuite.Data.xml"), RuntimeDataFilePath);
            MigrateInternalRuntimeFile(Path.Combine(PluginFolderPath, "PatrolSuite.Fuel.xml"), FuelDataFilePath);

            // This second source runs after the plugin-folder one, so when both exist the
            // plugin-folder file is moved in first and the local one then finds its destination
            // present and is deleted; for example, with both Data.xml files present, the
            // plugin-folder one becomes RuntimeDataFilePath.
            string oldLocalRuntimeFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PatrolSuite", "Runtime");
            MigrateInternalRuntimeFile(Path.Combine(oldLocalRuntimeFolder, "PatrolSuite.Court.xml"), CourtFilePath);
            MigrateInternalRuntimeFile(Path.Combine(oldLocalRuntimeFolder, "PatrolSuite.Data.xml"), RuntimeDataFilePath);
            MigrateInternalRuntimeFile(Path.Combine(oldLocalRuntimeFolder, "PatrolSuite.Fuel.xml"), FuelDataFilePath);
        }


        /// <summary>
        /// Moves the old config to the new path when none exists there; if the move throws, it
        /// copies instead and falls through to backup and delete. When the new file already exists
        /// it is never overwritten: the old file is backed up and then deleted.
        /// </summary>
        private static void MigrateLegacyConfigFile(string oldConfigPath, string newConfigPath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(oldConfigPath) || string.IsNullOrWhiteSpace(newConfigPath))
                    return;

                if (!File.Exists(oldConfigPath))
                    return;

                Directory.CreateDirectory(Path.GetDirectoryName(newConfigPath));

                if (!File.Exists(newConfigPath))
                {
                    try
                    {
                        File.Move(oldConfigPath, newConfigPath);
                        return;
                    }
                    catch
                    {
                        File.Copy(oldConfigPath, newConfigPath, true);
                    }
                }

                // PatrolSuite.ini is backed up as PatrolSuite.ini.legacy; an existing backup is
                // left untouched, so an earlier one is not replaced.
                string backupPath = oldConfigPath + ".legacy";
                if (!File.Exists(backupPath))
                {
                    File.Copy(oldConfigPath, backupPath, false);
                }

                // If Config.ini already exists and the old file is still there,
                // remove the loose copy after preserving a backup.
                try
                {
                    File.Delete(oldConfigPath);
                }
                catch
                {
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Copies every file under the old folder into the new one, keeping subfolder structure and
        /// never overwriting a file already there. Source files are not removed, so the old folder
        /// is deleted only when it held no files.
        /// </summary>
        private static void MigrateDirectoryFiles(string oldPublicFolder, string newInternalFolder)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(oldPublicFolder) || string.IsNullOrWhiteSpace(newInternalFolder))
                    return;

                if (!Directory.Exists(oldPublicFolder))
                    return;

                Directory.CreateDirectory(newInternalFolder);

                // Full paths compared without case or trailing separators; when both arguments
                // name the same folder the method returns, so a folder is never used as its own
                // source.
                string normalizedOld = Path.GetFullPath(oldPublicFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string normalizedNew = Path.GetFullPath(newInternalFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                if (normalizedOld.Equals(normalizedNew, StringComparison.OrdinalIgnoreCase))
                    return;

                string[] sourceFiles = Directory.GetFiles(oldPublicFolder, "*", SearchOption.AllDirectories);
                for (int i = 0; i < sourceFiles.Length; i++)
                {
                    // GetFiles returns paths that begin with the folder string as passed, so
                    // cutting its length off leaves the inner path: old "X\CADBG" and file
                    // "X\CADBG\day\a.png" give "\day\a.png", trimmed to "day\a.png".
                    string relativePath = sourceFiles[i].Substring(oldPublicFolder.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    string destinationFile = Path.Combine(newInternalFolder, relativePath);
                    Directory.CreateDirectory(Path.GetDirectoryName(destinationFile));

                    if (!File.Exists(destinationFile))
                    {
                        File.Copy(sourceFiles[i], destinationFile, false);
                    }
                }

                TryDeleteEmptyDirectory(oldPublicFolder);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Deletes the folder tree only when no file remains anywhere below it; empty subfolders
        /// alone do not keep it. Errors are ignored.
        /// </summary>
        private static void TryDeleteEmptyDirectory(string folder)
        {
            try
            {
                if (!Directory.Exists(folder))
                    return;

                if (Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Length == 0)
                {
                    Directory.Delete(folder, true);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Same move-then-copy pattern as the config migration but with no backup: when the
        /// destination already exists, the file at the current location is kept and the old one is
        /// deleted.
        /// </summary>
        private static void MigrateInternalRuntimeFile(string oldPublicPath, string newInternalPath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(oldPublicPath) || string.IsNullOrWhiteSpace(newInternalPath))
                    return;

                if (!File.Exists(oldPublicPath))
                    return;

                Directory.CreateDirectory(Path.GetDirectoryName(newInternalPath));

                if (!File.Exists(newInternalPath))
                {
                    try
                    {
                        File.Move(oldPublicPath, newInternalPath);
                        return;
                    }
                    catch
                    {
                        // Reached only after a failed move; execution then continues to the delete
                        // below, and if that delete also fails the source stays in place.
                        File.Copy(oldPublicPath, newInternalPath, true);
                    }
                }

                // Keep the copy already inside the internal folder and remove
                // the loose legacy copy.
                try
                {
                    File.Delete(oldPublicPath);
                }
                catch
                {
                }
            }
            catch
            {
            }
        }
    }
}
