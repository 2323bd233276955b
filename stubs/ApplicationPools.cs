// Stand-in for IIS's configuration API (Microsoft.Web.Administration): application pools as
// <applicationPools><add> elements with their processModel and recycling children.
namespace Microsoft.Web.Administration
{
    using System;
    using System.Xml.Linq;

    public enum ManagedPipelineMode
    {
        Integrated,
        Classic
    }

    public enum ProcessModelIdentityType
    {
        LocalSystem,
        LocalService,
        NetworkService,
        SpecificUser,
        ApplicationPoolIdentity
    }

    [Flags]
    public enum RecyclingLogEventOnRecycle
    {
        Time = 1,
        Requests = 2,
        Schedule = 4,
        Memory = 8,
        IsapiUnhealthy = 16,
        OnDemand = 32,
        ConfigChange = 64,
        PrivateMemory = 128
    }

    public class ApplicationPoolCollection : ConfigurationElementCollectionBase<ApplicationPool>
    {
        internal ApplicationPoolCollection(XElement parent) : base(parent, "add", "name", e => new ApplicationPool(e))
        {
        }

        public ApplicationPool Add(string name)
        {
            ApplicationPool pool = Add(CreateElement());
            pool.SetAttributeValue("name", name);
            return pool;
        }
    }

    public class ApplicationPool : StartableElement
    {
        internal ApplicationPool(XElement element) : base(element)
        {
        }

        public string ManagedRuntimeVersion
        {
            get { return Get("managedRuntimeVersion", ""); }
            set { SetAttributeValue("managedRuntimeVersion", value); }
        }

        public ManagedPipelineMode ManagedPipelineMode
        {
            get { return Get("managedPipelineMode", ManagedPipelineMode.Integrated); }
            set { SetAttributeValue("managedPipelineMode", value); }
        }

        public bool AutoStart
        {
            get { return Get("autoStart", true); }
            set { SetAttributeValue("autoStart", value); }
        }

        public ApplicationPoolProcessModel ProcessModel
        {
            get { return new ApplicationPoolProcessModel(Child(Element, "processModel")); }
        }

        public ApplicationPoolRecycling Recycling
        {
            get { return new ApplicationPoolRecycling(Child(Element, "recycling")); }
        }
    }

    public class ApplicationPoolProcessModel : ConfigurationElement
    {
        internal ApplicationPoolProcessModel(XElement element) : base(element)
        {
        }

        public ProcessModelIdentityType IdentityType
        {
            get { return Get("identityType", ProcessModelIdentityType.ApplicationPoolIdentity); }
            set { SetAttributeValue("identityType", value); }
        }

        public string UserName
        {
            get { return Get("userName", ""); }
            set { SetAttributeValue("userName", value); }
        }

        public string Password
        {
            get { return Get("password", ""); }
            set { SetAttributeValue("password", value); }
        }

        public bool LoadUserProfile
        {
            // Set-only in this stub; the library's LoadUserProfile can also be read.
            set { SetAttributeValue("loadUserProfile", value); }
        }

        public TimeSpan IdleTimeout
        {
            get { return Get("idleTimeout", TimeSpan.FromMinutes(20)); }
            set { SetAttributeValue("idleTimeout", value); }
        }
    }

    public class ApplicationPoolRecycling : ConfigurationElement
    {
        internal ApplicationPoolRecycling(XElement element) : base(element)
        {
        }

        public RecyclingLogEventOnRecycle LogEventOnRecycle
        {
            // The library's LogEventOnRecycle, PrivateMemory, Memory and Requests also have
            // getters; in this stub they can only be written.
            set { SetAttributeValue("logEventOnRecycle", value); }
        }

        public ApplicationPoolPeriodicRestart PeriodicRestart
        {
            get { return new ApplicationPoolPeriodicRestart(Child(Element, "periodicRestart")); }
        }
    }

    public class ApplicationPoolPeriodicRestart : ConfigurationElement
    {
        internal ApplicationPoolPeriodicRestart(XElement element) : base(element)
        {
        }

        public TimeSpan Time
        {
            get { return Get("time", TimeSpan.FromHours(29)); }
            set { SetAttributeValue("time", value); }
        }

        public long PrivateMemory
        {
            set { SetAttributeValue("privateMemory", value); }
        }

        public long Memory
        {
            set { SetAttributeValue("memory", value); }
        }

        public long Requests
        {
            set { SetAttributeValue("requests", value); }
        }

        public ScheduleCollection Schedule
        {
            get { return new ScheduleCollection(Child(Element, "schedule")); }
        }
    }

    public class ScheduleCollection : ConfigurationElementCollectionBase<ConfigurationElement>
    {
        internal ScheduleCollection(XElement parent) : base(parent, "add", "value", e => new ConfigurationElement(e))
        {
        }

        public ConfigurationElement Add(TimeSpan time)
        {
            ConfigurationElement schedule = Add(CreateElement());
            schedule.SetAttributeValue("value", time);
            return schedule;
        }
    }
}
