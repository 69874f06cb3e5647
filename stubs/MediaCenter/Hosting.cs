// Stand-in for Windows Media Center's SDK: the hosting types that BoxeeLauncher uses.
using System;
using System.Collections.Generic;

namespace Microsoft.MediaCenter.Hosting
{
    /// <summary>
    /// Called by the host when it loads and unloads the add-in.
    /// </summary>
    public interface IAddInModule
    {
        void Initialize(Dictionary<String, Object> appInfo, Dictionary<String, Object> entryPointInfo);

        void Uninitialize();
    }

    /// <summary>
    /// Called by the host when the add-in is started from its menu.
    /// </summary>
    public interface IAddInEntryPoint
    {
        void Launch(AddInHost host);
    }

    /// <summary>
    /// What the host hands to a launched add-in.
    /// </summary>
    public class AddInHost
    {
        public MediaCenterEnvironment MediaCenterEnvironment { get; set; }
    }
}
