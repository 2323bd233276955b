/*
 * Drives the MWAMethods tasks end to end against the XML configuration and checks the outcome with
 * the stub's typed accessors, so the read-back checks see only what was saved. Small helpers
 * create a pool, a site and an application with fixed arguments, so a test sets up only what it
 * needs and passes its own arguments to the call under test. Captured redirects Console.Out so the
 * messages Logon prints can be compared.
 */
namespace NAntTasks.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using Microsoft.Web.Administration;
    using Xunit;

    /// <summary>
    /// Each test runs on its own applicationHost.config file, named by APPHOST_CONFIG, and reads
    /// back what was committed through a new ServerManager.
    /// </summary>
    public class MWAMethodsTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own temporary path.
        /// </summary>
        private readonly string configPath = Path.GetTempFileName();

        public MWAMethodsTests()
        {
            // GetTempFileName leaves an empty file, which is not valid XML; deleting it lets the
            // first ServerManager start from a new configuration root instead of failing to load.
            File.Delete(configPath);
            Environment.SetEnvironmentVariable("APPHOST_CONFIG", configPath);
        }

        public void Dispose()
        {
            File.Delete(configPath);
        }

        private static void CreatePool(string name)
        {
            MWAMethods.CreateAppPool("", name, "", "", "", "", null, null, null, null, false, TimeSpan.Zero, "", TimeSpan.MaxValue);
        }

        private static void CreateSite(string name)
        {
            MWAMethods.CreateWebSite("", name, "/srv/" + name, true, false, "", "", "http,*:80:", null, null, false, "");
        }

        private static void CreateApp(string site, string name)
        {
            MWAMethods.CreateApplication("", site, name, "", "/srv/" + name, true, false, "", null, null, false, "");
        }

        private static string Captured(Action action)
        {
            TextWriter original = Console.Out;
            StringWriter writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                action();
            }
            finally
            {
                // Restoring in finally keeps a throwing action from leaving the console redirected
                // for later tests.
                Console.SetOut(original);
            }
            return writer.ToString();
        }

        [Fact]
        public void CreateAppPoolCommitsItsSettings()
        {
            // "v_4_0" comes back as v4.0, "Classic" and "LocalService" as their enum values, and
            // "false" turns AutoStart off. "03:00:00|15:30:00" is split on '|' into two schedule
            // entries in that order, and the pool reads as Started.
            MWAMethods.CreateAppPool("", "pool", "v_4_0", "Classic", "false", "LocalService", null, null, null, null, false, TimeSpan.FromMinutes(5), "03:00:00|15:30:00", TimeSpan.FromHours(2));

            ApplicationPool pool = new ServerManager().ApplicationPools["pool"];
            Assert.Equal("v4.0", pool.ManagedRuntimeVersion);
            Assert.Equal(ManagedPipelineMode.Classic, pool.ManagedPipelineMode);
            Assert.False(pool.AutoStart);
            Assert.Equal(ProcessModelIdentityType.LocalService, pool.ProcessModel.IdentityType);
            Assert.Equal(TimeSpan.FromMinutes(5), pool.ProcessModel.IdleTimeout);
            Assert.Equal(TimeSpan.FromHours(2), pool.Recycling.PeriodicRestart.Time);
            Assert.Equal(new[] { "03:00:00", "15:30:00" }, pool.Recycling.PeriodicRestart.Schedule.Select(x => (string)x["value"]));
            Assert.Equal(ObjectState.Started, pool.State);

            // Capitalised "True" is refused with a plain Exception carrying this message, so the
            // autostart text is compared as lowercase true or false only.
            Exception ex = Assert.Throws<Exception>(() => MWAMethods.CreateAppPool("", "other", "", "", "True", "", null, null, null, null, false, TimeSpan.Zero, "", TimeSpan.MaxValue));
            Assert.Equal("autostart value must be true or false", ex.Message);
        }

        [Fact]
        public void CreateWebSiteAddsPlainAndCertificateBindings()
        {
            CreatePool("pool");
            // The binding list gives two bindings in order, http *:80: and https *:443:, and the
            // hash parts 0A:1B are stored as 0A1B on the second. Anonymous authentication ends up
            // false and basic authentication true under location path "site".
            MWAMethods.CreateWebSite("", "site", "/srv/site", false, true, "false", "pool", "http,*:80:;https,*:443:,0A:1B", null, null, false, "http,https");

            ServerManager serverManager = new ServerManager();
            Site site = serverManager.Sites["site"];
            Assert.Equal(new[] { "http *:80:", "https *:443:" }, site.Bindings.Select(b => b["protocol"] + " " + b["bindingInformation"]));
            Assert.Equal("0A1B", site.Bindings.Last()["certificateHash"]);
            Assert.Equal("pool", site.Applications["/"].ApplicationPoolName);
            Assert.Equal("http,https", site.Applications["/"].EnabledProtocols);
            Assert.False(site.ServerAutoStart);
            Configuration config = serverManager.GetApplicationHostConfiguration();
            Assert.Equal("false", config.GetSection("system.webServer/security/authentication/anonymousAuthentication", "site")["enabled"]);
            Assert.Equal("true", config.GetSection("system.webServer/security/authentication/basicAuthentication", "site")["enabled"]);
        }

        [Fact]
        public void CreateApplicationAddsItAtTheSiteRoot()
        {
            CreateSite("site");
            // With a null parent the application path is "/api" and its authentication settings go
            // under location "site/api".
            MWAMethods.CreateApplication("", "site", "api", null, "/srv/api", false, true, "pool", null, null, false, "http");

            ServerManager serverManager = new ServerManager();
            Application app = serverManager.Sites["site"].Applications["/api"];
            Assert.Equal("pool", app.ApplicationPoolName);
            Assert.Equal("http", app.EnabledProtocols);
            Configuration config = serverManager.GetApplicationHostConfiguration();
            Assert.Equal("false", config.GetSection("system.webServer/security/authentication/anonymousAuthentication", "site/api")["enabled"]);
            Assert.Equal("true", config.GetSection("system.webServer/security/authentication/basicAuthentication", "site/api")["enabled"]);
            // Creating the same application a second time throws ArgumentException.
            Assert.Throws<ArgumentException>(() => CreateApp("site", "api"));
        }

        [Fact]
        public void CreateApplicationUnderAParentUsesTheParentPath()
        {
            CreateSite("site");
            CreateApp("site", "a");
            // Parent "p" places the application at "/p/a" beside the existing "/a", and basic
            // authentication is set true only for location "site/p/a"; the helper's "/a" keeps
            // false.
            MWAMethods.CreateApplication("", "site", "a", "p", "/srv/p/a", false, true, "", null, null, true, "");

            ServerManager serverManager = new ServerManager();
            Assert.Equal(new[] { "/", "/a", "/p/a" }, serverManager.Sites["site"].Applications.Select(a => a.Path));
            Configuration config = serverManager.GetApplicationHostConfiguration();
            Assert.Equal("true", config.GetSection("system.webServer/security/authentication/basicAuthentication", "site/p/a")["enabled"]);
            Assert.Equal("false", config.GetSection("system.webServer/security/authentication/basicAuthentication", "site/a")["enabled"]);
            // Repeating the same name and parent throws ArgumentException.
            Assert.Throws<ArgumentException>(() => MWAMethods.CreateApplication("", "site", "a", "p", "/srv/p/a", false, true, "", null, null, false, ""));
        }

        [Fact]
        public void CreateAppPoolAppliesCredentialsForAnyCaseOfSpecificUser()
        {
            // Lowercase "specificuser" still selects SpecificUser, and the user name and password
            // are written to the process model.
            MWAMethods.CreateAppPool("", "pool", "", "", "", "specificuser", "user", "pw", null, null, false, TimeSpan.Zero, "", TimeSpan.MaxValue);

            ApplicationPoolProcessModel processModel = new ServerManager().ApplicationPools["pool"].ProcessModel;
            Assert.Equal(ProcessModelIdentityType.SpecificUser, processModel.IdentityType);
            Assert.Equal("user", processModel.UserName);
            Assert.Equal("pw", processModel.Password);
            // An upper-case spelling with null user name and password throws a plain Exception.
            Assert.Throws<Exception>(() => MWAMethods.CreateAppPool("", "other", "", "", "", "SPECIFICUSER", null, null, null, null, false, TimeSpan.Zero, "", TimeSpan.MaxValue));
        }

        [Fact]
        public void CreateWebSiteKeepsTheCertificateOfABindingWithExtraFields()
        {
            // A further comma field after the hash leaves the stored hash as 0A1B.
            MWAMethods.CreateWebSite("", "site", "/srv/site", true, false, "", "", "http,*:80:;https,*:443:,0A:1B,x", null, null, false, "");

            Assert.Equal("0A1B", new ServerManager().Sites["site"].Bindings.Last()["certificateHash"]);
        }

        [Fact]
        public void CreateFTPSiteAddsOneRuleForEachUser()
        {
            // Success returns 0. The site gets one ftp binding *:21: and basic authentication
            // under ftpServer/security, and the users list "a,b" becomes two authorization rules,
            // one per user.
            Assert.Equal(0, MWAMethods.CreateFTPSite("", "ftp", 21, false, true, "/srv/ftp", "pool", "Allow", "a,b", "Read", "SslRequire", "SslRequire", null, null, false));

            ServerManager serverManager = new ServerManager();
            Site site = serverManager.Sites["ftp"];
            Assert.Equal(new[] { "ftp *:21:" }, site.Bindings.Select(b => b["protocol"] + " " + b["bindingInformation"]));
            ConfigurationElement security = site.GetChildElement("ftpServer").GetChildElement("security");
            Assert.Equal("true", security.GetChildElement("authentication").GetChildElement("basicAuthentication")["enabled"]);
            Assert.Equal("SslRequire", security.GetChildElement("ssl")["dataChannelPolicy"]);
            ConfigurationElementCollection rules = serverManager.GetApplicationHostConfiguration().GetSection("system.ftpServer/security/authorization", "ftp").GetCollection();
            Assert.Equal(new[] { "a", "b" }, rules.Select(r => (string)r["users"]));

            // With an empty pool name and data channel policy SslAllow instead of SslRequire, the
            // call returns 1 and no site named ftp2 is committed.
            Assert.Equal(1, MWAMethods.CreateFTPSite("", "ftp2", 2121, false, true, "/srv/ftp", "", "Allow", "a", "Read", "SslRequire", "SslAllow", null, null, false));
            Assert.Null(new ServerManager().Sites["ftp2"]);
        }

        [Fact]
        public void RemoveApplicationRemovesOnlyThatApplication()
        {
            CreateSite("site");
            CreateApp("site", "api");
            // Only the "/api" application goes; the root "/" application that every site starts
            // with stays.
            MWAMethods.RemoveApplication("", "site", "api", null, null);

            Assert.Equal(new[] { "/" }, new ServerManager().Sites["site"].Applications.Select(a => a.Path));
        }

        [Fact]
        public void RemoveAppPoolRemovesAnExistingPoolAndRefusesAMissingOne()
        {
            CreatePool("pool");
            MWAMethods.RemoveAppPool("", "pool", null, null);

            Assert.False(MWAMethods.ExistsAppPool(new ServerManager(), "pool"));
            // Removing a pool that no longer exists throws ArgumentException.
            Assert.Throws<ArgumentException>(() => MWAMethods.RemoveAppPool("", "pool", null, null));
        }

        [Fact]
        public void RemoveWebSiteMatchesTheNameIgnoringCase()
        {
            CreateSite("Site");
            CreateSite("other");
            // "SITE" matches "Site" without regard to case; the call returns 0 and leaves "other"
            // alone.
            Assert.Equal(0, MWAMethods.RemoveWebSite("", "SITE", null, null));

            Assert.Equal(new[] { "other" }, new ServerManager().Sites.Select(s => s.Name));
        }

        [Fact]
        public void RemoveFTPSiteReturnsOneForAMissingSite()
        {
            MWAMethods.CreateFTPSite("", "ftp", 21, true, false, "/srv/ftp", "", "Allow", "a", "Read", "", "", null, null, false);
            Assert.Equal(0, MWAMethods.RemoveFTPSite("", "ftp", null, null));

            Assert.Null(new ServerManager().Sites["ftp"]);
            // Removing a site that is already gone returns 1 rather than throwing.
            Assert.Equal(1, MWAMethods.RemoveFTPSite("", "ftp", null, null));
        }

        [Fact]
        public void StopAndStartAppPool()
        {
            CreatePool("pool");
            // The state is read back from the file, where the stub's Stop and Start record it.
            MWAMethods.StopAppPool("", "pool", null, null);
            Assert.Equal(ObjectState.Stopped, new ServerManager().ApplicationPools["pool"].State);

            MWAMethods.StartAppPool("", "pool", null, null);
            Assert.Equal(ObjectState.Started, new ServerManager().ApplicationPools["pool"].State);
        }

        [Fact]
        public void StopAndStartWebSite()
        {
            CreateSite("site");
            MWAMethods.StopWebSite("", "site", null, null);
            Assert.Equal(ObjectState.Stopped, new ServerManager().Sites["site"].State);

            MWAMethods.StartWebSite("", "site", null, null);
            Assert.Equal(ObjectState.Started, new ServerManager().Sites["site"].State);
        }

        [Fact]
        public void LookUpPoolsSitesAndApplications()
        {
            CreatePool("pool");
            CreateSite("site");
            CreateApp("site", "api");
            ServerManager serverManager = new ServerManager();

            Assert.Equal("pool", MWAMethods.GetApplicationPool(serverManager, "pool").Name);
            Assert.Throws<ArgumentException>(() => MWAMethods.GetApplicationPool(serverManager, "none"));
            Assert.Equal("site", MWAMethods.GetWebSite(serverManager, "site").Name);
            Assert.Throws<ArgumentException>(() => MWAMethods.GetWebSite(serverManager, "none"));
            // GetSite matches names case-sensitively, unlike RemoveWebSite, so "SITE" is not
            // found. It gives null when the last argument is false and ArgumentException when it
            // is true.
            Assert.Null(MWAMethods.GetSite(serverManager, "SITE", false));
            Assert.Throws<ArgumentException>(() => MWAMethods.GetSite(serverManager, "SITE", true));
            Assert.True(MWAMethods.ExistsApplication(serverManager, "site", "api"));
            // An unknown site gives false rather than an exception.
            Assert.False(MWAMethods.ExistsApplication(serverManager, "none", "api"));
            Assert.True(MWAMethods.ExistsAppPool(serverManager, "pool"));
        }

        [Fact]
        public void CountSitesPoolsAndApplications()
        {
            CreatePool("pool");
            CreateSite("site");
            CreateSite("other");
            CreateApp("site", "api");
            ServerManager serverManager = new ServerManager();

            Assert.Equal(2, MWAMethods.CountSites(serverManager));
            Assert.Equal(1, MWAMethods.CountAppPools(serverManager));
            // The site counts two applications: the root "/" that site creation adds and "/api".
            Assert.Equal(2, MWAMethods.CountApplications(serverManager, "site"));
        }

        [Fact]
        public void AnEmptyHostConnectsToTheLocalServer()
        {
            CreatePool("pool");
            ServerManager serverManager = null;
            // An empty host connects locally, announces "Connected to localhost" and returns a
            // ServerManager over the same file, so the pool made above is visible.
            string output = Captured(() => serverManager = MWAMethods.Logon("", "user", "pw"));

            Assert.Equal("Connected to localhost", output.Trim());
            Assert.True(MWAMethods.ExistsAppPool(serverManager, "pool"));
        }

        [Fact]
        public void ARemoteHostLogsOnAndOpensTheServer()
        {
            CreatePool("pool");
            ServerManager serverManager = null;
            // Because the stub opens the same file for every host, the remote logon sees the local
            // pool. A pool created through "remotehost" is then found by a plain local
            // ServerManager.
            string output = Captured(() => serverManager = MWAMethods.Logon("remotehost", "user", "pw"));

            Assert.Equal("Connected to remotehost", output.Trim());
            Assert.True(MWAMethods.ExistsAppPool(serverManager, "pool"));
            MWAMethods.CreateAppPool("remotehost", "remote", "", "", "", "", null, null, "user", "pw", false, TimeSpan.Zero, "", TimeSpan.MaxValue);
            Assert.True(MWAMethods.ExistsAppPool(new ServerManager(), "remote"));
        }

        [Fact]
        public void CertHashStringToByteArrayReadsHexParts()
        {
            // Each colon-separated part is read as one hex byte, so "0A:1B" gives 0x0A, 0x1B, and
            // a part that is not hex, such as ZZ, throws FormatException.
            Assert.Equal(new byte[] { 0x0A, 0x1B }, MWAMethods.CertHashStringToByteArray("0A:1B"));
            Assert.Throws<FormatException>(() => MWAMethods.CertHashStringToByteArray("0A:ZZ"));
        }
    }
}
