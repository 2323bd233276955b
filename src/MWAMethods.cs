/*
 * Static helpers that drive IIS through Microsoft.Web.Administration: they create, remove, start
 * and stop application pools, websites, applications and FTP sites, and they test for, fetch and
 * count them. Create, remove, start and stop come in pairs: one overload takes a host and
 * credentials and gets a ServerManager from ConnectServerManager, which opens a local manager for
 * an empty host and otherwise calls Logon to impersonate the user and open the remote server; the
 * other overload works on a supplied ServerManager and commits its changes. Create methods first
 * look for an existing item, and either remove it when replaceExisting is set or refuse. Start and
 * stop share ExecuteActionOnApplicationPool and ExecuteActionOnWebSite, which act only when the
 * item is not already in or heading to the target state, then poll until it is reached or 60
 * seconds pass.
 */
namespace NAntTasks
{
    using Microsoft.Web.Administration;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Security.Principal;
    using Fenlalio.CommonLibrary.Interop;

    /// <summary>
    /// Holds no instance state. The only state shared between calls is the TIME_OUT constant and
    /// the process-wide COM security that Logon sets, which stays in force for any later remote
    /// connection in the same process.
    /// </summary>
    public class MWAMethods
    {
        /// <summary>
        /// Sets the process-wide COM authentication and impersonation defaults. The HRESULT is read
        /// as an unsigned value so it can be compared directly with RPC_E_TOO_LATE.
        /// </summary>
        [DllImport("OLE32.DLL")]
        private static extern uint CoInitializeSecurity(IntPtr securityDescriptor, int cAuth, IntPtr asAuthSvc, IntPtr reserved, uint AuthLevel, uint ImpLevel, IntPtr pAuthList, uint Capabilities, IntPtr reserved3);
        /// <summary>
        /// The next three values are the authentication level, impersonation level and capability
        /// flag that Logon passes to CoInitializeSecurity.
        /// </summary>
        private const uint RPC_C_AUTHN_LEVEL_PKT_PRIVACY = 6;
        private const uint RPC_C_IMP_LEVEL_IMPERSONATE = 3;
        private const uint EOAC_DYNAMIC_CLOAKING = 0x40;
        private const uint RPC_E_TOO_LATE = 0x80010119;

        /// <summary>
        /// Sixty seconds: the longest the ExecuteActionOn* polling loops wait for a state change
        /// before throwing TimeoutException.
        /// </summary>
        private static readonly TimeSpan TIME_OUT = new TimeSpan(0, 0, 60);

        /// <summary>
        /// Gets a manager for host (local when host is empty, remote through Logon otherwise) and
        /// passes everything else to the ServerManager overload, which does the work and commits
        /// it.
        /// </summary>
        public static void CreateApplication(string host, string websitename, string name, string parentApp, string path, bool enableanonymousauthentication, bool enablebasicauthentication, string apppoolname, string hostusername, string hostpassword, bool replaceExisting, string enabledProtocols)
        {
            ServerManager serverMgr = ConnectServerManager(host, hostusername, hostpassword);
            CreateApplication(serverMgr, websitename, name, parentApp, path, enableanonymousauthentication, enablebasicauthentication, apppoolname, replaceExisting, enabledProtocols);
        }

        public static void CreateApplication(ServerManager serverManager, string websitename, string name, string parentApp, string path, bool enableanonymousauthentication, bool enablebasicauthentication, string apppoolname, bool replaceExisting, string enabledProtocols)
        {
            // Existence, replacement and the authentication settings all use the application's
            // path below the site: "parentApp/name" when a parentApp is given, else "name".
            string appPath = String.IsNullOrEmpty(parentApp) ? name : parentApp + "/" + name;
            // The lookup and the removal both use appPath, while the error text shows only name.
            // For parentApp "api" and name "v1", appPath is "api/v1": ExistsApplication compares
            // against "/api/v1" and RemoveApplication removes "/api/v1". A removal is committed by
            // RemoveApplication at once, so it stays in effect even if a later step here throws.
            if (ExistsApplication(serverManager, websitename, appPath))
                if (replaceExisting)
                    RemoveApplication(serverManager, websitename, appPath);
                else    
                    throw new ArgumentException(string.Format("VDir {0} in the WebSite {1} already exists!", name, websitename));

            Application newApp;
            // An empty parentApp counts the same as null, matching how appPath was built, so the
            // application is added at "/name" or "/parentApp/name" and lines up with the existence
            // check above.
            if (parentApp == null || parentApp.Equals(""))
                newApp = serverManager.Sites[websitename].Applications.Add(string.Format("/{0}", name), path);
            else
                newApp = serverManager.Sites[websitename].Applications.Add(string.Format("/{0}/{1}", parentApp, name), path);

            // When enabledProtocols is null or empty the application keeps the default protocols.
            // The log line below still prints the value as given, which may be blank.
            if (!String.IsNullOrEmpty(enabledProtocols))
            {
                newApp.EnabledProtocols = enabledProtocols;
            }

            Console.WriteLine("VDir {0} has been created in the WebSite {1} with EnabledProtocols {2}", name, websitename, enabledProtocols);
            if (!String.IsNullOrEmpty(apppoolname))
            {
                // The new application is fetched again by the same path string that Add used, so
                // that string and this one must stay the same.
                if (parentApp == null || parentApp.Equals(""))
                    serverManager.Sites[websitename].Applications[string.Format("/{0}", name)].ApplicationPoolName = apppoolname;
                else
                    serverManager.Sites[websitename].Applications[string.Format("/{0}/{1}", parentApp, name)].ApplicationPoolName = apppoolname;

                Console.WriteLine("VDir {0}, Property ApplicationPoolName has been set with the value {1}", name, apppoolname);                
            }

            // Both flags are written to applicationHost configuration at the location
            // "site/appPath", for example "Default Web Site/api/v1". They are written every time,
            // so passing false turns that kind of authentication off at this location.
            Configuration config = serverManager.GetApplicationHostConfiguration();
            ConfigurationSection anonymousAuthenticationSection = config.GetSection("system.webServer/security/authentication/anonymousAuthentication", websitename + "/" + appPath);
            anonymousAuthenticationSection["enabled"] = enableanonymousauthentication;
            ConfigurationSection basicAuthenticationSection = config.GetSection("system.webServer/security/authentication/basicAuthentication", websitename + "/" + appPath);
            basicAuthenticationSection["enabled"] = enablebasicauthentication;

            Console.WriteLine("EnableAnonymousAuthentication was set to {0}", enableanonymousauthentication);
            Console.WriteLine("EnableBasicAuthentication was set to {0}", enablebasicauthentication);
            // Everything above is saved only by this commit, apart from a replaced application,
            // which RemoveApplication has already committed.
            serverManager.CommitChanges();
        }

        /// <summary>
        /// Gets the manager for host the same way as the other wrappers, then the ServerManager
        /// overload builds and commits the pool.
        /// </summary>
        public static void CreateAppPool(string host, string name, string managedruntimeversion, string managedpipelinemode, string autostart, string identitytype, string processmodelusername, string processmodelpassword, string hostusername, string hostpassword, bool replaceExisting, TimeSpan idletimeout, string periodicScheduledDailyRecycle, TimeSpan regularInterval)
        {
            ServerManager serverMgr = ConnectServerManager(host, hostusername, hostpassword);
            CreateAppPool(serverMgr, name, managedruntimeversion, managedpipelinemode, autostart, identitytype, processmodelusername, processmodelpassword, replaceExisting, idletimeout, periodicScheduledDailyRecycle, regularInterval);
        }

        public static void CreateAppPool(ServerManager serverManager, string name, string managedruntimeversion, string managedpipelinemode, string autostart, string identitytype, string processmodelusername, string processmodelpassword, bool replaceExisting, TimeSpan idletimeout, string periodicScheduledDailyRecycle, TimeSpan regularInterval)
        {
            // A replaced pool is removed and committed at once by RemoveAppPool, so if a later
            // setting throws, the old pool is gone and the new one is not saved.
            if (ExistsAppPool(serverManager, name))
                if (replaceExisting)
                    RemoveAppPool(serverManager, name);
                else
                    throw new ArgumentException(string.Format("AppPool {0} already exists!", name));

            serverManager.ApplicationPools.Add(name);
            Console.WriteLine("Created AppPool {0}", name);

            // The pool is read back by name after Add so every setting below is made on the
            // collection entry that CommitChanges saves.
            ApplicationPool newAppPool = serverManager.ApplicationPools[name];

            if (!String.IsNullOrEmpty(managedruntimeversion))
            {
                // Maps the tokens v_2_0, v_3_5 and v_4_0 to runtime version strings and
                // no_managed_code to an empty string, matching without regard to case. Any other
                // value is stored unchanged, so "v4.0" passes through as "v4.0".
                switch (managedruntimeversion.ToLower())
                {
                    case "v_2_0":
                        managedruntimeversion = "v2.0";
                        break;
                    case "v_3_5":
                        managedruntimeversion = "v3.5";
                        break;
                    case "v_4_0":
                        managedruntimeversion = "v4.0";
                        break;
                    case "no_managed_code":
                        managedruntimeversion = "";
                        break;
                    default:
                        break;
                }
                Console.WriteLine("AppPool {0}, Property ManagedPipelineMode has been set with the value {1}", name, managedpipelinemode);
                newAppPool.ManagedRuntimeVersion = managedruntimeversion;
                Console.WriteLine("AppPool {0}, Property ManagedRuntimeVersion has been set with the value {1}", name, managedruntimeversion);
            }

            if (!String.IsNullOrEmpty(managedpipelinemode))
            {
                // An unknown pipeline mode is ignored: the pool keeps its default mode, though the
                // value is still logged as set.
                switch (managedpipelinemode.ToLower())
                {
                    case "integrated":
                        newAppPool.ManagedPipelineMode = ManagedPipelineMode.Integrated;
                        break;
                    case "classic":
                        newAppPool.ManagedPipelineMode = ManagedPipelineMode.Classic;
                        break;
                    default:
                        break;
                }
                Console.WriteLine("AppPool {0}, Property ManagedPipelineMode has been set with the value {1}", name, managedpipelinemode);
            }

            if (!String.IsNullOrEmpty(autostart))
            {
                // Unlike the other switches this one does not lower-case its input, so only
                // exactly "true" or "false" are accepted. "True" throws, and so does any other
                // non-empty value.
                switch (autostart)
                {
                    case "true":
                        newAppPool.AutoStart = true;
                        break;
                    case "false":
                        newAppPool.AutoStart = false;
                        break;
                    default:
                        throw new Exception("autostart value must be true or false");
                }
                Console.WriteLine("AppPool {0}, Property AutoStart has been set with the value {1}", name, autostart);
            }

            if (!String.IsNullOrEmpty(identitytype))
            {
                // An unknown identity type leaves the default identity in place. Only
                // "specificuser", matched without regard to case, leads to the credential step
                // below.
                switch (identitytype.ToLower())
                {
                    case "localservice":
                        newAppPool.ProcessModel.IdentityType = ProcessModelIdentityType.LocalService;
                        break;
                    case "localsystem":
                        newAppPool.ProcessModel.IdentityType = ProcessModelIdentityType.LocalSystem;
                        break;
                    case "networkservice":
                        newAppPool.ProcessModel.IdentityType = ProcessModelIdentityType.NetworkService;
                        break;
                    case "specificuser":
                        newAppPool.ProcessModel.IdentityType = ProcessModelIdentityType.SpecificUser;
                        break;
                    default:
                        break;
                }
                Console.WriteLine("AppPool {0}, Property IdentityType has been set with the value {1}", name, identitytype);
                // The credentials follow the switch above, which accepts any case of "SpecificUser".
                if (identitytype.ToLower() == "specificuser")
                    if (processmodelusername == null)
                        throw new Exception("No processmodeluser supplied! processmodeluser must be supplied when identitytype is SpecificUser");
                    else
                    {
                        // Reached only when a username is given. An empty string passes the null
                        // test, and the password is written as given.
                        newAppPool.ProcessModel.UserName = processmodelusername;
                        newAppPool.ProcessModel.Password = processmodelpassword;
                        // Loads the user's profile for the worker process.
                        newAppPool.ProcessModel.LoadUserProfile = true;
                    }
            }

            // The caller's idle timeout is applied every time. There is no value that leaves the
            // pool's default untouched.
            newAppPool.ProcessModel.IdleTimeout = idletimeout;
            // TimeSpan.MaxValue is the marker for leaving the periodic restart interval unchanged.
            // Any other value, including TimeSpan.Zero, is written.
            if (regularInterval != TimeSpan.MaxValue)
                newAppPool.Recycling.PeriodicRestart.Time = regularInterval;

            // Resets the schedule for this element
            newAppPool.Recycling.PeriodicRestart.Schedule.Clear();
            // Callers pass "" for no scheduled recycles. The test does not cover null, which fails
            // at Split below.
            if (periodicScheduledDailyRecycle != "")
            {
                // splits periodicScheduledDailyRecycle on | and loops over. each string value is split on ":" so the first index is hours, second minutes, third seconds
                // this is then added to the newAppPool time span
                foreach (String scheduleEntry in periodicScheduledDailyRecycle.Split('|'))
                {
                    // Each entry needs at least three colon-separated numbers: fewer throws
                    // IndexOutOfRangeException and a non-number throws FormatException. For
                    // example "03:00:00|15:30:00" adds two times, 3h and 15h30m.
                    string[] hoursMinutesSeconds = scheduleEntry.Split(':');
                    TimeSpan timespanofSchedule = new TimeSpan(Int32.Parse(hoursMinutesSeconds[0]), Int32.Parse(hoursMinutesSeconds[1]), Int32.Parse(hoursMinutesSeconds[2]));
                    newAppPool.Recycling.PeriodicRestart.Schedule.Add(timespanofSchedule);
                }
            }

            // Recycles of all eight listed kinds are written to the event log.
            newAppPool.Recycling.LogEventOnRecycle = RecyclingLogEventOnRecycle.Memory |
                RecyclingLogEventOnRecycle.Requests |
                RecyclingLogEventOnRecycle.Schedule |
                RecyclingLogEventOnRecycle.Time |
                RecyclingLogEventOnRecycle.ConfigChange |
                RecyclingLogEventOnRecycle.IsapiUnhealthy |
                RecyclingLogEventOnRecycle.OnDemand |
                RecyclingLogEventOnRecycle.PrivateMemory;

            // recycling is disabled for these settings
            newAppPool.Recycling.PeriodicRestart.PrivateMemory = 0;
            newAppPool.Recycling.PeriodicRestart.Memory = 0;
            newAppPool.Recycling.PeriodicRestart.Requests = 0;

            // All pool settings and the schedule are saved together by this commit.
            serverManager.CommitChanges();
        }

        /// <summary>
        /// Gets the manager for host and returns the FTP overload's result code unchanged: 0 for
        /// success or an existing site that is left alone, and 1 for an error.
        /// </summary>
        public static int CreateFTPSite(string host, string name, int port, bool enableAnonymousAuthentication, bool enableBasicAuthentication, string path, string appPoolName, string accessType, string users, string permissions, string sslControlChannelPolicy, string sslDataChannelPolicy, string hostusername, string hostpassword, bool replaceExisting)
        {
            ServerManager serverMgr = ConnectServerManager(host, hostusername, hostpassword);
            return CreateFTPSite(serverMgr, name, port, enableAnonymousAuthentication, enableBasicAuthentication, path, appPoolName, accessType, users, permissions, sslControlChannelPolicy, sslDataChannelPolicy, replaceExisting);
        }

        /// <summary>
        /// Reports failures through its return value, not by throwing: any exception is printed and
        /// turned into 1. An existing site that is not to be replaced returns 0 without any change.
        /// </summary>
        public static int CreateFTPSite(ServerManager serverManager, string name, int port, bool enableAnonymousAuthentication, bool enableBasicAuthentication, string path, string appPoolName, string accessType, string users, string permissions, string sslControlChannelPolicy, string sslDataChannelPolicy, bool replaceExisting)
        {
            try
            {
                // The existence test matches the site name exactly, while RemoveWebSite matches
                // without regard to case.
                if (GetSite(serverManager, name, false) != null)
                    if (replaceExisting)
                    {
                        if (RemoveWebSite(serverManager, name) != 0)
                            throw new Exception("Site could not be removed.");
                    }
                    else
                    {
                        Console.WriteLine("Site already exists. If you want to apply new settings please delete it from IIS");
                        return 0;
                    }
                // Sites.Add(name, path, port) creates the site with a default http binding, which
                // is replaced by an ftp binding below.
                Site ftpSite = serverManager.Sites.Add(name, path, port);
                // By default the binding has http in front of it so this removes it
                foreach (Binding defaultBinding in ftpSite.Bindings)
                {
                    // Only the first binding is removed. The break also ends the loop before the
                    // collection, now changed, is enumerated again.
                    ftpSite.Bindings.Remove(defaultBinding);
                    break;
                }

                // For port 21 the binding is "*:21:", which means every address with no host name.
                ftpSite.Bindings.Add("*:" + port + ":", "ftp");

                // The FTP anonymous and basic authentication switches live on the site element
                // under ftpServer/security/authentication, not in a location section as for
                // websites.
                ConfigurationElement ftpServerElement = ftpSite.GetChildElement("ftpServer");
                ConfigurationElement securityElement = ftpServerElement.GetChildElement("security");
                ConfigurationElement authenticationElement = securityElement.GetChildElement("authentication");

                ConfigurationElement anonymousAuthenticationElement = authenticationElement.GetChildElement("anonymousAuthentication");
                anonymousAuthenticationElement["enabled"] = enableAnonymousAuthentication;

                ConfigurationElement basicAuthenticationElement = authenticationElement.GetChildElement("basicAuthentication");
                basicAuthenticationElement["enabled"] = enableBasicAuthentication;

                Configuration config = serverManager.GetApplicationHostConfiguration();
                // Authorization rules are stored in applicationHost configuration at the location
                // named after the site.
                ConfigurationSection authorizationSection = config.GetSection("system.ftpServer/security/authorization", ftpSite.Name);
                ConfigurationElementCollection authorizationCollection = authorizationSection.GetCollection();

                // users is a comma-separated list, and each entry gets its own rule with the same
                // accessType and permissions. "a,b" gives two rules, and spaces are kept, so "a,
                // b" gives users "a" and " b". A null list throws and the catch returns 1.
                string[] userString = users.Split(',');

                foreach (string user in userString)
                {
                    ConfigurationElement authorizationElement = authorizationCollection.CreateElement();
                    authorizationElement["accessType"] = accessType;
                    authorizationElement["users"] = user;
                    authorizationElement["permissions"] = permissions;
                    authorizationCollection.Add(authorizationElement);
                }


                // Entered when either policy is given. Only the four listed pairs are accepted,
                // compared with case. Any other pair, including one with a null or empty side,
                // ends in an exception that the catch turns into 1.
                if (!string.IsNullOrEmpty(sslDataChannelPolicy) || !string.IsNullOrEmpty(sslControlChannelPolicy))
                {
                    if ((sslControlChannelPolicy.Equals("SslAllow") && sslDataChannelPolicy.Equals("SslAllow"))
                       || (sslControlChannelPolicy.Equals("SslRequireCredentialsOnly") && sslDataChannelPolicy.Equals("SslAllow"))
                       || (sslControlChannelPolicy.Equals("SslRequireCredentialsOnly") && sslDataChannelPolicy.Equals("SslRequire"))
                       || (sslControlChannelPolicy.Equals("SslRequire") && sslDataChannelPolicy.Equals("SslRequire"))
                       )
                    {
                        ConfigurationElement sslElement = securityElement.GetChildElement("ssl");
                        sslElement["controlChannelPolicy"] = sslControlChannelPolicy;
                        sslElement["dataChannelPolicy"] = sslDataChannelPolicy;
                    }
                    else
                    {
                        throw new Exception("Invalid SSL settings supplied");
                    }
                }

                if (!String.IsNullOrEmpty(appPoolName))
                {
                    // The pool is set on the root application "/" that Sites.Add created with the
                    // site.
                    ftpSite.Applications["/"].ApplicationPoolName = appPoolName;
                    Console.WriteLine("Set {0} as the ApplicationPool", appPoolName);
                }

                // Persist the changes
                serverManager.CommitChanges();
                Console.WriteLine("Added new FTP Site");
                return 0;
            }
            catch (Exception ex)
            {
                // Only the message is printed. Changes made before the failure are not committed
                // by this method, though a site already removed by RemoveWebSite stays removed.
                Console.WriteLine(ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// Gets the manager for host, then the ServerManager overload creates, configures and
        /// commits the website.
        /// </summary>
        public static void CreateWebSite(string host, string name, string path, bool enableanonymousauthentication, bool enablebasicauthentication, string serverautostart, string apppoolname, string bindings, string hostusername, string hostpassword, bool replaceExisting, string enabledprotocols)
        {
            ServerManager serverMgr = ConnectServerManager(host, hostusername, hostpassword);
            CreateWebSite(serverMgr, name, path, enableanonymousauthentication, enablebasicauthentication, serverautostart, apppoolname, bindings, replaceExisting, enabledprotocols);
        }

        public static void CreateWebSite(ServerManager serverManager, string name, string path, bool enableanonymousauthentication, bool enablebasicauthentication, string serverautostart, string apppoolname, string bindings, bool replaceExisting, string enabledprotocols)
        {
            Console.WriteLine("BINDINGS -> {0}", bindings);
            // RemoveWebSite returns 1 only when it caught an exception, and that is turned into a
            // throw here. A site it failed to find still returns 0.
            if (GetSite(serverManager, name, false) != null)
                if (replaceExisting)
                {
                    if (RemoveWebSite(serverManager, name) != 0)
                        throw new Exception("Site could not be removed.");
                }
                else
                    throw new Exception("Site already exists.");

            Site site = null;
            // bindings has the form "protocol,bindingInformation[,certificateHash]" with entries
            // separated by ';'. For example "http,*:80:;https,*:443:,AB:CD" gives two entries, the
            // second with hash "AB:CD".
            BindingInfo[] bindingInfos = GetBindings(bindings);
            // siteCreated records whether Sites.Add has already run. The first binding must create
            // the site, and later bindings are appended to it.
            bool siteCreated = false;
            for (int i = 0; i < bindingInfos.Count(); i++)
            {
                BindingInfo b = bindingInfos[i];
                // An entry without a hash either creates the site through the overload that takes
                // a protocol and binding information, or appends a plain binding.
                if (b.certificateHash.Equals(""))
                {
                    //siteCreated tells us if we have made a call to serverManager.Sites.Add once
                    //this must be run to create the site and the appool 
                    if (!siteCreated)
                    {
                        site = serverManager.Sites.Add(name, b.protocol, b.iisBinding, path);
                        siteCreated = true;
                        Console.WriteLine("Created WebSite {0} with the path {1}", name, path);
                        Console.WriteLine("Created the first binding: protocol {0}, iisBinding {1}", b.protocol, b.iisBinding);

                    }
                    else
                    {
                        Binding binding = site.Bindings.CreateElement();
                        binding.SetAttributeValue("protocol", b.protocol);
                        binding.SetAttributeValue("bindingInformation", b.iisBinding);
                        site.Bindings.Add(binding);
                        Console.WriteLine("Created the binding: protocol {0}, iisBinding {1}", b.protocol, b.iisBinding);
                    }
                }
                // With a hash, the site is created through the overload that takes the binding
                // information and the hash as bytes from CertHashStringToByteArray. The protocol
                // from the entry is not passed on this path.
                if (!b.certificateHash.Equals(""))
                {
                    if (!siteCreated)
                    {
                        site = serverManager.Sites.Add(name, b.iisBinding, path, CertHashStringToByteArray(b.certificateHash));
                        siteCreated = true;
                        Console.WriteLine("Created WebSite {0} with the path {1}", name, path);
                        Console.WriteLine("Created first binding: protocol {0}, iisBinding {1}, certificateHash {2}", b.protocol, b.iisBinding, b.certificateHash);
                    }
                    else
                    {
                        //https
                        Binding binding = site.Bindings.CreateElement();
                        binding.SetAttributeValue("protocol", b.protocol);
                        binding.SetAttributeValue("bindingInformation", b.iisBinding);
                        // For later bindings the hash is stored as text with the colons removed,
                        // so "AB:CD:EF" becomes "ABCDEF".
                        binding.SetAttributeValue("certificateHash", b.certificateHash.Replace(":", ""));
                        site.Bindings.Add(binding);
                        Console.WriteLine("Created binding: protocol {0}, iisBinding {1}, certificateHash {2}", b.protocol, b.iisBinding, b.certificateHash);
                    }

                }
            }

            // site is set at this point: GetBindings returns at least one entry, and the first
            // entry always creates the site in one of the two branches above.
            if (!string.IsNullOrEmpty(apppoolname))
            {
                site.Applications["/"].ApplicationPoolName = apppoolname;
                Console.WriteLine("Set {0} as the ApplicationPool", apppoolname);
            }

            if (!String.IsNullOrEmpty(enabledprotocols))
            {
                site.Applications["/"].EnabledProtocols = enabledprotocols;
                Console.WriteLine("Set {0} as the EnabledProtocols", enabledprotocols);
            }

            if (!String.IsNullOrEmpty(serverautostart))
            {
                // Matched without regard to case, unlike autostart in CreateAppPool. Any other
                // non-empty value throws before the commit, so nothing from this call is saved.
                switch (serverautostart.ToLower())
                {
                    case "true":
                        site.ServerAutoStart = true;
                        break;
                    case "false":
                        site.ServerAutoStart = false;
                        break;
                    default:
                        throw new Exception("serverautostart value must be true or false");
                }
            }

            // For a website the authentication location is just the site name. Both flags are
            // written every time.
            Configuration config = serverManager.GetApplicationHostConfiguration();
            ConfigurationSection anonymousAuthenticationSection = config.GetSection("system.webServer/security/authentication/anonymousAuthentication", name);
            anonymousAuthenticationSection["enabled"] = enableanonymousauthentication;
            ConfigurationSection basicAuthenticationSection = config.GetSection("system.webServer/security/authentication/basicAuthentication", name);
            basicAuthenticationSection["enabled"] = enablebasicauthentication;

            Console.WriteLine("EnableAnonymousAuthentication was set to {0}", enableanonymousauthentication);
            Console.WriteLine("EnableBasicAuthentication was set to {0}", enablebasicauthentication);
            serverManager.CommitChanges();
        }

        /// <summary>
        /// Gets the manager for host, then removes the application and commits.
        /// </summary>
        public static void RemoveApplication(string host, string websitename, string name, string hostusername, string hostpassword)
        {
            ServerManager serverMgr = ConnectServerManager(host, hostusername, hostpassword);
            RemoveApplication(serverMgr, websitename, name);
        }

        /// <summary>
        /// name is the path without its leading slash and is looked up as "/name", so "api/v1"
        /// targets "/api/v1". The commit runs even when nothing was found, and a missing
        /// application is only reported on the console.
        /// </summary>
        public static void RemoveApplication(ServerManager serverManager, string websitename, string name)
        {
            bool deleted = false;
            Application app = serverManager.Sites[websitename].Applications[string.Format("/{0}", name)];
            if (app != null)
            {
                serverManager.Sites[websitename].Applications.Remove(app);
                Console.WriteLine("Deleted Application {0} in the WebSite {1}", name, websitename);
                deleted = true;
            }

            if (!deleted)
                Console.WriteLine("DID NOT DELETE Application {0} in the Website {1}. Application was not found on the IIS.", name, websitename);

            serverManager.CommitChanges();
        }

        public static void RemoveAppPool(string host, string name, string hostusername, string hostpassword)
        {
            ServerManager serverMgr = ConnectServerManager(host, hostusername, hostpassword);
            RemoveAppPool(serverMgr, name);
        }

        /// <summary>
        /// GetApplicationPool throws ArgumentException for an unknown name, so nothing is removed
        /// or committed in that case.
        /// </summary>
        public static void RemoveAppPool(ServerManager serverManager, string name)
        {
            var appPool = GetApplicationPool(serverManager, name);
            serverManager.ApplicationPools.Remove(appPool);
            serverManager.CommitChanges();
        }

        public static void StopAppPool(string host, string name, string hostusername, string hostpassword)
        {
            ServerManager serverMgr = ConnectServerManager(host, hostusername, hostpassword);
            StopAppPool(serverMgr, name);
        }

        /// <summary>
        /// Stop is skipped when the pool is already Stopped or Stopping. The shared helper then
        /// waits for Stopped either way.
        /// </summary>
        public static void StopAppPool(ServerManager serverManager, string name)
        {
            ExecuteActionOnApplicationPool(serverManager, name, ObjectState.Stopped, new[] { ObjectState.Stopped, ObjectState.Stopping },
                appPool => appPool.Stop());
        }

        public static void StopWebSite(string host, string name, string hostusername, string hostpassword)
        {
            ServerManager serverMgr = ConnectServerManager(host, hostusername, hostpassword);
            StopWebSite(serverMgr, name);
        }

        /// <summary>
        /// Same rules as StopAppPool, applied to a site: no Stop call when the site is Stopped or
        /// Stopping, then a wait for Stopped.
        /// </summary>
        public static void StopWebSite(ServerManager serverManager, string name)
        {
            ExecuteActionOnWebSite(serverManager, name, ObjectState.Stopped, new[] { ObjectState.Stopped, ObjectState.Stopping },
                webSite => webSite.Stop());
        }

        public static void StartAppPool(string host, string name, string hostusername, string hostpassword)
        {
            ServerManager serverMgr = ConnectServerManager(host, hostusername, hostpassword);
            StartAppPool(serverMgr, name);
        }

        /// <summary>
        /// Start is skipped when the pool is already Started or Starting, then the helper waits for
        /// Started.
        /// </summary>
        public static void StartAppPool(ServerManager serverManager, string name)
        {
            ExecuteActionOnApplicationPool(serverManager, name, ObjectState.Started, new[] { ObjectState.Started, ObjectState.Starting },
                appPool => appPool.Start());
        }

        public static void StartWebSite(string host, string name, string hostusername, string hostpassword)
        {
            ServerManager serverMgr = ConnectServerManager(host, hostusername, hostpassword);
            StartWebSite(serverMgr, name);
        }

        public static void StartWebSite(ServerManager serverManager, string name)
        {
            ExecuteActionOnWebSite(serverManager, name, ObjectState.Started, new[] { ObjectState.Started, ObjectState.Starting },
                webSite => webSite.Start());
        }

        /// <summary>
        /// Calls act and commits only when the current state is not in triggerStates, then spins,
        /// with no pause, reading State until it equals desiredState. For example a pool that is
        /// Starting when StartAppPool runs gets no Start call, and this loop waits for Started.
        /// After TIME_OUT it throws TimeoutException.
        /// </summary>
        static void ExecuteActionOnApplicationPool(ServerManager serverManager, string name, ObjectState desiredState, ObjectState[] triggerStates, Action<ApplicationPool> act)
        {
            var appPool = GetApplicationPool(serverManager, name);

            if (!triggerStates.Contains(appPool.State))
            {
                act(appPool);
                serverManager.CommitChanges();
            }

            if (appPool.State != desiredState)
            {
                Stopwatch timer = new Stopwatch();
                timer.Start();
                while (appPool.State != desiredState)
                    if (timer.Elapsed > TIME_OUT)
                        throw new TimeoutException();
            }
        }

        /// <summary>
        /// Same flow as ExecuteActionOnApplicationPool, for sites found through GetWebSite.
        /// </summary>
        static void ExecuteActionOnWebSite(ServerManager serverManager, string name, ObjectState desiredState, ObjectState[] triggerStates, Action<Site> act)
        {
            var webSite = GetWebSite(serverManager, name);

            if (!triggerStates.Contains(webSite.State))
            {
                act(webSite);
                serverManager.CommitChanges();
            }

            if (webSite.State != desiredState)
            {
                Stopwatch timer = new Stopwatch();
                timer.Start();
                while (webSite.State != desiredState)
                    if (timer.Elapsed > TIME_OUT)
                        throw new TimeoutException();
            }
        }

        /// <summary>
        /// Unlike the ApplicationPools indexer, this throws ArgumentException when the pool is
        /// missing, so callers never receive null.
        /// </summary>
        public static ApplicationPool GetApplicationPool(ServerManager serverManager, string name)
        {
            var ap = serverManager.ApplicationPools[name];
            if (ap == null)
                throw new ArgumentException(String.Format("The application pool \"" + name + "\" could not be found!"));
            return ap;
        }

        /// <summary>
        /// Throws ArgumentException for a missing site, so the start and stop helpers always get a
        /// site to act on.
        /// </summary>
        public static Site GetWebSite(ServerManager serverManager, string name)
        {
            var ws = serverManager.Sites[name];
            if (ws == null)
                throw new ArgumentException(String.Format("The WebSite \"" + name + "\" could not be found!"));
            return ws;
        }

        /// <summary>
        /// Gets the manager for host and returns the removal's 0 or 1 result.
        /// </summary>
        public static int RemoveFTPSite(string host, string name, string hostusername, string hostpassword)
        {
            ServerManager serverMgr = ConnectServerManager(host, hostusername, hostpassword);
            return RemoveFTPSite(serverMgr, name);
        }

        /// <summary>
        /// Looks the site up by exact name and commits the removal. Any exception is printed and
        /// returned as 1.
        /// </summary>
        public static int RemoveFTPSite(ServerManager serverManager, string name)
        {
            try
            {
                Site site = serverManager.Sites[name];
                serverManager.Sites.Remove(site);
                serverManager.CommitChanges();

                Console.WriteLine("Deleted {0} FTP Site", name);
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return 1;
            }
        }

        public static int RemoveWebSite(string host, string name, string hostusername, string hostpassword)
        {
            ServerManager serverMgr = ConnectServerManager(host, hostusername, hostpassword);
            return RemoveWebSite(serverMgr, name);
        }

        /// <summary>
        /// Matches the name without regard to case and removes at most one site. The commit runs
        /// even when nothing matched. It returns 0 for both removal and not found, and 1 only when
        /// an exception was caught.
        /// </summary>
        public static int RemoveWebSite(ServerManager serverManager, string name)
        {
            try
            {
                bool deleted = false;
                SiteCollection sites = serverManager.Sites;
                // The break after Remove stops the loop before the changed collection is
                // enumerated again.
                foreach (Site site in sites)
                    if (site.Name.ToLower().Equals(name.ToLower()))
                    {
                        serverManager.Sites.Remove(site);
                        Console.WriteLine("Deleted WebSite {0}", name);
                        deleted = true;
                        break;
                    }
                serverManager.CommitChanges();

                if (!deleted)
                    Console.WriteLine("DID NOT DELETE WebSite {0}. WebSite was not found on the IIS.", name);

                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// name is the path without its leading slash. The comparison with "/" + name is exact and
        /// case-sensitive, and a missing site gives false rather than an error.
        /// </summary>
        public static bool ExistsApplication(ServerManager serverManager, string websitename, string name)
        {
            bool exists = false;
            var site = GetSite(serverManager, websitename, false);
            if (site != null)
            {
                var app = serverManager.Sites[websitename].Applications.SingleOrDefault(x => x.Path == "/" + name);
                if (app != null)
                    exists = true;
            }
            return exists;
        }

        /// <summary>
        /// Compares names exactly, with case. A pool whose name differs only in case is not found.
        /// </summary>
        public static bool ExistsAppPool(ServerManager serverManager, string name)
        {
            return serverManager.ApplicationPools.SingleOrDefault(x => x.Name == name) != null;
        }

        /// <summary>
        /// Matches the name exactly. When nothing matches it returns null unless
        /// throwErrorIfNotFound is set.
        /// </summary>
        public static Site GetSite(ServerManager serverManager, string name, bool throwErrorIfNotFound)
        {
            var site = serverManager.Sites.SingleOrDefault(x => x.Name == name);
            if (site == null)
                if (throwErrorIfNotFound)
                    throw new ArgumentException("The site named \"" + name + "\" was not found!");
            return site;
        }

        public static int CountApplications(ServerManager serverManager, string websitename)
        {
            return serverManager.Sites[websitename].Applications.Count();
        }

        public static int CountAppPools(ServerManager serverManager)
        {
            return serverManager.ApplicationPools.Count();
        }

        public static int CountSites(ServerManager serverManager)
        {
            return serverManager.Sites.Count();
        }

        /// <summary>
        /// An empty host gives a local manager with no logon. Otherwise the user defaults to the
        /// current Windows identity and a null password to "". The logon type gives a token whose
        /// new credentials are used for network access. The thread then impersonates that token,
        /// sets COM security and opens the remote server.
        /// </summary>
        public static ServerManager Logon(string host, string hostUsername, string hostPassword)
        {
            if (String.IsNullOrEmpty(host))
            {
                ServerManager localServerMgr = new ServerManager();
                Console.WriteLine("Connected to localhost");
                return localServerMgr;
            }

            IntPtr tokenHandle = IntPtr.Zero;

            if (String.IsNullOrEmpty(hostUsername))
                hostUsername = WindowsIdentity.GetCurrent().Name;

            if (hostPassword == null)
                hostPassword = "";

            bool res = Fenlalio.CommonLibrary.Interop.Logon.LogonUser(
               hostUsername,
               host,
               hostPassword,
               (int)LogonType.LOGON32_LOGON_NEW_CREDENTIALS, // Required for remote access
               0, // LOGON32_PROVIDER_DEFAULT
               ref tokenHandle);

            if (!res)
                throw new Exception(String.Format("An error occurred: {0}!", Errors.GetErrorMessage()));

            WindowsIdentity newID = new WindowsIdentity(tokenHandle);
            // The impersonation context returned here is not kept, so the thread stays
            // impersonated after Logon returns, and later calls through the returned manager run
            // under these credentials.
            newID.Impersonate();

            // CoInitializeSecurity runs after Impersonate so the DCOM calls made by
            // ServerManager.OpenRemote use the impersonated credentials. Packet privacy encrypts
            // each call, impersonate level lets the server act as the caller, and dynamic cloaking
            // makes COM use the thread's current token on each call. Any non-zero HRESULT throws,
            // except RPC_E_TOO_LATE, which means security was already set earlier in this process.
            uint coInitializeSecurityRes = CoInitializeSecurity(IntPtr.Zero, -1, IntPtr.Zero, IntPtr.Zero, RPC_C_AUTHN_LEVEL_PKT_PRIVACY,
                RPC_C_IMP_LEVEL_IMPERSONATE, IntPtr.Zero, EOAC_DYNAMIC_CLOAKING, IntPtr.Zero);

            if (coInitializeSecurityRes != 0 && coInitializeSecurityRes != RPC_E_TOO_LATE)
                throw new Exception(String.Format("Did not CoInitializeSecurity() successfully! Error: {0}", coInitializeSecurityRes));

            ServerManager serverMgr = ServerManager.OpenRemote(host);
            Console.WriteLine("Connected to {0}", host);
            return serverMgr;
        }

        /// <summary>
        /// Both branches give a usable manager. An empty host is handled here without the console
        /// message Logon would print, and any other host goes through Logon.
        /// </summary>
        static ServerManager ConnectServerManager(string host, string hostusername, string hostpassword)
        {
            if (String.IsNullOrEmpty(host))
            {
                return new ServerManager();
            }
            return Logon(host, hostusername, hostpassword);
        }

        /// <summary>
        /// Reads a colon-separated hex string, one byte per part. For example "0A:FF:10" gives {
        /// 0x0A, 0xFF, 0x10 }. A part that is not hex throws FormatException.
        /// </summary>
        public static byte[] CertHashStringToByteArray(String str)
        {
            String[] strArr = str.Split(':');
            byte[] array = new byte[strArr.Count()];
            int j = 0;
            foreach (String hexPart in strArr)
            {
                array[j] = (byte)Convert.ToInt32(hexPart, 16);
                j++;
            }
            return array;
        }

        /// <summary>
        /// One parsed binding entry. Every field starts as "", so the Equals("") checks in
        /// CreateWebSite never meet null.
        /// </summary>
        private class BindingInfo
        {
            public string protocol;
            public string iisBinding;
            public string certificateHash;

            public BindingInfo()
            {
                protocol = "";
                iisBinding = "";
                certificateHash = "";
            }
        }

        /// <summary>
        /// Parses the ';'-separated binding list into BindingInfo entries, as in
        /// "http,*:80:;https,*:443:,AB:CD". A third comma part becomes the certificate hash, and
        /// parts after it are ignored.
        /// </summary>
        private static BindingInfo[] GetBindings(string bindingsStr)
        {
            // The count of ';' plus one equals the number of parts Split(';') returns, so idx
            // stays inside the array.
            int bindingLength = bindingsStr.Count(f => f == ';') + 1;
            BindingInfo[] bindings = new BindingInfo[bindingLength];
            string[] bindingsArray = bindingsStr.Split(';');

            int idx = 0;
            foreach (String b in bindingsArray)
            {
                string[] bindingFactors = b.Split(',');
                bindings[idx] = new BindingInfo();

                if (bindingFactors.Count() >= 3)
                {
                    bindings[idx].protocol = bindingFactors[0];
                    bindings[idx].iisBinding = bindingFactors[1];
                    bindings[idx].certificateHash = bindingFactors[2];
                }
                else
                {
                    // An entry needs at least protocol and binding information. One with no comma,
                    // such as the empty part after a trailing ';', throws IndexOutOfRangeException
                    // here.
                    bindings[idx].protocol = bindingFactors[0];
                    bindings[idx].iisBinding = bindingFactors[1];
                    bindings[idx].certificateHash = "";
                }
                idx++;
            }

            return bindings;
        }

    }
}
