using System;
using NetFwTypeLib;

namespace SOLROTIA.AutoUpdate
{
    /// <summary>
    /// Wraps the Windows Firewall COM objects; setProfile must run before the other methods, which
    /// use the profile it sets.
    /// </summary>
    class FirewallEnabler
    {
        protected INetFwProfile fwProfile = null;

        public void EnableApplication(string itemName, string imageName)
        {
            INetFwAuthorizedApplications apps = fwProfile.AuthorizedApplications;
            INetFwAuthorizedApplication app = (INetFwAuthorizedApplication)getInstance("INetAuthApp");
            app.Name = itemName;
            app.ProcessImageFileName = imageName;
            apps.Add(app);
            apps = null;
        }

        public void setProfile()
        {
            INetFwMgr fwMgr = (INetFwMgr)getInstance("INetFwMgr");
            // Only the profile active now gets the application entries.
            INetFwPolicy fwPolicy = fwMgr.LocalPolicy;
            fwProfile = fwPolicy.CurrentProfile;
            fwMgr = null;
            fwPolicy = null;
        }

        public bool IsFirewallEnabled()
        {
            return fwProfile.FirewallEnabled;
        }

        /// <summary>
        /// Maps each of the two names to a fixed COM class ID; any other name returns null. The class
        /// is looked up through the NetFwTypeLib stand-in (stubs/NetFwTypeLib): Mono aborts the
        /// process when a COM object cannot be created.
        /// </summary>
        protected Object getInstance(string typeName)
        {
            if (typeName == "INetFwMgr")
            {
                Type type = FwClasses.GetTypeFromCLSID(new Guid("{304CE942-6E39-40D8-943A-B913C40C9CD4}"));
                return Activator.CreateInstance(type);
            }
            else if (typeName == "INetAuthApp")
            {
                Type type = FwClasses.GetTypeFromCLSID(new Guid("{EC9846B3-2762-4A6B-A214-6ACB603462D2}"));
                return Activator.CreateInstance(type);
            }
            return null;
        }
    }
}
