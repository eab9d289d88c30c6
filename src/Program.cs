/*
 * Clears installed copies of a web application and its scheduler service from the machine while
 * keeping their settings, IIS site, app pool and, for older configurations, their database, so a
 * fresh install can pick them up. Main works in a fixed order: stop the scheduler services and
 * disable one of them, rename the IIS site and pool out of the way, unregister fonts, settle the
 * install path, and gather settings from the site and scheduler configuration files into the
 * shared GlobalSettings list. It then exports that list to XML, optionally stages settings into
 * the database and renames it, runs the Windows Installer uninstalls, deletes leftover folders,
 * and renames everything back. The install path comes from the first source that yields one:
 * scheduler service path, IIS physical path, font registry path, then a configured default. Values
 * captured early (autostart flags, the preserved connection string, the temp folder and the
 * disabled-service flag) drive the later restore and cleanup steps.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;
using Serilog;
using Serilog.Sinks.SystemConsole.Themes;
using System.Data.SqlClient;
using System.Management;
using System.Net.Configuration;
using System.ServiceProcess;

namespace LanvoTro.Cleaner
{
    /// <summary>
    /// Holds the names the run looks for and the settings list shared by Main and its helpers;
    /// everything is static, so the list lives for the whole process and is filled once per run.
    /// </summary>
    class Program
    {
        // ReSharper disable once InconsistentNaming
        private const string SiteName = "KeystoneWeb";
        // ReSharper disable once InconsistentNaming
        private const string AppPoolName = "KeystoneWebv4.0";
        /// <summary>
        /// Both names are checked in turn and either can supply the install path, but only the
        /// second is disabled and later removed with sc.exe.
        /// </summary>
        private static readonly string[] SchedulerServiceNames = {"Keystone Web Scheduler", "KeystoneWebScheduler"};

        /// <summary>
        /// Filled through AddGlobalSetting, where the first value stored under a name wins, so the
        /// read order in Main decides precedence; the whole list is exported as XML and parts of it
        /// are copied to the database.
        /// </summary>
        private static readonly List<GlobalSetting> GlobalSettings = new List<GlobalSetting>();

        static int Main()
        {
            // Stays 0 unless a leftover folder can be neither deleted nor moved aside, which sets
            // it to -1 while the run goes on; a fatal exception returns -1 directly instead.
            var result = 0;

            // Verbose is the minimum level for both sinks, so the per-setting Verbose lines from
            // AddGlobalSetting and InsertGlobalSetting are written; their values pass through
            // MaskSecret first.
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Verbose()
                .WriteTo.Console(Serilog.Events.LogEventLevel.Verbose, "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}", theme: AnsiConsoleTheme.Code)
                .WriteTo.File(@"c:\ksw.log", Serilog.Events.LogEventLevel.Verbose,
                                  @"{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                                  rollingInterval: RollingInterval.Day)
                .CreateLogger();
            

            try
            {
                var assemblyName = typeof(Program).Assembly.GetName();
                Log.Information("===========================================");
                Log.Information(" Keystone Web Cleaner {version}", assemblyName.Version);
                Log.Information("===========================================");

                // These values link the preserve phase to the restore phase: the autostart flags
                // are put back on the renamed IIS objects, installPath is used by every later
                // step, and the service flag decides whether sc.exe delete runs at the end.
                var autoStart = false;
                var appPoolAutoStart = false;
                var schedulerServiceDisabled = false;
                var installPath = "";
                // A fresh GUID-named folder under the temp path; it is created only when a font
                // file or leftover folder must be moved aside, and if it exists at the end its
                // contents are queued for deletion at reboot.
                var tempFolderPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

                Log.Debug("Verify Administrator Access");
                // Checked before anything is changed, so a run without elevation leaves the
                // machine untouched; the log is flushed before waiting for a key so nothing is
                // lost if the window is closed.
                if (!Helper.IsElevated)
                {
                    Log.Error("Application must run as administrator!");
                    Log.CloseAndFlush();

                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine(@"Please any key to continue...");
                    Console.ResetColor();
                    Console.ReadKey();
                    return -1;
                }
                Log.Information("Administrator Access {verify}", "verified");


                Log.Debug("Turn Scheduler off, if on. Preserves potential use of service account");
                // A service that is not installed is skipped silently; each installed one is
                // stopped, and the first one whose path parses sets installPath.
                foreach (var schedulerServiceName in SchedulerServiceNames)
                {
                    if (Helper.IsServiceInstalled(schedulerServiceName))
                    {
                        Log.Information("{schedulerServiceName} Detected", schedulerServiceName);
                        using (var schedulerService = new ServiceController(schedulerServiceName))
                        {
                            // Stop is only called when the service is neither stopped nor already
                            // stopping; otherwise the state is just logged.
                            if (!schedulerService.Status.Equals(ServiceControllerStatus.Stopped) && !schedulerService.Status.Equals(ServiceControllerStatus.StopPending))
                            {
                                schedulerService.Stop();
                                Log.Information("{schedulerServiceName} turned off {successfully}.", schedulerServiceName, "successfully");
                            }
                            else
                            {
                                Log.Information("{schedulerServiceName} already {off}.", schedulerServiceName, "off");
                            }

                            // Give 'er 30 seconds to finish its business
                            for (var i = 0; i < 6; i++)
                            {
                                if (schedulerService.Status.Equals(ServiceControllerStatus.Stopped))
                                    break;
                                Log.Information("Waiting for {schedulerServiceName} to actually stop before continuing.", schedulerServiceName);
                                Thread.Sleep(5000);
                            }

                            // schedulerServiceDisabled is set before the attempt, so the sc.exe
                            // delete at the end still runs when changing the start mode throws;
                            // that failure is only logged as a warning.
                            if (schedulerServiceName == "KeystoneWebScheduler")
                            {
                                schedulerServiceDisabled = true;
                                try
                                {
                                    Log.Information("{schedulerServiceName} needs disabled to avoid duplicates.", schedulerServiceName, "successfully");
                                    // A second controller is opened for the start-mode change,
                                    // separate from the one used for stopping.
                                    using (var svc = new ServiceController(schedulerServiceName))
                                    {
                                        ServiceHelper.ChangeStartMode(svc, ServiceStartMode.Disabled);
                                    }
                                    Log.Information("{schedulerServiceName} disabled {successfully}.", schedulerServiceName, "successfully");
                                }
                                catch (Exception ex)
                                {
                                    Log.Warning("{schedulerServiceName} disabled {failed}: {ex}", schedulerServiceName, "failed", ex.Message);
                                }
                            }
                        }

                        // If path not already determined, attempt to find from scheduler service
                        if (!string.IsNullOrEmpty(installPath))
                            continue;
                        // Reached only while installPath is still empty, so once the first service
                        // yields a path the second service cannot replace it.
                        Log.Debug("Derive install path from scheduler service");
                        // A null path leaves installPath empty and lets the IIS, font or default
                        // sources fill it later.
                        var servicePath = Helper.GetPathOfService(schedulerServiceName);
                        if (servicePath != null)
                        {
                            // The greedy .+ stops at the last KeystoneWebScheduler.
                            // "D:\Apps\KeystoneWebScheduler\LanvoTro.WindowsService.exe"
                            // matches as "D:\Apps\KeystoneWebScheduler. Dropping the folder and
                            // the leading non-letters leaves D:\Apps.
                            foreach (var match in Regex.Matches(servicePath, @".+KeystoneWebScheduler", RegexOptions.CultureInvariant))
                                installPath = Regex.Replace(match.ToString().Replace(@"\KeystoneWebScheduler", ""), @"^[^A-Za-z]+", "");
                        }
                        // A service path without the scheduler folder in it produces no match, and
                        // installPath stays empty.
                        if (!string.IsNullOrEmpty(installPath))
                            Log.Information("Install Path now set to: {installPath}", installPath);
                    }
                }


                Log.Debug("Preserve existing IIS Settings by renaming assets to avoid uninstall script");
                // Edits made through ServerManager are written only by CommitChanges; the using
                // block disposes it before the uninstall runs.
                using (var serverManager = new Microsoft.Web.Administration.ServerManager())
                {
                    // SingleOrDefault yields null when no site has this exact, case-sensitive
                    // name, and the whole IIS block is then skipped, including the app pool and
                    // the IIS source for installPath.
                    var keystoneWebSite = serverManager.Sites.Where(s => s.Name.Equals(SiteName)).SingleOrDefault();
                    if (keystoneWebSite != null)
                    {
                        Log.Information("IIS Site {siteName} Detected.", SiteName);
                        // Only a Started site is stopped; any other state is logged and left as it
                        // is.
                        if (keystoneWebSite.State == Microsoft.Web.Administration.ObjectState.Started)
                        {
                            keystoneWebSite.Stop();
                            Log.Information("IIS Site {siteName} turned off successfully.", SiteName);
                        }
                        else
                        {
                            Log.Information("IIS Site {siteName} state is {state}", SiteName, keystoneWebSite.State.ToString());
                        }

                        // The prior setting is saved before being switched off, so the restore
                        // step can put back whatever was there; if no site is found, autoStart
                        // stays false.
                        autoStart = keystoneWebSite.ServerAutoStart;
                        keystoneWebSite.ServerAutoStart = false;
                        Log.Information("Set IIS Site {siteName} to not {AutoStart}", SiteName, "AutoStart");

                        // The step's log ties this rename to keeping the site away from the
                        // uninstall; the restore step finds it again by this exact suffixed name.
                        keystoneWebSite.Name = "KeystoneWeb_PRESERVE";
                        Log.Information("Rename IIS Site {siteName} to {name} settings", SiteName, keystoneWebSite.Name);

                        // The pool is looked up only when the site exists, so a pool on its own is
                        // neither renamed nor restored.
                        var keystoneWebAppPool = serverManager.ApplicationPools.Where(ap => ap.Name.Equals(AppPoolName)).SingleOrDefault();
                        if (keystoneWebAppPool != null)
                        {
                            Log.Information("IIS Application Pool {appPool} Detected.", AppPoolName);
                            if (keystoneWebAppPool.State == Microsoft.Web.Administration.ObjectState.Started)
                            {
                                keystoneWebAppPool.Stop();
                                Log.Information("IIS Application Pool {appPool} turned off successfully.", AppPoolName);
                            }
                            else
                            {
                                Log.Information("IIS Application Pool {appPool} state is {state}", AppPoolName, keystoneWebAppPool.State.ToString());
                            }

                            Log.Information("Setting IIS Application Pool {appPool} to not {AutoStart}", AppPoolName, "AutoStart");
                            // Same pattern as the site: the old pool autostart value is kept for
                            // the restore step before it is switched off.
                            appPoolAutoStart = keystoneWebAppPool.AutoStart;
                            keystoneWebAppPool.AutoStart = false;

                            // This suffixed name must match the one searched for in the restore
                            // step, or the pool keeps the suffix.
                            keystoneWebAppPool.Name = "KeystoneWebv4.0_PRESERVE";
                            Log.Information("Rename IIS Application Pool {appPool} to {name}", AppPoolName, keystoneWebAppPool.Name);

                            // Reached only when neither scheduler service yielded a path; it reads
                            // the physical path of the site's first application's first virtual
                            // directory.
                            if (string.IsNullOrEmpty(installPath))
                            {
                                // Only a path containing \KeystoneWeb\, or ending in \KeystoneWeb,
                                // is trimmed: D:\Apps\KeystoneWeb\ and D:\Apps\KeystoneWeb both
                                // become D:\Apps.
                                installPath = Regex.Replace(keystoneWebSite.Applications[0].VirtualDirectories[0].PhysicalPath, @"\\KeystoneWeb(\\|$)", "");
                                Log.Information("Install Path now set to: {installPath}", installPath);
                            }
                        }
                        // One commit writes the site and pool changes together; without it the
                        // stops aside, the renames and autostart changes would be discarded with
                        // the ServerManager.
                        Log.Information("Committing IIS changes");
                        serverManager.CommitChanges();
                        Log.Information("Changes to IIS committed {successfully}", "successfully");
                    }
                }


                Log.Debug("Unregister fonts for previous versions of {SiteName}", SiteName);
                // The Fonts key is opened writable because matching values are deleted from it; a
                // null key skips the whole font step.
                var fontKey = Helper.GetRegistryKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Fonts", true);
                if (fontKey != null)
                {
                    foreach (var keyName in fontKey.GetValueNames())
                    {
                        // Only value names starting with either prefix are looked at; every other
                        // font is left alone.
                        if (!keyName.StartsWith("FontAwesome") && !keyName.StartsWith("GLYPHICONS")) continue;
                        Log.Information("Font: {keyName} Found", keyName);
                        // The greedy pattern runs up to the last occurrence of the site folder
                        // name in the font file path, so a font stored outside that folder matches
                        // nothing and stays registered and on disk.
                        foreach (var match in Regex.Matches(fontKey.GetValue(keyName).ToString(), @".+KeystoneWeb", RegexOptions.CultureInvariant))
                        {
                            // If path not already determined, attempt to find from font path
                            if (string.IsNullOrEmpty(installPath))
                            {
                                // Cutting off the backslash and folder name leaves the parent
                                // path, so a font file under D:\Apps plus the site folder gives
                                // D:\Apps; this source is used only when the services and IIS
                                // yielded nothing.
                                installPath = match.ToString().Replace(@"\KeystoneWeb", "");
                                Log.Information("Install Path now set to: {installPath}", installPath);
                            }

                            // The file path is read before the value is deleted, since it cannot
                            // be read from the key afterwards.
                            var sourcePath = fontKey.GetValue(keyName).ToString();
                            // The registry entry goes first, so the font is unregistered even when
                            // its file cannot be deleted.
                            fontKey.DeleteValue(keyName);

                            // A file that cannot be deleted, for example one in use, is moved into
                            // the temp folder under an upper-cased name and queued for reboot
                            // deletion at the end; if the move also throws, the outer catch ends
                            // the run with -1.
                            try { File.Delete(sourcePath); }
                            catch (Exception)
                            {
                                if (!Directory.Exists(tempFolderPath))
                                    Directory.CreateDirectory(tempFolderPath);
                                var targetPath = Path.Combine(tempFolderPath, Path.GetFileName(sourcePath).ToUpper());
                                File.Move(sourcePath, targetPath);
                            }
                            Log.Information("Font: {keyName} Uninstalled", keyName);
                        }
                    }
                    fontKey.Close();
                }


                // Last source for installPath: the DefaultInstallPath app setting, or a built-in
                // path when that setting is absent.
                if (string.IsNullOrEmpty(installPath))
                {
                    installPath = ConfigurationManager.AppSettings.Get("DefaultInstallPath") ?? @"C:\Program Files (x86)\renrara\PeldeRix";
                    Log.Warning("Existing Install Path not determined!");
                    Log.Information("Setting Install Path to default install location: {installPath}", installPath);
                }
                // InstallPath is the first entry in GlobalSettings, so the list is never empty by
                // the time the export check runs.
                AddGlobalSetting("InstallPath", installPath);

                Log.Debug("Attempt to retrieve configuration settings from current website config");
                // The site's configuration is expected in the site folder under installPath; if
                // the file is missing, nothing is collected from it.
                var configurationFile = installPath + @"\KeystoneWeb\web.config";
                if (File.Exists(configurationFile))
                {
                    Log.Information("Existing web.config located at {configPath}", configurationFile);
                    // OpenMappedExeConfiguration loads any file path as a configuration, separate
                    // from this tool's own config.
                    var websiteConfig = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = configurationFile }, ConfigurationUserLevel.None);

                    // Convert.ToString on a ConnectionStringSettings gives its connection string,
                    // or an empty string when the entry is missing, so both names are always
                    // added; the second is stored as AD_Connection rather than its config name.
                    AddGlobalSetting("LanvoTroDbContext", Convert.ToString(websiteConfig.ConnectionStrings.ConnectionStrings["LanvoTroDbContext"]));
                    AddGlobalSetting("AD_Connection", Convert.ToString(websiteConfig.ConnectionStrings.ConnectionStrings["ADConnection"]));

                    // Site app settings come after the connection strings, so a key with one of
                    // those two names is skipped here.
                    foreach (KeyValueConfigurationElement element in websiteConfig.AppSettings.Settings)
                    {
                        AddGlobalSetting(element.Key, element.Value);
                    }

                    // The SMTP section is copied only when it exists and has a host; port and SSL
                    // flag are stored as text, and the password is hidden only in the log.
                    if (websiteConfig.GetSection("system.net/mailSettings/smtp") is SmtpSection smtpSection && !string.IsNullOrEmpty(smtpSection.Network.Host))
                    {
                        AddGlobalSetting("smtp.From", smtpSection.From);
                        AddGlobalSetting("Network.Host", smtpSection.Network.Host);
                        AddGlobalSetting("Network.Port", smtpSection.Network.Port.ToString());
                        AddGlobalSetting("Network.EnableSsl", smtpSection.Network.EnableSsl.ToString());
                        AddGlobalSetting("Network.UserName", smtpSection.Network.UserName);
                        AddGlobalSetting("Network.Password", smtpSection.Network.Password);
                    }
                }

                Log.Debug("Attempt to retrieve configuration settings from current scheduler config");
                // The variable is reused for the scheduler config, and the export check below
                // tests this path together with the site's web.config.
                configurationFile = installPath + @"\KeystoneWebScheduler\LanvoTro.WindowsService.exe.config";
                if (File.Exists(configurationFile))
                {
                    Log.Information("Existing app.config located at {configPath}", configurationFile);

                    var exeConfigurationFileMap = new ExeConfigurationFileMap();
                    exeConfigurationFileMap.ExeConfigFilename = configurationFile;

                    var schedulerConfig = ConfigurationManager.OpenMappedExeConfiguration(exeConfigurationFileMap, ConfigurationUserLevel.None);
                    // Scheduler settings are read last, so a key already read from the site's
                    // web.config keeps the site's value.
                    foreach (KeyValueConfigurationElement element in schedulerConfig.AppSettings.Settings)
                    {
                        AddGlobalSetting(element.Key, element.Value);
                    }
                }

                var preserveDatabaseConnection = string.Empty;
                Log.Debug("Preserve previous configuration settings for new install");
                // The export path comes from the ExportSettingsPath app setting or a fixed
                // default; an existing file only triggers a warning before the export.
                var settingsExportPath = ConfigurationManager.AppSettings.Get("ExportSettingsPath") ?? @"c:\ksw.xml";
                if (File.Exists(settingsExportPath))
                {
                    Log.Warning("Preserved settings already exist and may be overwritten");
                }

                // Settings are exported only when at least one of the two configuration files
                // exists.
                if (File.Exists(installPath + @"\KeystoneWeb\web.config") || File.Exists(configurationFile))
                {
                    if (GlobalSettings.Count > 0)
                    {
                        XmlSerialization.WriteToXmlFile(settingsExportPath, GlobalSettings);
                        Log.Information("Settings exported to {exportPath}", settingsExportPath);

                        // dbConfig is present whenever web.config was found, though its value may
                        // be empty; opening such a connection throws and is logged by the catch
                        // below.
                        var dbConfig = GlobalSettings.FirstOrDefault(s => s.SettingName.Equals("LanvoTroDbContext"));
                        if (dbConfig != null)
                        {
                            // The presence of CustomerValidationSupport is what marks a pre-1.7
                            // configuration here; only then are settings staged and the database
                            // renamed.
                            if (GlobalSettings.Any(gs => gs.SettingName.Equals("CustomerValidationSupport")))
                            {
                                Log.Debug("Stage pre-1.7 configuration settings to database");
                                // MaskSecret hides any Password or Pwd part of the connection
                                // string in this log line.
                                Log.Information("Establish connection to database using: {connectionString}", MaskSecret(dbConfig.SettingName, dbConfig.SettingValue));
                                try
                                {
                                    using (var sqlConnection = new SqlConnection(dbConfig.SettingValue))
                                    {
                                        sqlConnection.Open();

                                        Log.Information("Create {table} table", "GlobalConfiguration_MIGRATE");
                                        // The migration table script runs before any insert, since
                                        // every InsertGlobalSetting call below uses the same open
                                        // connection.
                                        using (var sqlCommand = new SqlCommand(SqlScripts.GlobalConfigurationMigration, sqlConnection))
                                            sqlCommand.ExecuteNonQuery();

                                        Log.Information("Preserve specific pre-1.7 configuration settings to {table}", "GlobalConfiguration_MIGRATE");
                                        // Each call passes a setting found by exact name, or null
                                        // when absent, which InsertGlobalSetting skips; the third
                                        // argument is the stored name, so pageSize is saved as
                                        // PageSize_Options, while calls without it keep the
                                        // original name.
                                        InsertGlobalSetting(sqlConnection, GlobalSettings.FirstOrDefault(gs => gs.SettingName.Equals("pageSize")), "PageSize_Options");
                                        InsertGlobalSetting(sqlConnection, GlobalSettings.FirstOrDefault(gs => gs.SettingName.Equals("DefaultPageSize")), "PageSize_Default");
                                        InsertGlobalSetting(sqlConnection, GlobalSettings.FirstOrDefault(gs => gs.SettingName.Equals("ScrollCount")), "PageSize_PreFetch");
                                        InsertGlobalSetting(sqlConnection, GlobalSettings.FirstOrDefault(gs => gs.SettingName.Equals("AD_Connection")));
                                        InsertGlobalSetting(sqlConnection, GlobalSettings.FirstOrDefault(gs => gs.SettingName.Equals("GUID")), "AD_ObjectGUID");
                                        InsertGlobalSetting(sqlConnection, GlobalSettings.FirstOrDefault(gs => gs.SettingName.Equals("ID")), "AD_ID");
                                        InsertGlobalSetting(sqlConnection, GlobalSettings.FirstOrDefault(gs => gs.SettingName.Equals("DomainName")), "AD_Domain");
                                        InsertGlobalSetting(sqlConnection, GlobalSettings.FirstOrDefault(gs => gs.SettingName.Equals("FirstName")), "AD_FirstName");
                                        InsertGlobalSetting(sqlConnection, GlobalSettings.FirstOrDefault(gs => gs.SettingName.Equals("MiddleName")), "AD_MiddleName");
                                        InsertGlobalSetting(sqlConnection, GlobalSettings.FirstOrDefault(gs => gs.SettingName.Equals("LastName")), "AD_LastName");
                                        InsertGlobalSetting(sqlConnection, GlobalSettings.FirstOrDefault(gs => gs.SettingName.Equals("Department")), "AD_Department");
                                        InsertGlobalSetting(sqlConnection, GlobalSettings.FirstOrDefault(gs => gs.SettingName.Equals("Title")), "AD_Title");
                                        InsertGlobalSetting(sqlConnection, GlobalSettings.FirstOrDefault(gs => gs.SettingName.Equals("Email")), "AD_Email");
                                        InsertGlobalSetting(sqlConnection, GlobalSettings.FirstOrDefault(gs => gs.SettingName.Equals("TelephoneNumber")), "AD_Telephone");
                                        InsertGlobalSetting(sqlConnection, GlobalSettings.FirstOrDefault(gs => gs.SettingName.Equals("Containers")), "AD_Containers");
                                        InsertGlobalSetting(sqlConnection, GlobalSettings.FirstOrDefault(gs => gs.SettingName.Equals("ADUserName")), "AD_UserLogin");
                                        InsertGlobalSetting(sqlConnection, GlobalSettings.FirstOrDefault(gs => gs.SettingName.Equals("PublishedURL")));
                                        InsertGlobalSetting(sqlConnection, GlobalSettings.FirstOrDefault(gs => gs.SettingName.Equals("DatabaseFilePath")));
                                        Log.Information("Finished staging pre-1.7 configuration settings {success}!", "successfully");

                                        Log.Information("Hide database from legacy uninstall scripts");
                                        // Database is the catalog the opened connection is using,
                                        // as named by the connection string.
                                        var dbName = sqlConnection.Database;
                                        // The placeholder gets the current name. The restore step
                                        // connects with the _PRESERVE string built below, so this
                                        // script must leave the database reachable under that
                                        // name.
                                        using (var sqlCommand = new SqlCommand(SqlScripts.LegacyDatabaseInstance_Preserve.Replace("{preserveDatabaseName}", dbName), sqlConnection))
                                            sqlCommand.ExecuteNonQuery();
                                        // The database name is appended with _PRESERVE, so Initial
                                        // Catalog=KSW becomes Initial Catalog=KSW_PRESERVE. This is
                                        // set only once the rename has run, so a failure before it
                                        // leaves the restore step out.
                                        preserveDatabaseConnection = new SqlConnectionStringBuilder(dbConfig.SettingValue) { InitialCatalog = $"{dbName}_PRESERVE" }.ConnectionString;

                                        Log.Information("Create a sacrificial database for legacy uninstall scripts");
                                        // Runs after the rename, on the same connection.
                                        using (var sqlCommand = new SqlCommand(SqlScripts.LegacyDatabaseInstance_DummyCreate, sqlConnection))
                                            sqlCommand.ExecuteNonQuery();

                                        sqlConnection.Close();
                                    }                                        
                                }
                                catch (Exception ex)
                                {
                                    // Any database error in staging, renaming or creating is
                                    // logged and the run carries on to the uninstall; the settings
                                    // are still in the XML export if it was written.
                                    Log.Error("Failed to store settings to database: {ex}", ex.Message);
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Only the first scheduler name appears in this message.
                    Log.Warning("Since {siteName} or {schedulerServiceName} was not found, no settings to preserve", SiteName, SchedulerServiceNames.FirstOrDefault());
                }


                Log.Debug("Uninstall all currently installed versions of {siteName}", SiteName);
                // Win32_Product lists Windows Installer products; the LIKE pattern with %
                // wildcards matches any product name containing the two words in that order.
                var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Product WHERE Name LIKE '%Keystone%Web%'");
                foreach (var mo in searcher.Get().Cast<ManagementObject>())
                {
                    // Set before the try so a failure while reading the name still logs a usable
                    // label.
                    var moName = "UNAVAILABLE";
                    try
                    {
                        moName = mo["Name"].ToString();
                        Log.Information("Installed: {moName} found", moName);
                        // Calls the product's Uninstall method without arguments; its return value
                        // is not checked.
                        mo.InvokeMethod("Uninstall", null);
                        // Any exception from Delete is swallowed, so the success line still
                        // follows a completed Uninstall call.
                        try { mo.Delete(); } catch { }
                        Log.Information("Installed: {moName} uninstalled {success}", moName, "successfully");
                    }
                    catch (Exception ex)
                    {
                        // A failing product is logged at Information level and the loop moves on
                        // to the next one.
                        Log.Information("Installed: {moName} uninstalled {failed}: {ex}", moName, "failed", ex.Message);
                    }
                }


                Log.Debug("Remove leftover artifacts the uninstaller left behind");
                // Looks in three folders under installPath; the SiteName case label below works
                // because SiteName is a constant.
                foreach (var folder in new[] { "Database", SiteName, "KeystoneWebScheduler" })
                {
                    var workingFolderPath = Path.Combine(installPath, folder);
                    Log.Information("Looking for artifacts to remove in {workingFolder}", workingFolderPath);

                    try
                    {
                        // A folder that does not exist is skipped without a removal message.
                        if (!Directory.Exists(workingFolderPath))
                            continue;

                        switch (folder)
                        {
                            case "Database":
                            case "KeystoneWebScheduler":
                                Directory.Delete(workingFolderPath, true);
                                break;
                            // The site folder is emptied file by file and folder by folder before
                            // the final recursive delete of the folder itself.
                            case SiteName:
                                // Remove files
                                foreach (var file in Directory.GetFiles(workingFolderPath))
                                    File.Delete(file);
                                // Remove directories
                                foreach (var directory in Directory.GetDirectories(workingFolderPath))
                                    Directory.Delete(directory, true);
                                Directory.Delete(workingFolderPath, true);
                                break;
                        }

                        Log.Information("Removed remaining artifacts from {workingFolder} {success}", workingFolderPath, "successfully");
                    }
                    catch (Exception ex)
                    {
                        // A delete that throws part-way falls back to moving the whole folder into
                        // the temp folder, whose contents are queued for deletion at reboot later.
                        Log.Warning("Switch to aggressive approach to removing stubborn assets {workingFolder}: {ex}", workingFolderPath, ex.Message);

                        try
                        {
                            if (!Directory.Exists(tempFolderPath))
                                Directory.CreateDirectory(tempFolderPath);
                            Directory.Move(workingFolderPath, Path.Combine(tempFolderPath, folder));
                        }
                        catch (Exception exNested)
                        {
                            // Only when the move also fails is result set to -1; the loop still
                            // continues with the remaining folders.
                            result = -1;
                            Log.Error("Failed to remove artifacts from {workingFolder}: {exNested}", workingFolderPath, exNested.Message);
                        }
                    }
                }

                Log.Debug("Renaming Preserved assets back to original");
                // A new ServerManager reads the configuration as it stands after the uninstall and
                // finds the site and pool by their suffixed names.
                using (var serverManager = new Microsoft.Web.Administration.ServerManager())
                {
                    var preservedWebsite = serverManager.Sites.FirstOrDefault(s => s.Name.Equals("KeystoneWeb_PRESERVE"));
                    if (preservedWebsite != null)
                    {
                        Log.Information("Renaming {name} Site back to {siteName}", preservedWebsite.Name, SiteName);
                        preservedWebsite.Name = SiteName;
                        Log.Information("Setting {name} Site AutoStart back to {auto}", SiteName, autoStart);
                        // Puts back the autostart value captured before renaming; the site stopped
                        // earlier is not started here.
                        preservedWebsite.ServerAutoStart = autoStart;

                        // The pool is restored only inside this branch, so a preserved pool is
                        // left renamed when the preserved site is not found.
                        var keystoneWebAppPool = serverManager.ApplicationPools.FirstOrDefault(ap => ap.Name.Equals("KeystoneWebv4.0_PRESERVE"));
                        if (keystoneWebAppPool != null)
                        {
                            Log.Information("Renaming {name} Pool back to {appPoolName}", keystoneWebAppPool.Name, AppPoolName);
                            keystoneWebAppPool.Name = AppPoolName;
                            Log.Information("Setting {name} Pool AutoStart back to {auto}", AppPoolName, appPoolAutoStart);
                            keystoneWebAppPool.AutoStart = appPoolAutoStart;
                        }
                        Log.Information("Committing IIS changes");
                        serverManager.CommitChanges();
                        Log.Information("Changes to IIS committed {success}", "successfully");
                    }
                }

                // This string is only set when pre-1.7 staging renamed the database. Otherwise
                // the database was never renamed and nothing is restored.
                if (!string.IsNullOrEmpty(preserveDatabaseConnection))
                {
                    // Connects straight to the renamed database, so no lookup is needed; any
                    // failure here reaches the outer catch and the run returns -1.
                    using (var sqlConnection = new SqlConnection(preserveDatabaseConnection))
                    {
                        sqlConnection.Open();

                        Log.Information("Remove sacrificial database if exists");
                        // The sacrificial database is dropped before the preserved one is renamed
                        // back.
                        using (var sqlCommand = new SqlCommand(SqlScripts.LegacyDatabaseInstance_DummyDrop, sqlConnection))
                            sqlCommand.ExecuteNonQuery();

                        Log.Information("Rename database to back to original instance name");
                        // Removing the suffix recovers the original name, so KSW_PRESERVE gives
                        // KSW, which then fills the placeholder in the restore script.
                        var dbName = sqlConnection.Database.Replace("_PRESERVE", "");
                        using (var sqlCommand = new SqlCommand(SqlScripts.LegacyDatabaseInstance_Restore.Replace("{preserveDatabaseName}", dbName), sqlConnection))
                            sqlCommand.ExecuteNonQuery();

                        sqlConnection.Close();
                    }
                }

                // The folder exists only if a font file or leftover folder was moved into it
                // during this run.
                if (Directory.Exists(tempFolderPath))
                {
                    Log.Debug("Flag files to be deleted upon reboot in: {deleteDirectory}", tempFolderPath);
                    PendingDeleteDirectory(tempFolderPath);
                }

                if (schedulerServiceDisabled)
                {
                    try
                    {
                        Log.Debug("Attempt to delete legacy scheduler service avoided by uninstaller");
                        // Process.Start returns once sc.exe is launched and its exit code is not
                        // read, so the success line only means the command was started.
                        System.Diagnostics.Process.Start(@"C:\Windows\system32\sc.exe", "delete \"KeystoneWebScheduler\"");
                        Log.Information("Attempt to delete legacy scheduler was {success}!", "Successful");
                    }
                    catch
                    {
                        Log.Warning("Attempt {failed} to delete legacy scheduler service. It'll remained disabled", "failed");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Fatal(ex.Message);
                Log.CloseAndFlush();

                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine(@"Please any key to continue...");
                Console.ResetColor();
                Console.ReadKey();
                return -1;
            }

            Log.Information("{success}", "Success!");
            Log.CloseAndFlush();

            // 0 on a clean run, -1 when some leftover folder could be neither deleted nor moved.
            return result;
        }

        /// <summary>
        /// Keeps the first value for each name, comparing names exactly and case-sensitively; a
        /// later duplicate is logged and dropped, so a ScrollCount key present in both configs
        /// keeps the site's value.
        /// </summary>
        private static void AddGlobalSetting(string settingName, string settingValue)
        {
            Log.Verbose("Process config setting {settingName} with value: {settingValue}", settingName, MaskSecret(settingName, settingValue));
            if (GlobalSettings.Exists(gs => gs.SettingName.Equals(settingName)))
            {
                Log.Warning("Setting {settingName} skipped, already processed", settingName);
                return;
            }

            GlobalSettings.Add(new GlobalSetting { SettingName = settingName, SettingValue = settingValue});
        }

        /// <summary>
        /// Inserts one row through the insert script with settingName and settingValue parameters;
        /// a null setting returns without a query, and optionalName, when given, replaces the
        /// stored name while the log still shows the original.
        /// </summary>
        private static void InsertGlobalSetting(SqlConnection con, GlobalSetting gs, string optionalName = null)
        {
            if (gs == null) return;
            Log.Verbose("Preserve config setting {settingName} as {optionalName} with value: {settingValue}", gs.SettingName, (optionalName ?? gs.SettingName), MaskSecret(gs.SettingName, gs.SettingValue));
            
            using (var sqlCommand = new SqlCommand(SqlScripts.GlobalConfigurationMigration_Insert, con))
            {
                sqlCommand.Parameters.Add(new SqlParameter("settingName", (optionalName ?? gs.SettingName)));
                sqlCommand.Parameters.Add(new SqlParameter("settingValue", gs.SettingValue));
                sqlCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Null input returns null; a name containing Password in any case hides the whole value;
        /// otherwise each Password= or Pwd= part is masked up to the next semicolon, so
        /// Server=s;Pwd = x1;Database=d becomes Server=s;Pwd=*****;Database=d, keeping the key's
        /// own case.
        /// </summary>
        private static string MaskSecret(string settingName, string settingValue)
        {
            if (settingValue == null) return null;
            if (settingName != null && settingName.IndexOf("Password", StringComparison.OrdinalIgnoreCase) >= 0)
                return "*****";
            return Regex.Replace(settingValue, @"(Password|Pwd)\s*=\s*[^;]*", "$1=*****", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Works depth first: every subfolder is handled before the files here, and the folder
        /// itself is queued last, so each path goes to Helper.MoveFileEx with a null target only
        /// after everything inside it.
        /// </summary>
        private static void PendingDeleteDirectory(string directoryPath)
        {
            foreach (var directory in Directory.GetDirectories(directoryPath, "*", SearchOption.TopDirectoryOnly))
                PendingDeleteDirectory(directory);

            foreach (var file in Directory.GetFiles(directoryPath, "*", SearchOption.TopDirectoryOnly))
                Helper.MoveFileEx(file, null, Helper.MoveFileFlags.DelayUntilReboot);

            Helper.MoveFileEx(directoryPath, null, Helper.MoveFileFlags.DelayUntilReboot);
        }
    }
}
