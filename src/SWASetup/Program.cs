/*
 * Installs, updates, repairs or removes an application under the user's documents folder by
 * downloading a zip archive, optionally checking its SHA-256 hash, and extracting it into place.
 * Main runs the action named by the first command-line argument, or runs unattended when a remote
 * endpoint answers "1", or else shows an interactive menu. Every operation reads the static path
 * fields, which SetupInstallPath must fill first, and the quietMode flag, which suppresses prompts
 * and turns failures into process exit codes. Install, update and repair each close the running
 * application, ensure the folders exist, download and extract, create a desktop shortcut and start
 * the program. Repair also backs up config-like files and restores them around a partial wipe.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.IO.Compression;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Security.Cryptography;
using IWshRuntimeLibrary;
using File = System.IO.File;

namespace SWAInstallTool
{
    /// <summary>
    /// Static console driver that holds all installer state in static fields shared by every
    /// operation.
    /// </summary>
    class Program
    {
        // Installation paths
        private static string installPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Personal),
            "SWAV2"
        );
        
        /// <summary>
        /// Subfolder of the install folder that CreateDirectories ensures exists.
        /// </summary>
        private static string resourcesPath = Path.Combine(installPath, "Resources");
        /// <summary>
        /// Temporary folder for the downloaded archive; Main creates it before any action and
        /// deletes it with everything inside in its finally block.
        /// </summary>
        private static string downloadPath = Path.Combine(Path.GetTempPath(), "SWAV2_Downloads");
        
        /// <summary>
        /// The SWAV2_DOWNLOAD_URL environment variable, when set, replaces the default archive
        /// address.
        /// </summary>
        private static string zipUrl = Environment.GetEnvironmentVariable("SWAV2_DOWNLOAD_URL") ?? "https://downloads.example/api/download/SWAV2.zip";
        /// <summary>
        /// These three stay empty until SetupInstallPath runs, so any check such as IsAppInstalled
        /// must come after that call.
        /// </summary>
        private static string zipPath = "";
        private static string exePath = "";
        private static string swav2ExePath = "";
        private static string shortcutName = "SWA V2";
        private static string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        /// <summary>
        /// True by default, so quiet and auto-update runs always try to create the shortcut; only
        /// AskUserOptions during an interactive install can turn it off.
        /// </summary>
        private static bool createShortcut = true;
        
        /// <summary>
        /// When true, prompts and most messages are skipped, failures end the process with exit
        /// code 1, and a successful launch ends it with 0.
        /// </summary>
        private static bool quietMode = false;
        /// <summary>
        /// A trimmed response of exactly "1" from this address makes Main install or update without
        /// showing the menu.
        /// </summary>
        private static string autoUpdateCheckUrl = Environment.GetEnvironmentVariable("SWAV2_AUTOUPDATE_URL") ?? "https://updates.example/raw/autoupdate";
        /// <summary>
        /// An empty value skips verification; otherwise it is compared exactly with the lowercase
        /// hex digest from CalculateFileHash, so it must be 64 lowercase hex characters to match.
        /// </summary>
        private static string zipFileExpectedHash = Environment.GetEnvironmentVariable("SWAV2_ZIP_SHA256") ?? "";

        /// <summary>
        /// Chooses between command-line actions, the remote auto-update decision and the
        /// interactive menu, and removes the download folder afterwards.
        /// </summary>
        static async Task Main(string[] args)
        {
            Console.Title = "SWA V2 Setup Tool";
            
            try
            {
                // Must run before anything else, because IsAppInstalled, StartApplication and
                // CreateShortcut all read swav2ExePath, which is empty until this call.
                SetupInstallPath();
                
                // DownloadFileWithProgressAsync opens the zip with FileMode.Create, which needs
                // this parent folder to exist already.
                if (!Directory.Exists(downloadPath))
                {
                    Directory.CreateDirectory(downloadPath);
                }
                
                // Only the first argument is examined and matched case-insensitively, so "-HELP"
                // works; an unrecognised first argument falls through to the auto-update check and
                // the menu.
                if (args.Length > 0)
                {
                    switch (args[0].ToLower())
                    {
                        case "-help":
                        case "/help":
                        case "--help":
                        case "/?":
                            // Help does not switch to quiet mode and returns without touching the
                            // installation.
                            ShowHelp();
                            return;
                            
                        // Update needs an existing installation; otherwise the process ends with
                        // exit code 1.
                        case "-update":
                        case "--update":
                            quietMode = true;
                            if (IsAppInstalled())
                            {
                                await UpdateApp();
                            }
                            else
                            {
                                if (!quietMode)
                                {
                                    Console.WriteLine("SWA V2 is not installed. Cannot update.");
                                }
                                Environment.Exit(1);
                            }
                            return;
                            
                        // All four spellings do a full removal, including the shortcut; a missing
                        // installation gives exit code 1.
                        case "-remove":
                        case "--remove":
                        case "-uninstall":
                        case "--uninstall":
                            quietMode = true;
                            if (IsAppInstalled())
                            {
                                UninstallSWAV2();
                            }
                            else
                            {
                                if (!quietMode)
                                {
                                    Console.WriteLine("SWA V2 is not installed. Nothing to remove.");
                                }
                                Environment.Exit(1);
                            }
                            return;
                            
                        // Install refuses to run over an existing installation and exits with code
                        // 1, leaving updates to -update.
                        case "-install":
                        case "--install":
                            quietMode = true;
                            if (!IsAppInstalled())
                            {
                                await InstallApp();
                            }
                            else
                            {
                                if (!quietMode)
                                {
                                    Console.WriteLine("SWA V2 is already installed. Use -update to update it.");
                                }
                                Environment.Exit(1);
                            }
                            return;
                            
                        // Repair runs whether or not the application is currently installed.
                        case "-repair":
                        case "--repair":
                            quietMode = true;
                            await RepairApp();
                            return;
                    }
                }
                
                // quietMode is still false here, so an auto-update started this way still prompts
                // about closing the app and starting it afterwards.
                var autoUpdateStatus = await CheckAutoUpdateStatus();
                if (autoUpdateStatus == "1")
                {
                    if (IsAppInstalled())
                    {
                        await UpdateApp();
                    }
                    else
                    {
                        await InstallApp();
                    }
                    return;
                }
                
                await ShowMenu();
            }
            finally
            {
                // Cleanup is best effort; a locked file only leaves the temporary folder behind.
                try
                {
                    if (Directory.Exists(downloadPath))
                    {
                        Directory.Delete(downloadPath, true);
                    }
                }
                catch { }
            }
        }
        
        /// <summary>
        /// Returns the endpoint's trimmed text, or "0" on any failure. A 5-second timeout, a
        /// network error or a non-success status, which makes GetStringAsync throw, all give "0",
        /// so an offline machine falls back to the menu.
        /// </summary>
        private static async Task<string> CheckAutoUpdateStatus()
        {
            try
            {
                using (var client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromSeconds(5);
                    string response = await client.GetStringAsync(autoUpdateCheckUrl);
                    return response.Trim();
                }
            }
            catch (Exception)
            {
                return "0";
            }
        }
        
        /// <summary>
        /// Both the folder and the executable must exist; a leftover folder without the executable
        /// counts as not installed, so Install is offered.
        /// </summary>
        private static bool IsAppInstalled()
        {
            return Directory.Exists(installPath) && File.Exists(swav2ExePath);
        }
        
        private static void ShowHelp()
        {
            Console.WriteLine("SWA V2 Setup Tool - Command Line Options");
            Console.WriteLine("----------------------------------------");
            Console.WriteLine("-install    Install SWA V2 without prompting");
            Console.WriteLine("-update     Update existing SWA V2 installation");
            Console.WriteLine("-repair     Repair SWA V2 installation");
            Console.WriteLine("-remove     Remove SWA V2 from the system");
            Console.WriteLine("-help       Show this help information");
            Console.WriteLine();
            Console.WriteLine("If no command is specified, interactive mode will be used.");
        }

        /// <summary>
        /// Numbers the options according to the current state. Not installed gives 1 Install and 2
        /// Exit; installed gives 1 Update, 2 Repair, 3 Uninstall and 4 Exit. Options not shown keep
        /// -1, which no validated choice of 1 or more can equal. Every action breaks out of the
        /// loop, so the menu handles one action per run.
        /// </summary>
        private static async Task ShowMenu()
        {
            while (true)
            {
                PrintCoolDesign();
                
                // Checked again on each pass, so the menu matches the state on disk.
                bool appInstalled = IsAppInstalled();
                
                Console.WriteLine("What would you like to do?");
                int optionCount = 0;
                int installOption = -1;
                int updateOption = -1;
                int repairOption = -1;
                int removeOption = -1;
                int exitOption = -1;

                if (!appInstalled)
                {
                    optionCount++;
                    installOption = optionCount;
                    Console.WriteLine($"{optionCount}. Install SWA V2");
                }

                if (appInstalled)
                {
                    optionCount++;
                    updateOption = optionCount;
                    Console.WriteLine($"{optionCount}. Update SWA V2");
                    
                    optionCount++;
                    repairOption = optionCount;
                    Console.WriteLine($"{optionCount}. Repair SWA V2");
                    
                    optionCount++;
                    removeOption = optionCount;
                    Console.WriteLine($"{optionCount}. Uninstall SWA V2");
                }

                optionCount++;
                exitOption = optionCount;
                Console.WriteLine($"{optionCount}. Exit");

                bool validInput = false;
                int choice = 0;
                
                // Prompts again until the input parses as an integer from 1 to optionCount; a null
                // line from closed input also fails TryParse.
                while (!validInput)
                {
                    Console.Write($"Enter your choice (1-{optionCount}) and press Enter: ");
                    if (int.TryParse(Console.ReadLine(), out choice) && 
                        choice >= 1 && choice <= optionCount)
                    {
                        validInput = true;
                    }
                    else
                    {
                        Console.ForegroundColor = ConsoleColor.Red;
                        Console.WriteLine($"Invalid choice. Please enter a number between 1 and {optionCount}.");
                        Console.ResetColor();
                    }
                }

                if (choice == installOption)
                {
                    await InstallApp();
                    break;
                }
                else if (choice == updateOption)
                {
                    await UpdateApp();
                    break;
                }
                else if (choice == repairOption)
                {
                    await RepairApp();
                    break;
                }
                else if (choice == removeOption)
                {
                    // Full removal, then a pause so the user can read the result before the
                    // console closes.
                    UninstallSWAV2();
                    WaitForKeyPress();
                    break;
                }
                else if (choice == exitOption)
                {
                    break;
                }
                else
                {
                    Console.WriteLine("Selection not available. Press any key to try again...");
                    Console.ReadKey();
                }
            }
        }
        
        /// <summary>
        /// Order matters: the app is closed first so its files are not locked, config files are
        /// copied to a temporary folder, and all other files are deleted. Fresh files are then
        /// extracted, and the saved config files are copied back so the user's settings replace any
        /// same-named files from the archive.
        /// </summary>
        private static async Task RepairApp()
        {
            if (!quietMode)
            {
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.WriteLine("\nRepairing SWA V2...");
                Console.ResetColor();
            }
            
            try
            {
                CloseRunningProcess("SWA V2.exe");
                
                BackupConfigFiles();
                
                if (!quietMode)
                {
                    Console.WriteLine("Removing existing installation files...");
                }
                // With keepConfigFiles set, only non-config files are deleted, the desktop
                // shortcut is kept, and its headline messages are not shown.
                UninstallSWAV2(true);
                
                CreateDirectories();
                
                await DownloadAndInstall();
                
                // Runs after extraction on purpose, so that restored copies overwrite the
                // archive's versions.
                RestoreConfigFiles();
                
                if (createShortcut)
                {
                    if (!quietMode)
                    {
                        Console.WriteLine("Creating desktop shortcut...");
                    }
                    CreateShortcut();
                }
                
                if (!quietMode)
                {
                    Console.ForegroundColor = ConsoleColor.Green;
                    Console.WriteLine("\nRepair completed successfully!");
                    Console.ResetColor();
                    
                    Console.WriteLine("Starting SWA V2...");
                }
                
                if (!quietMode)
                {
                    Console.Write("Do you want to start SWA V2 now? [Y/n]: ");
                    string response = Console.ReadLine();
                    
                    // An empty answer or "y" in any case starts the program; any other answer just
                    // waits for a key.
                    if (string.IsNullOrEmpty(response) || response.ToLower() == "y")
                    {
                        StartApplication();
                    }
                    else
                    {
                        WaitForKeyPress();
                    }
                }
                else
                {
                    // In quiet mode StartApplication ends the process with exit code 0 after
                    // launching, so this call does not return.
                    StartApplication();
                }
            }
            catch (Exception ex)
            {
                if (!quietMode)
                {
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine($"\nRepair failed: {ex.Message}");
                    Console.ResetColor();
                    WaitForKeyPress();
                }
                else
                {
                    Environment.Exit(1);
                }
            }
        }
        
        /// <summary>
        /// Launches the installed executable through the shell from its own folder. In quiet mode
        /// it then ends this process with code 0, or with 1 if the launch throws, so quiet callers
        /// never continue past it.
        /// </summary>
        private static void StartApplication()
        {
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = swav2ExePath,
                    WorkingDirectory = Path.GetDirectoryName(swav2ExePath),
                    UseShellExecute = true
                };
                
                Process.Start(startInfo);
                
                if (quietMode)
                {
                    Environment.Exit(0);
                }
            }
            catch (Exception ex)
            {
                if (!quietMode)
                {
                    Console.WriteLine($"Application couldn't be started: {ex.Message}");
                    WaitForKeyPress();
                }
                else
                {
                    Environment.Exit(1);
                }
            }
        }
        
        /// <summary>
        /// Copies every file under the install folder that IsConfigFile accepts into a fixed
        /// temporary folder, keeping relative paths. For example, installPath\Resources\a.json goes
        /// to SWAV2_Backup\Resources\a.json. Existing backup files are overwritten, and any error
        /// stops the copying without being reported, so repair carries on with whatever was saved.
        /// </summary>
        private static void BackupConfigFiles()
        {
            string backupFolder = Path.Combine(Path.GetTempPath(), "SWAV2_Backup");
            
            try
            {
                if (!Directory.Exists(backupFolder))
                {
                    Directory.CreateDirectory(backupFolder);
                }
                
                if (Directory.Exists(installPath))
                {
                    string[] configFiles = Directory.GetFiles(installPath, "*", SearchOption.AllDirectories)
                        .Where(f => IsConfigFile(f))
                        .ToArray();
                    
                    foreach (string configFile in configFiles)
                    {
                        // Removes the install path plus the one separator after it to get the path
                        // relative to the install folder.
                        string relativePath = configFile.Substring(installPath.Length + 1);
                        string backupFile = Path.Combine(backupFolder, relativePath);
                        
                        string backupDir = Path.GetDirectoryName(backupFile);
                        if (!Directory.Exists(backupDir))
                        {
                            Directory.CreateDirectory(backupDir);
                        }
                        
                        File.Copy(configFile, backupFile, true);
                    }
                }
            }
            catch
            {
            }
        }
        
        /// <summary>
        /// Mirror of BackupConfigFiles: copies each saved file back to the same relative path under
        /// the install folder, overwriting, and deletes the backup folder only after every copy has
        /// succeeded.
        /// </summary>
        private static void RestoreConfigFiles()
        {
            string backupFolder = Path.Combine(Path.GetTempPath(), "SWAV2_Backup");
            
            try
            {
                if (Directory.Exists(backupFolder))
                {
                    string[] backupFiles = Directory.GetFiles(backupFolder, "*", SearchOption.AllDirectories);
                    
                    foreach (string backupFile in backupFiles)
                    {
                        string relativePath = backupFile.Substring(backupFolder.Length + 1);
                        string targetFile = Path.Combine(installPath, relativePath);
                        
                        string targetDir = Path.GetDirectoryName(targetFile);
                        if (!Directory.Exists(targetDir))
                        {
                            Directory.CreateDirectory(targetDir);
                        }
                        
                        File.Copy(backupFile, targetFile, true);
                    }
                    
                    // Skipped if any copy throws, in which case the backup folder stays on disk.
                    Directory.Delete(backupFolder, true);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Same steps as InstallApp without the banner and shortcut prompt. Extraction only adds or
        /// replaces files, so files that are no longer in the new archive stay in the install
        /// folder.
        /// </summary>
        private static async Task UpdateApp()
        {
            if (!quietMode)
            {
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.WriteLine("\nUpdating SWA V2...");
                Console.ResetColor();
            }
            
            try
            {
                CloseRunningProcess("SWA V2.exe");
                CreateDirectories();
                await DownloadAndInstall();
                
                if (createShortcut)
                {
                    if (!quietMode)
                    {
                        Console.WriteLine("Creating desktop shortcut...");
                    }
                    CreateShortcut();
                }
                
                if (!quietMode)
                {
                    Console.ForegroundColor = ConsoleColor.Green;
                    Console.WriteLine("\nUpdate completed successfully!");
                    Console.ResetColor();
                    
                    Console.WriteLine("Starting SWA V2...");
                }
                
                if (!quietMode)
                {
                    Console.Write("Do you want to start SWA V2 now? [Y/n]: ");
                    string response = Console.ReadLine();
                    
                    if (string.IsNullOrEmpty(response) || response.ToLower() == "y")
                    {
                        StartApplication();
                    }
                    else
                    {
                        WaitForKeyPress();
                    }
                }
                else
                {
                    StartApplication();
                }
            }
            catch (Exception ex)
            {
                if (!quietMode)
                {
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine($"\nUpdate failed: {ex.Message}");
                    Console.ResetColor();
                    WaitForKeyPress();
                }
                else
                {
                    Environment.Exit(1);
                }
            }
        }

        /// <summary>
        /// Interactive runs show the banner and ask about the shortcut first; quiet runs keep
        /// createShortcut at its default of true.
        /// </summary>
        private static async Task InstallApp()
        {
            try
            {
                if (!quietMode)
                {
                    PrintCoolDesign();
                    AskUserOptions();
                }
                
                // The app is closed before any files are written so extraction can replace its
                // executable.
                CloseRunningProcess("SWA V2.exe");
                
                if (!quietMode)
                {
                    Console.WriteLine("Creating installation directory...");
                }
                CreateDirectories();
                
                await DownloadAndInstall();
                
                if (createShortcut)
                {
                    if (!quietMode)
                    {
                        Console.WriteLine("Creating desktop shortcut...");
                    }
                    CreateShortcut();
                }
                
                if (!quietMode)
                {
                    Console.ForegroundColor = ConsoleColor.Green;
                    Console.WriteLine("\nInstallation completed successfully!");
                    Console.ResetColor();
                    
                    Console.WriteLine("Starting SWA V2...");
                }
                
                if (!quietMode)
                {
                    Console.Write("Do you want to start SWA V2 now? [Y/n]: ");
                    string response = Console.ReadLine();
                    
                    if (string.IsNullOrEmpty(response) || response.ToLower() == "y")
                    {
                        StartApplication();
                    }
                    else
                    {
                        WaitForKeyPress();
                    }
                }
                else
                {
                    StartApplication();
                }
            }
            catch (Exception ex)
            {
                if (!quietMode)
                {
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine($"\nInstallation failed: {ex.Message}");
                    Console.ResetColor();
                    WaitForKeyPress();
                }
                else
                {
                    Environment.Exit(1);
                }
            }
        }
        
        /// <summary>
        /// Does nothing in quiet mode so unattended runs never block on input.
        /// </summary>
        private static void WaitForKeyPress()
        {
            if (!quietMode)
            {
                Console.WriteLine("\nPress any key to exit...");
                Console.ReadKey();
            }
        }

        /// <summary>
        /// Has two modes. Full removal deletes the whole install folder and the desktop shortcut
        /// and reports the result. keepConfigFiles, used by RepairApp, deletes only non-config
        /// files and empty top-level subfolders and leaves the shortcut in place.
        /// </summary>
        private static void UninstallSWAV2(bool keepConfigFiles = false)
        {
            if (!quietMode && !keepConfigFiles)
            {
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.WriteLine("\nUninstalling SWA V2...");
                Console.ResetColor();
            }
            
            bool foundAnything = false;
            try
            {
                CloseRunningProcess("SWA V2.exe");
            }
            catch (Exception ex) when (!keepConfigFiles)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine($"\nUninstallation failed: {ex.Message}");
                Console.ResetColor();
                return;
            }
            
            if (Directory.Exists(installPath))
            {
                foundAnything = true;
                if (!quietMode)
                {
                    Console.WriteLine($"Removing installation folder at {installPath}...");
                }
                
                try
                {
                    if (keepConfigFiles)
                    {
                        foreach (var file in Directory.GetFiles(installPath, "*", SearchOption.AllDirectories))
                        {
                            if (!IsConfigFile(file))
                            {
                                // Each file is deleted on its own and its failure ignored, so one
                                // locked file does not stop the rest.
                                try { File.Delete(file); } catch { }
                            }
                        }
                        
                        // Only immediate subfolders are checked, and one that still holds config
                        // files is not empty and stays; empty folders nested deeper are not
                        // examined.
                        foreach (var dir in Directory.GetDirectories(installPath))
                        {
                            try 
                            { 
                                if (!Directory.EnumerateFileSystemEntries(dir).Any())
                                {
                                    Directory.Delete(dir);
                                }
                            } 
                            catch { }
                        }
                    }
                    else
                    {
                        Directory.Delete(installPath, true);
                        if (!quietMode)
                        {
                            Console.WriteLine("Installation folder completely removed.");
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (!quietMode && !keepConfigFiles)
                    {
                        Console.WriteLine($"Error removing installation folder: {ex.Message}");
                        Console.WriteLine("Try closing any applications that might be using files in this folder.");
                    }
                }
            }
            
            // Uses the raw shortcut name; CreateShortcut uses a sanitized one, and the two agree
            // as long as the name has no invalid file-name characters, as "SWA V2" does.
            string shortcutPath = Path.Combine(desktopPath, $"{shortcutName}.lnk");
            if (File.Exists(shortcutPath) && !keepConfigFiles)
            {
                foundAnything = true;
                if (!quietMode)
                {
                    Console.WriteLine("Removing desktop shortcut...");
                }
                try
                {
                    File.Delete(shortcutPath);
                    if (!quietMode)
                    {
                        Console.WriteLine("Desktop shortcut removed successfully.");
                    }
                }
                catch (Exception ex)
                {
                    if (!quietMode)
                    {
                        Console.WriteLine($"Error removing shortcut: {ex.Message}");
                    }
                }
            }
            
            // The summary appears only in full mode: completion if a folder or shortcut was found,
            // otherwise a not-found notice.
            if (foundAnything && !keepConfigFiles)
            {
                if (!quietMode)
                {
                    Console.ForegroundColor = ConsoleColor.Green;
                    Console.WriteLine("\nUninstallation completed!");
                    Console.ResetColor();
                }
            }
            else if (!foundAnything && !keepConfigFiles && !quietMode)
            {
                Console.WriteLine("\nNo SWA V2 installation was found on this system.");
            }
        }
        
        /// <summary>
        /// Matches on the lowercased file name only, so "App.exe.CONFIG" counts as config while
        /// "user.ini" does not; only the exact names config.ini and settings.dat are accepted
        /// besides the four extensions.
        /// </summary>
        private static bool IsConfigFile(string filePath)
        {
            string fileName = Path.GetFileName(filePath).ToLower();
            return fileName.EndsWith(".config") || 
                   fileName.EndsWith(".cfg") || 
                   fileName.EndsWith(".xml") || 
                   fileName.EndsWith(".json") || 
                   fileName == "config.ini" || 
                   fileName == "settings.dat";
        }

        /// <summary>
        /// Places the zip inside the temporary download folder and the executable path inside the
        /// install folder.
        /// </summary>
        private static void SetupInstallPath()
        {
            zipPath = Path.Combine(downloadPath, "SWAV2.zip");
            exePath = Path.Combine(downloadPath, "SWASetup.exe");
            swav2ExePath = Path.Combine(installPath, "SWA V2.exe");
        }

        /// <summary>
        /// Repeats until the answer is empty or "y" (shortcut) or "n" (no shortcut), in any case.
        /// </summary>
        private static void AskUserOptions()
        {
            bool validInput = false;
            while (!validInput)
            {
                Console.Write("Create desktop shortcut? [Y/n]: ");
                string input = Console.ReadLine();
                if (string.IsNullOrEmpty(input) || input.ToLower() == "y")
                {
                    createShortcut = true;
                    validInput = true;
                }
                else if (input.ToLower() == "n")
                {
                    createShortcut = false;
                    validInput = true;
                }
                else
                {
                    Console.WriteLine("Invalid input. Please enter 'y' for yes or 'n' for no.");
                }
            }
        }

        /// <summary>
        /// Downloads the archive fresh, verifies it when a hash is configured, and extracts it into
        /// the install folder. A failed check throws before extraction, so the installed files are
        /// untouched, and the caller's handler reports the error.
        /// </summary>
        private static async Task DownloadAndInstall()
        {
            if (!quietMode)
            {
                Console.WriteLine("Downloading SWA V2...");
            }
            
            // Removes a zip left over from an earlier run in this folder so a partial file is
            // never reused.
            if (File.Exists(zipPath))
            {
                File.Delete(zipPath);
            }
            
            await DownloadFileWithProgressAsync(zipUrl, zipPath);
            
            if (!string.IsNullOrEmpty(zipFileExpectedHash))
            {
                if (!quietMode)
                {
                    Console.WriteLine("Verifying download integrity...");
                }
                string actualHash = CalculateFileHash(zipPath);
                if (actualHash != zipFileExpectedHash)
                {
                    throw new Exception("The downloaded file failed integrity verification. Please try again.");
                }
            }
            
            if (!quietMode)
            {
                Console.WriteLine("\nExtracting files...");
            }
            ExtractZip(zipPath, installPath);
            
            // The zip is deleted whether or not this succeeds; the finally block in Main also
            // removes the whole download folder.
            try { File.Delete(zipPath); } catch { }
        }

        /// <summary>
        /// Returns the SHA-256 digest as 64 lowercase hex characters: BitConverter gives
        /// "AB-CD-...", and the dashes are removed and the text lowercased.
        /// </summary>
        private static string CalculateFileHash(string filePath)
        {
            using (var sha256 = SHA256.Create())
            using (var stream = File.OpenRead(filePath))
            {
                return BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Streams the response body to disk in 8 KB chunks instead of buffering it all in memory.
        /// ResponseHeadersRead returns as soon as the headers arrive, and a non-success status
        /// throws before the file is created.
        /// </summary>
        private static async Task DownloadFileWithProgressAsync(string url, string outputPath)
        {
            using (var client = new HttpClient())
            {
                client.Timeout = TimeSpan.FromMinutes(10);
                
                // Stays null in quiet mode; when created, its timer starts drawing at once.
                ConsoleProgressBar progressBar = null;
                if (!quietMode)
                {
                    progressBar = new ConsoleProgressBar();
                }
                
                using (var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();

                    // Null when the server sends no Content-Length, in which case the download
                    // proceeds without progress updates.
                    var totalBytes = response.Content.Headers.ContentLength;

                    using (var contentStream = await response.Content.ReadAsStreamAsync())
                    using (var fileStream = new FileStream(
                        outputPath, 
                        FileMode.Create, 
                        FileAccess.Write, 
                        FileShare.None, 
                        8192, 
                        true
                    ))
                    {
                        var buffer = new byte[8192];
                        var bytesRead = 0L;
                        int read;

                        while ((read = await contentStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                        {
                            await fileStream.WriteAsync(buffer, 0, read);
                            bytesRead += read;

                            if (totalBytes.HasValue && !quietMode)
                            {
                                // Fraction from 0 to 1; for example, 5,242,880 of 10,485,760 bytes
                                // gives 0.5, so the title reads "Downloading... 50% (5 MB / 10
                                // MB)".
                                var progressPercentage = (double)bytesRead / totalBytes.Value;
                                progressBar?.Report(progressPercentage);
                                Console.Title = $"Downloading... {(int)(progressPercentage * 100)}% ({FormatFileSize(bytesRead)} / {FormatFileSize(totalBytes.Value)})";
                            }
                        }
                    }
                }
                
                if (!quietMode)
                {
                    // Stops the timer so no more redraws happen after the completion message.
                    progressBar?.Dispose();
                    Console.WriteLine("\nDownload completed!");
                }
            }
        }

        /// <summary>
        /// Divides by 1024 until the value is below 1024 or the unit reaches GB, and prints at most
        /// two decimals. For example, 1536 gives "1.5 KB", 5,242,880 gives "5 MB", and 0 gives "0
        /// B".
        /// </summary>
        private static string FormatFileSize(long bytes)
        {
            string[] sizes = { "B", "KB", "MB", "GB" };
            double len = bytes;
            int order = 0;
            while (len >= 1024 && order < sizes.Length - 1)
            {
                order++;
                len = len / 1024;
            }
            return $"{len:0.##} {sizes[order]}";
        }

        /// <summary>
        /// Asks each process with this name, without its extension ("SWA V2"), to close its main
        /// window and waits 3 seconds. If it is still running, interactive mode asks before killing
        /// it and throws if the user refuses, while quiet mode kills it without asking. Interactive
        /// errors are wrapped twice, giving for example "Error checking running processes: Could
        /// not close running application: ...". In quiet mode every error is swallowed and the next
        /// process is tried.
        /// </summary>
        private static void CloseRunningProcess(string processName)
        {
            try
            {
                string name = Path.GetFileNameWithoutExtension(processName);
                foreach (var process in Process.GetProcessesByName(name))
                {
                    try
                    {
                        process.CloseMainWindow();
                        // Gives the app a chance to exit cleanly before it is killed.
                        if (!process.WaitForExit(3000))
                        {
                            if (!quietMode)
                            {
                                Console.WriteLine($"{processName} is running and needs to be closed. Close it now? [Y/n]");
                                string response = Console.ReadLine();
                                
                                if (string.IsNullOrEmpty(response) || response.ToLower() == "y")
                                {
                                    process.Kill();
                                    process.WaitForExit();
                                    Console.WriteLine($"{processName} was closed successfully.");
                                }
                                else
                                {
                                    throw new Exception("Operation cancelled - application is still running");
                                }
                            }
                            else
                            {
                                process.Kill();
                                process.WaitForExit();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        if (!quietMode)
                        {
                            throw new Exception($"Could not close running application: {ex.Message}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (!quietMode)
                {
                    throw new Exception($"Error checking running processes: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Creating a folder that already exists has no effect, so this is safe to call before
        /// every install, update and repair; any error is rethrown with a clearer message.
        /// </summary>
        private static void CreateDirectories()
        {
            try
            {
                if (!Directory.Exists(installPath))
                {
                    Directory.CreateDirectory(installPath);
                }
                
                if (!Directory.Exists(resourcesPath))
                {
                    Directory.CreateDirectory(resourcesPath);
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Could not create installation directory: {ex.Message}");
            }
        }

        /// <summary>
        /// Extracts into a fixed temporary folder, then moves each file to the same relative path
        /// under the destination. Files already in the destination but not in the archive stay, and
        /// empty folders in the archive are not recreated because only files are moved. Any error
        /// is rethrown as "Failed to extract files".
        /// </summary>
        private static void ExtractZip(string zipFilePath, string extractPath)
        {
            try
            {
                string tempExtractPath = Path.Combine(Path.GetTempPath(), "SWAV2_Extract_Temp");
                // Cleared first because ExtractToDirectory without an overwrite option throws if a
                // file it writes already exists.
                if (Directory.Exists(tempExtractPath))
                {
                    Directory.Delete(tempExtractPath, true);
                }
                
                Directory.CreateDirectory(tempExtractPath);
                
                ZipFile.ExtractToDirectory(zipFilePath, tempExtractPath);
                
                if (!quietMode)
                {
                    Console.WriteLine("Files extracted, installing...");
                }
                
                string[] files = Directory.GetFiles(tempExtractPath, "*", SearchOption.AllDirectories);
                foreach (string file in files)
                {
                    string relativePath = file.Substring(tempExtractPath.Length + 1);
                    string destinationFile = Path.Combine(extractPath, relativePath);
                    
                    string destinationDir = Path.GetDirectoryName(destinationFile);
                    if (!Directory.Exists(destinationDir))
                    {
                        Directory.CreateDirectory(destinationDir);
                    }
                    
                    // File.Move will not overwrite an existing file, so the old copy is deleted
                    // first.
                    if (File.Exists(destinationFile))
                    {
                        File.Delete(destinationFile);
                    }
                    
                    File.Move(file, destinationFile);
                }
                
                try 
                { 
                    Directory.Delete(tempExtractPath, true);
                } 
                catch { }
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to extract files: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Clears the console before drawing the banner, so earlier output disappears whenever the
        /// menu or an interactive install starts.
        /// </summary>
        private static void PrintCoolDesign()
        {
            Console.Clear();
            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine("╔═══════════════════════════════════════╗");
            Console.WriteLine("║                                       ║");
            Console.WriteLine("║           SWA V2 Setup Tool           ║");
            Console.WriteLine("║                                       ║");
            Console.WriteLine("╚═══════════════════════════════════════╝");
            Console.ResetColor();
            Console.WriteLine();
            Console.WriteLine("This tool will help you install or uninstall SWA V2 on your system.");
            Console.WriteLine("Use -help parameter for command line options.");
            Console.WriteLine();
        }
        
        /// <summary>
        /// Creates a desktop .lnk pointing at the installed executable through the Windows Script
        /// Host COM object. Missing files, a missing desktop folder or any other failure only print
        /// a warning and never fail the calling operation.
        /// </summary>
        private static void CreateShortcut()
        {
            try
            {
                // Checked first so a shortcut is never made to an executable that extraction did
                // not produce.
                if (!File.Exists(swav2ExePath))
                {
                    if (!quietMode)
                    {
                        Console.WriteLine("Warning: Could not create shortcut - application executable not found.");
                    }
                    return;
                }
                
                string shortcutPath = Path.Combine(desktopPath, $"{shortcutName}.lnk");
                
                if (string.IsNullOrEmpty(desktopPath) || !Directory.Exists(desktopPath))
                {
                    if (!quietMode)
                    {
                        Console.WriteLine("Warning: Could not create shortcut - Desktop location not found.");
                    }
                    return;
                }

                string sanitizedShortcutName = shortcutName;
                // Replaces each character that is not allowed in a file name with '_', so the
                // shortcut name cannot break the .lnk path.
                foreach (char c in Path.GetInvalidFileNameChars())
                {
                    sanitizedShortcutName = sanitizedShortcutName.Replace(c, '_');
                }

                shortcutPath = Path.Combine(desktopPath, $"{sanitizedShortcutName}.lnk");
                WshShell shell = new WshShell();
                IWshShortcut shortcut = (IWshShortcut)shell.CreateShortcut(shortcutPath);
                shortcut.TargetPath = swav2ExePath;
                shortcut.WorkingDirectory = Path.GetDirectoryName(swav2ExePath);
                // Uses the executable's own embedded icon for the shortcut.
                shortcut.IconLocation = swav2ExePath;
                shortcut.Description = "SWA V2 Application";
                shortcut.Save();
                if (!quietMode)
                {
                    Console.WriteLine("Desktop shortcut created successfully.");
                }
            }
            catch (Exception ex)
            {
                if (!quietMode)
                {
                    Console.WriteLine($"Warning: Could not create desktop shortcut: {ex.Message}");
                }
            }
        }
    }
    
    /// <summary>
    /// Text-mode bar drawn from a timer thread eight times a second: Report only stores the latest
    /// fraction, and the timer callback draws it as 30 blocks plus a percentage.
    /// </summary>
    public class ConsoleProgressBar : IDisposable
    {
        private const int BlockCount = 30;
        /// <summary>
        /// One eighth of a second, so 125 ms between redraws.
        /// </summary>
        private readonly TimeSpan _animationInterval = TimeSpan.FromSeconds(1.0 / 8);
        private readonly System.Threading.Timer _timer;

        private double _currentProgress = 0;
        private string _currentText = string.Empty;
        private bool _disposed = false;

        public ConsoleProgressBar()
        {
            _timer = new System.Threading.Timer(TimerHandler);

            // When output is redirected the timer is never started, so nothing is drawn into a log
            // or pipe.
            if (!Console.IsOutputRedirected)
            {
                _timer.Change(TimeSpan.Zero, _animationInterval);
            }
        }

        public void Report(double value)
        {
            // Clamps to the range 0 to 1, so 1.2 is drawn as a full bar and -0.1 as an empty one.
            value = Math.Max(0, Math.Min(1, value));
            // Atomic store, because the timer thread reads this value while the download thread
            // writes it.
            System.Threading.Interlocked.Exchange(ref _currentProgress, value);
        }

        /// <summary>
        /// The lock serializes drawing with Dispose, and the _disposed check stops any draw that
        /// fires after disposal.
        /// </summary>
        private void TimerHandler(object state)
        {
            lock (this)
            {
                if (_disposed) return;

                // For example, 0.5 × 30 gives 15 filled blocks and 15 light ones, followed by "
                // 50%" padded to three digits.
                int filled = (int)(_currentProgress * BlockCount);

                string text = $"[{new string('█', filled)}{new string('░', BlockCount - filled)}] {_currentProgress*100,3:##0}%";
                UpdateText(text);
            }
        }

        /// <summary>
        /// Rewrites only the part that changed: it finds the prefix shared with the previous text,
        /// writes one backspace for each old character after that prefix, then writes the new tail.
        /// For example, going from "... 49%" to "... 50%" with the same bar gives three backspaces
        /// and then "50%".
        /// </summary>
        private void UpdateText(string text)
        {
            // Skips the console write when nothing changed, which is common because the timer
            // fires more often than progress moves.
            if (string.Equals(text, _currentText)) return;

            int commonPrefixLength = 0;

            int commonLength = Math.Min(_currentText.Length, text.Length);
            while (commonPrefixLength < commonLength && text[commonPrefixLength] == _currentText[commonPrefixLength])
            {
                commonPrefixLength++;
            }

            System.Text.StringBuilder outputBuilder = new System.Text.StringBuilder();
            
            outputBuilder.Append('\b', _currentText.Length - commonPrefixLength);
            outputBuilder.Append(text.Substring(commonPrefixLength));

            Console.Write(outputBuilder);
            _currentText = text;
        }
        
        /// <summary>
        /// Sets the flag under the same lock as the timer callback so no draw starts afterwards,
        /// then moves the cursor back over the bar text before disposing the timer.
        /// </summary>
        public void Dispose()
        {
            lock (this)
            {
                _disposed = true;
                UpdateText(string.Empty);
            }
            _timer.Dispose();
        }
    }
}
