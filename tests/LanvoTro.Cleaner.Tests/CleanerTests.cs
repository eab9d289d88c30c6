using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace LanvoTro.Cleaner.Tests
{
    /// <summary>
    /// Each test runs the built cleaner under mono against the stand-ins. Paths keep their
    /// backslashes as literal names in the working directory: the install path C:\Apps is a
    /// folder named so, and C:\Apps\KeystoneWeb\web.config a file named so beside it.
    /// </summary>
    public class CleanerTests
    {
        /// <summary>
        /// The &amp;quot; entities make the pathName the quoted path
        /// "C:\Apps\KeystoneWebScheduler\LanvoTro.WindowsService.exe". The folder tests expect
        /// C:\Apps to be the install path taken from it.
        /// </summary>
        private const string SchedulerService = @"<service name=""KeystoneWebScheduler"" status=""Running"" startMode=""Automatic"" pathName=""&quot;C:\Apps\KeystoneWebScheduler\LanvoTro.WindowsService.exe&quot;""/>";
        /// <summary>
        /// The install path expected when no service or site supplies one. The export tests place
        /// their configs under it.
        /// </summary>
        private const string DefaultInstallPath = @"C:\Program Files (x86)\renrara\PeldeRix";

        [Fact]
        public void RefusesToRunWithoutAdministratorRights()
        {
            using (var sandbox = new Sandbox())
            {
                var services = "<services>" + SchedulerService + "</services>";
                sandbox.Write(Sandbox.ServicesFile, services);

                // Without rights, the run must stop with 255 before it changes anything.
                Assert.Equal(255, sandbox.Run(administrator: false));
                Assert.Contains("Application must run as administrator!", sandbox.Output);
                // An exact text comparison, so even a rewrite of the services file with equal
                // content but different formatting would fail this check.
                Assert.Equal(services, File.ReadAllText(sandbox.PathOf(Sandbox.ServicesFile)));
            }
        }

        [Fact]
        public void StopsBothSchedulersAndDeletesTheLegacyOne()
        {
            using (var sandbox = new Sandbox())
            {
                // The first service yields no install path, so it comes from the second.
                sandbox.Write(Sandbox.ServicesFile, @"<services><service name=""Keystone Web Scheduler"" status=""Running"" startMode=""Automatic"" pathName=""C:\Scheduler.exe""/>" + SchedulerService + "</services>");
                // The executable makes the scheduler folder exist, so the check that it is removed
                // proves something.
                sandbox.Write(@"C:\Apps/KeystoneWebScheduler/LanvoTro.WindowsService.exe", "");

                Assert.Equal(0, sandbox.Run());
                var service = sandbox.Xml(Sandbox.ServicesFile).Root.Elements().Single();
                Assert.Equal("Keystone Web Scheduler", (string)service.Attribute("name"));
                Assert.Equal("Stopped", (string)service.Attribute("status"));
                Assert.Contains("KeystoneWebScheduler disabled successfully.", sandbox.Output);
                Assert.Contains("[SC] DeleteService SUCCESS", sandbox.Output);
                Assert.False(Directory.Exists(sandbox.PathOf(@"C:\Apps/KeystoneWebScheduler")));
            }
        }

        [Theory]
        [InlineData(@"C:\Apps\KeystoneWeb\")]
        [InlineData(@"C:\Apps\KeystoneWeb")]
        public void PreservesTheSiteAndPoolAndRestoresThem(string physicalPath)
        {
            using (var sandbox = new Sandbox())
            {
                // The theory checks that a physical path with and without a trailing backslash
                // gives the same install path, C:\Apps, which the Database folder check at the end
                // confirms.
                sandbox.Write("Windows/system32/inetsrv/config/applicationHost.config", $@"<configuration><system.applicationHost>
  <applicationPools><add name=""KeystoneWebv4.0"" autoStart=""false""/></applicationPools>
  <sites><site name=""KeystoneWeb"" id=""1"" serverAutoStart=""true""><application path=""/""><virtualDirectory path=""/"" physicalPath=""{physicalPath}""/></application></site></sites>
</system.applicationHost></configuration>");
                // Only an install path derived from the site's physical path would lead to this
                // folder being removed.
                sandbox.Write(@"C:\Apps/Database/KSW.mdf", "");

                Assert.Equal(0, sandbox.Run());
                // The renames to _PRESERVE must appear in the output, yet the config afterwards
                // holds the original names, so the cleaner is expected to rename both back before
                // it exits.
                Assert.Contains("Rename IIS Site KeystoneWeb to KeystoneWeb_PRESERVE", sandbox.Output);
                Assert.Contains("Rename IIS Application Pool KeystoneWebv4.0 to KeystoneWebv4.0_PRESERVE", sandbox.Output);
                var config = sandbox.Xml("Windows/system32/inetsrv/config/applicationHost.config");
                var site = config.Descendants("site").Single();
                // serverAutoStart keeps its original "true" and the pool's autoStart keeps
                // "false"; only a state of Stopped is added.
                Assert.Equal(new[] { "KeystoneWeb", "true", "Stopped" }, new[] { "name", "serverAutoStart", "state" }.Select(a => (string)site.Attribute(a)));
                var pool = config.Descendants("applicationPools").Elements().Single();
                Assert.Equal(new[] { "KeystoneWebv4.0", "false", "Stopped" }, new[] { "name", "autoStart", "state" }.Select(a => (string)pool.Attribute(a)));
                // The install path came from the site's physical path.
                Assert.False(Directory.Exists(sandbox.PathOf(@"C:\Apps/Database")));
            }
        }

        [Fact]
        public void UnregistersAndDeletesOnlyTheKeystoneWebFonts()
        {
            using (var sandbox = new Sandbox())
            {
                // A Mono registry key is a folder holding values.xml. Only FontAwesome, whose file
                // lies under C:\Apps\KeystoneWeb, is expected to go. The GLYPHICONS entry pointing
                // to C:\Fonts and the Arial entry stay.
                sandbox.Write(Sandbox.FontsKey, @"<values>
<value name=""FontAwesome (TrueType)"" type=""string"">C:\Apps\KeystoneWeb\fonts\fontawesome.ttf</value>
<value name=""GLYPHICONS Halflings (TrueType)"" type=""string"">C:\Fonts\glyphicons.ttf</value>
<value name=""Arial (TrueType)"" type=""string"">C:\Fonts\arial.ttf</value>
</values>");
                sandbox.Write(@"C:\Apps\KeystoneWeb\fonts\fontawesome.ttf", "");
                sandbox.Write(@"C:\Fonts\glyphicons.ttf", "");

                Assert.Equal(0, sandbox.Run());
                var names = sandbox.Xml(Sandbox.FontsKey).Root.Elements().Select(v => (string)v.Attribute("name"));
                // The names are sorted because the test does not rely on the order of the
                // rewritten values.
                Assert.Equal(new[] { "Arial (TrueType)", "GLYPHICONS Halflings (TrueType)" }, names.OrderBy(n => n));
                Assert.False(File.Exists(sandbox.PathOf(@"C:\Apps\KeystoneWeb\fonts\fontawesome.ttf")));
                Assert.True(File.Exists(sandbox.PathOf(@"C:\Fonts\glyphicons.ttf")));
            }
        }

        [Fact]
        public void ExportsTheSettingsOfBothConfigsFromTheDefaultInstallPath()
        {
            using (var sandbox = new Sandbox())
            {
                // The web.config's own InstallPath (D:\Elsewhere) is expected to be replaced by
                // the detected path. Port 1 has no listener here, yet the run still exits 0.
                sandbox.Write(DefaultInstallPath + @"\KeystoneWeb\web.config", WebConfig("Data Source=127.0.0.1,1;Initial Catalog=KSW;User ID=sa;Password=Secret1", @"<add key=""InstallPath"" value=""D:\Elsewhere""/><add key=""pageSize"" value=""10,20""/>"));
                sandbox.Write(DefaultInstallPath + @"\KeystoneWebScheduler\LanvoTro.WindowsService.exe.config",
                    @"<configuration><appSettings><add key=""pageSize"" value=""50""/><add key=""Interval"" value=""5""/></appSettings></configuration>");

                Assert.Equal(0, sandbox.Run());
                // ToDictionary throws on a duplicate name, so every setting must be exported once.
                // pageSize appears in both configs, and the web.config value 10,20 must win over
                // the scheduler's 50.
                var settings = sandbox.Xml(@"c:\ksw.xml").Root.Elements("GlobalSetting").ToDictionary(s => (string)s.Attribute("name"), s => s.Value);
                Assert.Equal(DefaultInstallPath, settings["InstallPath"]);
                // AD_Connection comes from the ADConnection connection string, and Network.Host
                // comes from the smtp network element in WebConfig.
                Assert.Equal("LDAP://corp", settings["AD_Connection"]);
                Assert.Equal("10,20", settings["pageSize"]);
                Assert.Equal("5", settings["Interval"]);
                Assert.Equal("mail.corp", settings["Network.Host"]);
                // The export keeps the real password; only the log masks it.
                Assert.Contains("Password=Secret1", settings["LanvoTroDbContext"]);
                // The daily log file masks the secret.
                var log = sandbox.LogFile();
                Assert.Contains("Password=*****", log);
                Assert.DoesNotContain("Secret1", log);
            }
        }

        [Fact]
        public void ExportsNothingWithoutConfigs()
        {
            using (var sandbox = new Sandbox())
            {
                // With no configs, the run still succeeds and writes no c:\ksw.xml.
                Assert.Equal(0, sandbox.Run());
                Assert.Contains("no settings to preserve", sandbox.Output);
                Assert.Contains("Success!", sandbox.Output);
                Assert.False(File.Exists(sandbox.PathOf(@"c:\ksw.xml")));
            }
        }

        [Fact]
        public void UninstallsOnlyKeystoneWebProducts()
        {
            using (var sandbox = new Sandbox())
            {
                sandbox.Write("Windows/installer/products.xml", @"<products><product name=""Keystone Web 1.6""/><product name=""Other Product""/></products>");

                Assert.Equal(0, sandbox.Run());
                Assert.Equal(new[] { "Other Product" }, sandbox.Xml("Windows/installer/products.xml").Root.Elements().Select(p => (string)p.Attribute("name")));
            }
        }

        [Fact]
        public void RemovesTheLeftoverFolders()
        {
            using (var sandbox = new Sandbox())
            {
                // SchedulerService makes C:\Apps the install path. The three KeystoneWeb folders
                // under it must go, and the unrelated Other folder must stay.
                sandbox.Write(Sandbox.ServicesFile, "<services>" + SchedulerService + "</services>");
                sandbox.Write(@"C:\Apps/Database/KSW.mdf", "");
                sandbox.Write(@"C:\Apps/KeystoneWeb/bin/LanvoTro.dll", "");
                sandbox.Write(@"C:\Apps/KeystoneWeb/web.config", "");
                sandbox.Write(@"C:\Apps/KeystoneWebScheduler/LanvoTro.WindowsService.exe", "");
                sandbox.Write(@"C:\Apps/Other/keep.txt", "");

                Assert.Equal(0, sandbox.Run());
                // GetDirectories returns full paths, so the expected value goes through PathOf as
                // well.
                Assert.Equal(new[] { sandbox.PathOf(@"C:\Apps/Other") }, Directory.GetDirectories(sandbox.PathOf(@"C:\Apps")));
            }
        }

        [Fact]
        public void MovesAnUndeletableFolderAsideAndQueuesItForReboot()
        {
            using (var sandbox = new Sandbox())
            {
                sandbox.Write(Sandbox.ServicesFile, "<services>" + SchedulerService + "</services>");
                sandbox.Write(@"C:\Apps/KeystoneWeb/bin/locked.dll", "");
                // chattr +i makes the file impossible to delete or rename even for root. Its
                // folder can still be moved as a whole, which is the fallback this test expects.
                sandbox.Chattr("+i", @"C:\Apps/KeystoneWeb/bin/locked.dll");

                Assert.Equal(0, sandbox.Run());
                Assert.False(Directory.Exists(sandbox.PathOf(@"C:\Apps/KeystoneWeb")));
                // Single requires that exactly one temp folder was created under the sandbox's
                // TMPDIR.
                var tempFolder = Directory.GetDirectories(sandbox.PathOf("tmp")).Single();
                Assert.True(File.Exists(Path.Combine(tempFolder, "KeystoneWeb/bin/locked.dll")));
                // Every path under the temp folder is queued, each before the folder that holds it.
                var queued = File.ReadAllLines(sandbox.PathOf("Windows/PendingFileRenameOperations.txt"));
                // The order is deepest first, and the temp folder itself (Path.Combine with "")
                // comes last. This way each folder is already empty when its turn comes at reboot.
                var expected = new[] { "KeystoneWeb/bin/locked.dll", "KeystoneWeb/bin", "KeystoneWeb", "" }.Select(p => Path.Combine(tempFolder, p).TrimEnd('/'));
                Assert.Equal(expected, queued);
            }
        }

        [Fact]
        public void FailsWhenAFolderCanBeNeitherDeletedNorMovedButFinishesTheRun()
        {
            using (var sandbox = new Sandbox())
            {
                sandbox.Write(Sandbox.ServicesFile, "<services>" + SchedulerService + "</services>");
                sandbox.Write(@"C:\Apps/Database/KSW.mdf", "");
                sandbox.Write(@"C:\Apps/KeystoneWebScheduler/LanvoTro.WindowsService.exe", "");
                // An immutable folder can have nothing deleted from it and cannot itself be moved,
                // so both the delete and the move-aside fallback fail.
                sandbox.Chattr("+i", @"C:\Apps/Database");

                // The failure turns the exit code into 255. The remaining steps must still run:
                // the scheduler folder is removed and the service is deleted.
                Assert.Equal(255, sandbox.Run());
                Assert.Contains(@"Failed to remove artifacts from C:\Apps/Database", sandbox.Output);
                Assert.True(File.Exists(sandbox.PathOf(@"C:\Apps/Database/KSW.mdf")));
                Assert.False(Directory.Exists(sandbox.PathOf(@"C:\Apps/KeystoneWebScheduler")));
                Assert.Contains("[SC] DeleteService SUCCESS", sandbox.Output);
            }
        }

        [Fact]
        public void StagesPre17SettingsAndHidesTheDatabaseDuringTheUninstall()
        {
            using (var sandbox = new Sandbox())
            {
                var port = sandbox.StartSqlServer();
                sandbox.Write("sql/KSW/Users.tsv", "Name\nadmin\n");
                sandbox.Write(DefaultInstallPath + @"\KeystoneWeb\web.config", WebConfig($"Data Source=127.0.0.1,{port};Initial Catalog=KSW;User ID=sa;Password=Secret1", @"
<add key=""CustomerValidationSupport"" value=""true""/><add key=""pageSize"" value=""10,20""/><add key=""DefaultPageSize"" value=""20""/>
<add key=""GUID"" value=""objectGUID""/><add key=""DomainName"" value=""CORP""/><add key=""PublishedURL"" value=""https://ksw.corp""/>"));

                Assert.Equal(0, sandbox.Run());
                Assert.Contains("Create a sacrificial database", sandbox.Output);
                Assert.Contains("Remove sacrificial database", sandbox.Output);
                // Only KSW and master may remain afterwards, so the sacrificial database and any
                // renamed copy must be gone. The names are sorted because GetDirectories gives no
                // fixed order.
                Assert.Equal(new[] { "KSW", "master" }, Directory.GetDirectories(sandbox.PathOf("sql")).Select(Path.GetFileName).OrderBy(d => d));
                // The existing table survives the whole hide-and-restore sequence.
                Assert.True(File.Exists(sandbox.PathOf("sql/KSW/Users.tsv")));
                // The exact rows and their order are checked. web.config keys are mapped to new
                // names: pageSize becomes PageSize_Options, DefaultPageSize becomes
                // PageSize_Default, GUID becomes AD_ObjectGUID and DomainName becomes AD_Domain,
                // while the ADConnection connection string gives AD_Connection.
                // CustomerValidationSupport is not staged.
                Assert.Equal(new[]
                {
                    "SettingName\tSettingValue", "PageSize_Options\t10,20", "PageSize_Default\t20", "AD_Connection\tLDAP://corp",
                    "AD_ObjectGUID\tobjectGUID", "AD_Domain\tCORP", "PublishedURL\thttps://ksw.corp"
                }, File.ReadAllLines(sandbox.PathOf("sql/KSW/GlobalConfiguration_MIGRATE.tsv")));
                var log = sandbox.LogFile();
                // The logged connection string has its password replaced by asterisks.
                Assert.Contains("Establish connection to database using: Data Source=127.0.0.1," + port + ";Initial Catalog=KSW;User ID=sa;Password=*****", log);
                Assert.DoesNotContain("Secret1", log);
            }
        }

        [Fact]
        public void KeepsTheDatabaseWhenHidingItFails()
        {
            using (var sandbox = new Sandbox())
            {
                // An earlier run left KSW_PRESERVE behind, so the rename after staging fails.
                var port = sandbox.StartSqlServer();
                sandbox.Write("sql/KSW/Users.tsv", "Name\nadmin\n");
                // This folder blocks the rename. The test expects the failure to be reported, no
                // sacrificial database to be created or removed, the data to be left in place and
                // the run still to exit 0.
                Directory.CreateDirectory(sandbox.PathOf("sql/KSW_PRESERVE"));
                sandbox.Write(DefaultInstallPath + @"\KeystoneWeb\web.config", WebConfig($"Data Source=127.0.0.1,{port};Initial Catalog=KSW;User ID=sa;Password=Secret1",
                    @"<add key=""CustomerValidationSupport"" value=""true""/>"));

                Assert.Equal(0, sandbox.Run());
                Assert.Contains("Failed to store settings to database", sandbox.Output);
                Assert.DoesNotContain("Remove sacrificial database", sandbox.Output);
                Assert.True(File.Exists(sandbox.PathOf("sql/KSW/Users.tsv")));
            }
        }

        [Fact]
        public void LogsADatabaseFailureAndGoesOn()
        {
            using (var sandbox = new Sandbox())
            {
                // Nothing listens on port 1.
                sandbox.Write(DefaultInstallPath + @"\KeystoneWeb\web.config", WebConfig("Data Source=127.0.0.1,1;Initial Catalog=KSW;User ID=sa;Password=Secret1;Connect Timeout=2;ConnectRetryCount=0",
                    @"<add key=""CustomerValidationSupport"" value=""true""/>"));

                Assert.Equal(0, sandbox.Run());
                Assert.Contains("Failed to store settings to database", sandbox.Output);
                Assert.DoesNotContain("Remove sacrificial database", sandbox.Output);
                Assert.Contains("Success!", sandbox.Output);
            }
        }

        /// <summary>
        /// Builds the web.config that the export and database tests share. The connection string is
        /// inserted raw into an attribute, so it must contain no quote or ampersand. The
        /// ADConnection entry and the smtp network host are the sources of the expected
        /// AD_Connection and Network.Host values.
        /// </summary>
        private static string WebConfig(string connectionString, string appSettings)
        {
            return $@"<configuration>
  <connectionStrings>
    <add name=""LanvoTroDbContext"" connectionString=""{connectionString}""/>
    <add name=""ADConnection"" connectionString=""LDAP://corp""/>
  </connectionStrings>
  <appSettings>{appSettings}</appSettings>
  <system.net><mailSettings><smtp from=""ksw@corp""><network host=""mail.corp"" port=""25""/></smtp></mailSettings></system.net>
</configuration>";
        }
    }
}
