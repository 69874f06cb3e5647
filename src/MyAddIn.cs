/*
 * Media Center entry point. Initialize and Uninitialize do nothing; Launch builds an Application
 * for the host and runs GoToMenu, so each launch blocks until the external program exits, and any
 * logged exception reaches the host.
 */
using System;
using System.Collections.Generic;
using Microsoft.MediaCenter.Hosting;

namespace BoxeeLauncher
{
    public class MyAddIn : IAddInModule, IAddInEntryPoint
    {

        #region IAddInModule Members

        public void Initialize(Dictionary<String, Object> appInfo, Dictionary<String, Object> entryPointInfo)
        {
        }

        public void Uninitialize()
        {
        }

        #endregion

        #region IAddInEntryPoint Members

        public void Launch(AddInHost host)
        {
            Application application = new Application(host);
            application.GoToMenu();
        }

        #endregion
    }
}
