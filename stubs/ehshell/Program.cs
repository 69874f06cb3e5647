// Stand-in for Windows Media Center's host (ehshell.exe): it writes the registrations that the
// add-in reads, then loads and launches the add-in as Media Center does.
using System;
using System.Collections.Generic;
using System.IO;
using BoxeeLauncher;
using Microsoft.MediaCenter;
using Microsoft.MediaCenter.Hosting;
using Microsoft.Win32;

namespace ehshell
{
    public static class Program
    {
        public static int Main()
        {
            // This folder holds BoxeeLauncher.dll, its config and the BOXEE.exe stand-in.
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            using (RegistryKey entryPointKey = Registry.LocalMachine.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Media Center\\Extensibility\\Entry Points\\{835F9D34-8B2B-41E7-90A0-0878AD03C946}"))
            {
                entryPointKey.SetValue("ImageUrl", Path.Combine(folder, "BoxeeLauncher.png"));
            }

            using (RegistryKey boxeeKey = Registry.CurrentUser.CreateSubKey("Software\\BOXEE"))
            {
                boxeeKey.SetValue(string.Empty, folder);
            }

            MediaTransport transport = new MediaTransport { PlayRate = PlayRate.Play };
            AddInHost host = new AddInHost { MediaCenterEnvironment = new MediaCenterEnvironment { MediaExperience = new MediaExperience { Transport = transport } } };
            try
            {
                MyAddIn addIn = new MyAddIn();
                addIn.Initialize(new Dictionary<String, Object>(), new Dictionary<String, Object>());
                addIn.Launch(host);
                addIn.Uninitialize();
                Console.WriteLine("PlayRate " + transport.PlayRate);
                return 0;
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine(exception);
                return 1;
            }
        }
    }
}
