/*
 * Launches an external program from a Media Center add-in and hands the screen back to Media
 * Center when that program exits. The constructor sets up a shared log file and reads two display
 * settings from a config file, which it finds through the add-in's registry registration. GoToMenu
 * stops playback, starts the program and can cover the screen with a borderless backdrop. It then
 * minimizes Media Center, maximizes and focuses the program, and blocks until it exits before
 * restoring Media Center. While the program runs, a static thread-pool timer closes its main
 * window as soon as Media Center becomes the foreground window, and the log path and Media Center
 * process are static state shared between GoToMenu and that timer.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.MediaCenter.Hosting;
using Microsoft.MediaCenter.UI;
using System.IO;
using System.Configuration;
using Microsoft.Win32;
using System.Diagnostics;

namespace BoxeeLauncher
{
    /// <summary>
    /// MyAddIn creates a new instance for each launch, so per-launch state lives in instance fields
    /// and anything the timer callback needs is static.
    /// </summary>
    public class Application : ModelItem
    {
        #region PInvoke
        [DllImport("User32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern void SetWindowPos(IntPtr hwnd, IntPtr hwndInsertAfter, int x, int y, int width, int height, uint flags);
        [DllImport("User32.dll", CharSet = CharSet.Unicode)]
        private static extern void keybd_event(byte bVk, byte bScan, int dwFlags, int dwExtraInfo);
        [DllImport("User32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern int SetForegroundWindow(IntPtr hWnd);
        [DllImport("User32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr GetForegroundWindow();
        [DllImport("User32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);
        
        [DllImport("User32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern long SetCursorPos(int x, int y);
        
        [DllImport("User32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern int ShowCursor(bool bShow);
        #endregion  
      

        #region Constants
        private const byte VK_ALT = 0x12; 
        private const int KEYEVENT_KEYUP = 0x0002;
        /// <summary>
        /// WM_SYSCOMMAND with SC_MAXIMIZE or SC_MINIMIZE as wParam asks the target window to change
        /// state as if its system menu had been used.
        /// </summary>
        private const int WM_SYSCOMMAND = 274;
        private const int SC_MAXIMIZE = 0xF030;
        private const int SC_MINIMIZE = 0xF020;
        private const int SWP_SHOWWINDOW = 0x0040;

        /// <summary>
        /// The zero handle is what SetWindowPos reads as "place at the top of the z-order", without
        /// making the window topmost.
        /// </summary>
        private static IntPtr HWND_TOP = IntPtr.Zero;
        #endregion

        #region Private Fields
        private AddInHost _host;
        /// <summary>
        /// Filled lazily by PluginDirectory and cached for the life of this instance.
        /// </summary>
        private DirectoryInfo _pluginDirectory = null;
        /// <summary>
        /// Static and set only by the first instance constructed in the process; until then
        /// LogException and LogMessage write nothing.
        /// </summary>
        private static string _logPath = string.Empty;
        /// <summary>
        /// A successful constructor always overwrites this field and the next one from the config
        /// file, because it throws whenever it cannot read both.
        /// </summary>
        private bool _isBackgroundWindowEnabled = true;
        private Color _backgroundWindowColor = Color.Black;
        /// <summary>
        /// Shared by GoToMenu and the timer callback; once found it is never cleared, so later
        /// launches reuse the same process object.
        /// </summary>
        private static Process _mediaCenterProcess = null;
        #endregion

        /// <summary>
        /// Log setup runs before the config read, so a missing or malformed config can still be
        /// logged before the exception is rethrown to the host.
        /// </summary>
        public Application(AddInHost host)
        {
            _host = host;

            if (string.IsNullOrEmpty(_logPath))
            {
                //set up empty log file
                DirectoryInfo logDirectory = new DirectoryInfo(Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BoxeeLauncher"));
                if (!logDirectory.Exists)
                {
                    logDirectory.Create();
                }

                FileInfo logFile = new FileInfo(Path.Combine(logDirectory.FullName, "logfile.txt"));
                if (!logFile.Exists)
                {
                    logFile.Create().Dispose();
                }

                _logPath = logFile.FullName;
            }

            try
            {
                // The config sits next to the file named by the registration's ImageUrl value
                // rather than beside the host executable, so it is opened as a mapped
                // configuration.
                string configFilePath = Path.Combine(PluginDirectory.FullName, "BoxeeLauncher.dll.config");
                if (File.Exists(configFilePath))
                {
                    ExeConfigurationFileMap map = new ExeConfigurationFileMap();
                    map.ExeConfigFilename = configFilePath;
                    Configuration config = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);

                    // Both keys must exist and IsBackgroundWindowEnabled must parse as true or
                    // false; otherwise the lookup or the parse throws and construction fails.
                    _isBackgroundWindowEnabled = bool.Parse(config.AppSettings.Settings["IsBackgroundWindowEnabled"].Value);
                    _backgroundWindowColor = Color.FromName(config.AppSettings.Settings["BackgroundWindowColor"].Value);
                }
                else
                {
                    throw new InvalidOperationException("Could not find BoxeeLauncher.dll.config.");
                }

            }
            catch (Exception exception)
            {
                LogException(exception);
                throw;
            }
        }

        /// <summary>
        /// Reads the add-in's Media Center entry-point registration under HKLM and returns the
        /// folder of the file its ImageUrl value points to. The first successful result is cached;
        /// a failure throws InvalidOperationException and is tried again on the next access.
        /// </summary>
        public DirectoryInfo PluginDirectory
        {
            get
            {
                if (_pluginDirectory == null)
                {
                    using (RegistryKey machineKey = Registry.LocalMachine)
                    {
                        using (RegistryKey mediaCenterRegistryKey = machineKey.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Media Center\\Extensibility\\Entry Points\\{835F9D34-8B2B-41E7-90A0-0878AD03C946}", false))
                        {
                            if (mediaCenterRegistryKey == null)
                            {
                                throw new InvalidOperationException("Could not find plugin registration path at HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Media Center\\Extensibility\\Entry Points\\{835F9D34-8B2B-41E7-90A0-0878AD03C946}.");
                            }

                            object filePathValue = mediaCenterRegistryKey.GetValue("ImageUrl");

                            if (filePathValue == null)
                            {
                                throw new InvalidOperationException("Could not find ImageUrl key for plugin registration.");

                            }

                            // Only the containing directory is kept; the ImageUrl file itself does
                            // not have to exist for this to succeed.
                            _pluginDirectory = new FileInfo(filePathValue.ToString()).Directory;
                        }
                    }
                }

                return _pluginDirectory;
            }
        }

        /// <summary>
        /// Blocks the calling thread until the launched program exits. Any failure, including a
        /// missing install, is logged and rethrown, and the finally block removes the backdrop
        /// either way.
        /// </summary>
        public void GoToMenu()
        {
            try
            {
                Form background = null;
                try
                {
                    Rectangle screenBounds = Screen.PrimaryScreen.Bounds;

                    ShowCursor(false);
                    // Pushes the pointer past the right edge of the primary screen; on a screen
                    // 1920 pixels wide it goes to x = 6920, y = 0.
                    SetCursorPos(screenBounds.Width + 5000, 0);

                    if (_mediaCenterProcess == null)
                    {
                        Process[] processes = Process.GetProcessesByName("ehshell");
                        if (processes.Length > 0)
                        {
                            // If several ehshell processes exist, the first one returned is
                            // cached.
                            _mediaCenterProcess = processes[0];
                        }
                    }

                    //start BOXEE
                    string boxeeFilePath = string.Empty;
                    using (RegistryKey currentUserKey = Registry.CurrentUser)
                    {
                        using (RegistryKey boxeeRegistryKey = currentUserKey.OpenSubKey("Software\\BOXEE"))
                        {
                            if (boxeeRegistryKey == null)
                            {
                                throw new InvalidOperationException("BOXEE is not installed properly. Registry key could not be found at HCKU\\Software\\BOXEE.");

                            }

                            // GetValue(null) reads the key's default value, which must name the
                            // install folder that contains BOXEE.exe.
                            object boxeeDirectoryValue = boxeeRegistryKey.GetValue(null);
                            if (boxeeDirectoryValue == null)
                            {
                                throw new InvalidOperationException("BOXEE is not installed properly. Registry key default value could not be found at HCKU\\Software\\BOXEE.");
                            }

                            DirectoryInfo boxeeDirectory = new DirectoryInfo(boxeeDirectoryValue.ToString());
                            if (!boxeeDirectory.Exists)
                            {
                                throw new InvalidOperationException("BOXEE is not installed properly. Registered install path could not be found.");

                            }

                            FileInfo boxeeExe = new FileInfo(Path.Combine(boxeeDirectory.FullName, "BOXEE.exe"));
                            if (!boxeeExe.Exists)
                            {
                                throw new InvalidOperationException("BOXEE is not installed properly. BOXEE.exe could not be found.");
                            }

                            boxeeFilePath = boxeeExe.FullName;
                        }
                    }

					//stop media
                    if ((_host.MediaCenterEnvironment.MediaExperience != null) && (_host.MediaCenterEnvironment.MediaExperience.Transport != null))
                    {
                        _host.MediaCenterEnvironment.MediaExperience.Transport.PlayRate = PlayRate.Stop;                       
                    }

                    // Started only after every install check has passed, so a failing check leaves
                    // nothing running.
                    Process Boxee = Process.Start(boxeeFilePath);


                    if (_isBackgroundWindowEnabled)
                    {
                        //start background form
                        background = new Form();
                        background.AllowTransparency = true;
                        background.BackColor = _backgroundWindowColor;
                        background.ControlBox = false;
                        background.FormBorderStyle = FormBorderStyle.None;
                        background.HelpButton = false;
                        background.MaximizeBox = false;
                        background.MinimizeBox = false;
                        background.ShowIcon = false;
                        background.ShowInTaskbar = false;
                        background.SizeGripStyle = SizeGripStyle.Hide;

                        // The image is optional; without Background.png the backdrop is a plain
                        // fill of the configured color.
                        string backgroundImagePath = Path.Combine(PluginDirectory.FullName, "Background.png");
                        if (File.Exists(backgroundImagePath))
                        {
                            background.BackgroundImage = new Bitmap(backgroundImagePath);
                            background.BackgroundImageLayout = ImageLayout.Center;
                        }

                        background.Show();
                        // Stretches the backdrop over the whole primary screen from the top-left
                        // corner and raises it to the top of the z-order.
                        SetWindowPos(background.Handle, HWND_TOP, 0, 0, screenBounds.Width, screenBounds.Height, SWP_SHOWWINDOW);
                    }
                    else
                    {
						//pause a short time so BOXEE has a chance to come up
                        Thread.Sleep(300);
                    }

                    if (_mediaCenterProcess != null)
                    {                    
                        //needed as a hack to prevent media center from interfering with BOXEE
						//eat the second return press from the remote
                        SendMessage(_mediaCenterProcess.MainWindowHandle, WM_SYSCOMMAND, SC_MINIMIZE, 0);

                        if (background != null)
                        {
							//make sure window behind BOXEE is top
                            SetWindowPos(background.Handle, HWND_TOP, 0, 0, screenBounds.Width, screenBounds.Height, SWP_SHOWWINDOW);
                        }
                    }

					//maximize BOXEE
                    SendMessage(Boxee.MainWindowHandle, WM_SYSCOMMAND, SC_MAXIMIZE, 0);
                    
                    if (background != null)
                    {
						//top the background window
                        SetWindowPos(background.Handle, HWND_TOP, 0, 0, screenBounds.Width, screenBounds.Height, SWP_SHOWWINDOW);
                    }

					//focus BOXEE
                    SetForegroundWindow(Boxee.MainWindowHandle);

                    //start watch timer
                    _windowWatchTimer.Change(0, 500);

                    //wait for BOXEE to close, pumping messages so the backdrop paints and answers
                    while (!Boxee.WaitForExit(100))
                    {
                        System.Windows.Forms.Application.DoEvents();
                    }

                    Boxee.Dispose();

                    // Media Center is restored only if it was found, and only then is the timer
                    // stopped here; otherwise the timer has already stopped itself on its first
                    // tick.
                    if (_mediaCenterProcess != null)
                    {
                        //stop watch timer
                        _windowWatchTimer.Change(Timeout.Infinite, Timeout.Infinite);

                        SendMessage(_mediaCenterProcess.MainWindowHandle, WM_SYSCOMMAND, SC_MAXIMIZE, 0);
                        if (background != null)
                        {
                            SetWindowPos(background.Handle, HWND_TOP, 0, 0, screenBounds.Width, screenBounds.Height, SWP_SHOWWINDOW);
                        }

                        SetForegroundWindow(_mediaCenterProcess.MainWindowHandle);

                        ShowCursor(false);
                        SetCursorPos(screenBounds.Width + 5000, 0);

                        Thread.Sleep(500);
                        // Alt is pressed and then released with pauses around each step; without
                        // the key-up event Windows would treat Alt as still held.
                        keybd_event(VK_ALT, 0x00, 0, 0);
                        Thread.Sleep(500);
                        keybd_event(VK_ALT, 0x00, KEYEVENT_KEYUP, 0);
                    }
                }
                finally
                {
                    // Runs even when a check or the launch throws, so the backdrop never stays on
                    // screen after this method ends.
                    if (background != null)
                    {
                        background.Close();
                        if (!background.IsDisposed)
                        {
                            background.Dispose();
                        }

                        // Disposing the form leaves its BackgroundImage, which holds Background.png
                        // open.
                        if (background.BackgroundImage != null)
                        {
                            background.BackgroundImage.Dispose();
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                LogException(exception);
                throw;
            }

        }

		#region Logging
        /// <summary>
        /// Appends one block per exception: time, message, source, failing method, stack trace,
        /// then the top frame's method and line. It then recurses into InnerException, so a chain
        /// of three exceptions yields three blocks, outermost first. It is static so the timer
        /// callback can use it, and it writes nothing before the first Application has set
        /// _logPath.
        /// </summary>
        private static void LogException(Exception ex)
        {
            if (!string.IsNullOrEmpty(_logPath))
            {
                using (StreamWriter sw = new StreamWriter(_logPath, true))
                {
                    sw.WriteLine(DateTime.Now.ToString());
                    sw.WriteLine(ex.Message);
                    sw.WriteLine(ex.Source);
                    sw.WriteLine(ex.TargetSite);
                    sw.WriteLine(ex.StackTrace);

                    System.Diagnostics.StackTrace st = new System.Diagnostics.StackTrace(ex);

                    if (st.FrameCount > 0)
                    {
                        System.Diagnostics.StackFrame sf = st.GetFrame(0);

                        if (sf != null)
                        {
                            System.Reflection.MethodBase method = sf.GetMethod();
                            sw.WriteLine(string.Format("{0}, Line {1}", method.Name, sf.GetFileLineNumber()));
                        }
                    }

                    sw.WriteLine();
                }

                if (ex.InnerException != null)
                {
                    LogException(ex.InnerException);
                }
            }
        }

        /// <summary>
        /// Appends a timestamped message followed by a blank line, under the same empty-path rule
        /// as LogException.
        /// </summary>
        private static void LogMessage(string message)
        {
            if (!string.IsNullOrEmpty(_logPath))
            {
                using (StreamWriter sw = new StreamWriter(_logPath, true))
                {
                    sw.WriteLine(DateTime.Now.ToString());
                    sw.WriteLine(message);
                    sw.WriteLine();
                }
            }
        }
        #endregion

        #region WatchingTimer
        /// <summary>
        /// static field because this needs to persist after application leaves scope
        /// </summary>
        static System.Threading.Timer _windowWatchTimer = new System.Threading.Timer(new TimerCallback(delegate (Object state) 
        {
            // Runs on a thread-pool thread at each tick while the timer is started; whichever of
            // this callback and GoToMenu finds ehshell first caches it for both.
            try
            {
                //if Media Center isnt set - initialize it
                if (_mediaCenterProcess == null)
                {
                    Process[] processes = Process.GetProcessesByName("ehshell");
                    if (processes.Length > 0)
                    {
                        _mediaCenterProcess = processes[0];
                    }
                }

                //if it still cant find ehshell - disable timer so that BOXEE does not keep getting closed
                if (_mediaCenterProcess == null)
                {
                    _windowWatchTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    return;
                }


                // When Media Center's main window is in front, the first process named BOXEE is
                // asked to close its main window and the timer stops, so the request is sent once.
                // GoToMenu's wait loop ends when that process exits. If no such process is
                // running, the timer keeps ticking.
                if (_mediaCenterProcess.MainWindowHandle == GetForegroundWindow()) 
                {                    
                    Process[] boxeeProcesses = Process.GetProcessesByName("BOXEE");
                    if (boxeeProcesses.Length > 0)
                    {
                        boxeeProcesses[0].CloseMainWindow();                        
                        _windowWatchTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    }
                }
            }
            catch (Exception exception)
            {
                // The timer is stopped, so a failing tick does not repeat every 500 ms. It is not
                // rethrown: on this timer thread that would end the host process.
                _windowWatchTimer.Change(Timeout.Infinite, Timeout.Infinite);
                LogException(exception);
            }

        }), null, Timeout.Infinite, 500);
        #endregion
    }
}
