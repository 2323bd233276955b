/*
 * Provisions an application pool, a site with an HTTP and an HTTPS binding, an application under
 * that site and an FTP site on the local server (an empty host name). It then stops and restarts
 * the site, logs on again and prints how many sites, pools and applications the committed
 * configuration holds.
 */
namespace Example
{
    using System;
    using Microsoft.Web.Administration;
    using NAntTasks;

    public class Program
    {
        public static void Main()
        {
            MWAMethods.CreateAppPool("", "ExamplePool", "v_4_0", "integrated", "true", "", null, null, null, null, true, TimeSpan.FromMinutes(20), "", TimeSpan.MaxValue);
            // Bindings are separated by semicolons, each written as protocol, binding information
            // and an optional certificate hash in colon-separated hex parts; here the HTTPS
            // binding gets the hash bytes 0A 1B.
            MWAMethods.CreateWebSite("", "ExampleSite", "/var/www/example", true, false, "true", "ExamplePool", "http,*:8080:;https,*:8443:,0A:1B", null, null, true, "");
            MWAMethods.CreateApplication("", "ExampleSite", "api", "", "/var/www/example/api", true, false, "ExamplePool", null, null, true, "");
            MWAMethods.StopWebSite("", "ExampleSite", null, null);
            MWAMethods.StartWebSite("", "ExampleSite", null, null);
            MWAMethods.CreateFTPSite("", "ExampleFtp", 2121, false, true, "/var/ftp/example", "ExamplePool", "Allow", "alice,bob", "Read", "", "", null, null, true);

            ServerManager serverManager = MWAMethods.Logon("", null, null);
            Console.WriteLine("Sites: {0}", MWAMethods.CountSites(serverManager));
            Console.WriteLine("Application pools: {0}", MWAMethods.CountAppPools(serverManager));
            Console.WriteLine("Applications in ExampleSite: {0}", MWAMethods.CountApplications(serverManager, "ExampleSite"));
        }
    }
}
