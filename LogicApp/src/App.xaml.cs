/*
 * Starts the WPF application and decides, from the command line and from other running processes
 * with the same name, whether this instance runs, waits, or opens read-only. The App constructor
 * runs first and makes that choice, setting readOnly before Main passes it to LogicMain. Main then
 * copies the version and file paths that LogicMain reports into fields used by the
 * unhandled-exception handler. LogicProcess wraps each same-named process, flagging the current
 * one and any whose main window title marks it read-only.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;
using Logic;
using System.Threading;
using System.Diagnostics;

namespace Logic {
    public class App : Application {

        public string version;
        public string exceptionFilePath;
        public string restartFilePath;
        public string exceptionReporterFilePath;

        public bool readOnly;

        [STAThread]
        public static void Main() {

            App app = new App();

            Uri uri;
            try {
                // Any failure to load or merge this theme dictionary is ignored, so the default
                // styles stay in place.
                uri = new Uri("PresentationFramework.Aero;V3.0.0.0;31bf3856ad364e35;component\\themes/aero.normalcolor.xaml", UriKind.Relative);
                app.Resources.MergedDictionaries.Add(LoadComponent(uri) as ResourceDictionary);
            } catch {
            }

            // readOnly has already been set at this point, because the App constructor ran above.
            LogicMain logicMain = new LogicMain(app.readOnly);
            // These values must be stored before app.Run, because the exception handler reads them
            // when it writes and reports a crash.
            app.version = logicMain.GetVersion();
            app.exceptionFilePath = logicMain.GetExceptionFilePath();
            app.restartFilePath = logicMain.GetRestartFilePath();
            app.exceptionReporterFilePath = logicMain.GetExceptionReporterFilePath();
            logicMain.Show();

            app.Run();
        }

        private enum LogicStartupType { Normal, Restart, LoadSession}
        public App() {
            DispatcherUnhandledException += new DispatcherUnhandledExceptionEventHandler(App_DispatcherUnhandledException);

            LogicStartupType startupType = GetStartupType();
            List<LogicProcess> logicProcesses = GetLogicProcesses();

            switch (startupType) {
                case LogicStartupType.Normal:
                    // A plain launch gives way to any other writable instance; read-only copies
                    // and this process itself do not count.
                    if (AreThereOtherNonReadOnlyLogicProcesses(logicProcesses)) {
                        Application.Current.Shutdown();
                    }
                    return;
                // A restart checks up to 10 times, one second apart, and re-reads the process list
                // each time, so the exiting instance has about ten seconds to close.
                case LogicStartupType.Restart:
                    var count = 0;
                    while (count < 10) {
                        if (AreThereOtherNonReadOnlyLogicProcesses(logicProcesses) == false) {
                            return;
                        }
                        count += 1;
                        Thread.Sleep(1000);
                        logicProcesses = GetLogicProcesses();
                    }
                    Application.Current.Shutdown();
                    return;
                // Opening a session beside a writable instance is allowed, but only in read-only
                // mode.
                case LogicStartupType.LoadSession:
                    if (AreThereOtherNonReadOnlyLogicProcesses(logicProcesses)) {
                        readOnly = true;
                    }
                    return;
            }
        }

        private bool AreThereOtherNonReadOnlyLogicProcesses(List<LogicProcess> processes) {
            foreach (var process in processes) {
                // Both flags are always evaluated; the result is true only for another process
                // whose window is not marked read-only.
                if (process.Ours == false & process.ReadOnly == false) {
                    return true;
                }
            }
            return false;
        }

        private LogicStartupType GetStartupType() {
            LogicStartupType startupType = LogicStartupType.Normal;

            // args[0] is the executable, so only the next argument matters. For example, app.exe
            // restart gives Restart and app.exe file gives LoadSession.
            string[] args = System.Environment.GetCommandLineArgs();
            if (args.Length > 1) {
                if (args[1] == "restart") {
                    startupType = LogicStartupType.Restart;
                } else {
                    startupType = LogicStartupType.LoadSession;
                }
            }
            return startupType;
        }

        private List<LogicProcess> GetLogicProcesses() {
            Process currentProcess = Process.GetCurrentProcess();
            String processName = currentProcess.ProcessName;
            // Instances are found by the current executable's process name, so this process is in
            // the list too.
            Process[] processList = Process.GetProcessesByName(processName);
            var logicProcesses = new List<LogicProcess>();
            foreach (var process in processList) {
                logicProcesses.Add(new LogicProcess(process));
            }
            return logicProcesses;
        }

        void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e) {
            // Marking the exception handled keeps the runtime from ending the process on its own,
            // so the report can be written and the reporter started before the explicit shutdown.
            e.Handled = true;
            string processArgument = "Logic";
            string text = "Logic Software Version: " + this.version + System.Environment.NewLine;
            text += e.Exception.ToString();
            text += System.Environment.NewLine + System.Environment.NewLine + System.Environment.OSVersion.VersionString + "; .NET " + System.Environment.Version.ToString();
            File.WriteAllText(this.exceptionFilePath, text);
            // Each argument is quoted so that paths containing spaces reach the reporter intact.
            string arguments = "\"" + processArgument + "\" \"" + this.exceptionFilePath + "\" \"" + this.restartFilePath + "\"";
            Process.Start(this.exceptionReporterFilePath, arguments);
            Application.Current.Shutdown();
        }
    }

    class LogicProcess {
        Process process;
        private bool ourProcess;
        private bool isReadOnly;

        public bool Ours { get { return ourProcess; } }
        public bool ReadOnly { get { return isReadOnly; } }

        public LogicProcess(Process _process) {
            this.process = _process;
            ourProcess = false;
            if (Process.GetCurrentProcess().Id == this.process.Id) {
                ourProcess = true;
            }
            isReadOnly = false;
            // Only other processes are checked for Read Only in the window title; this process's
            // own entry stays writable.
            if (ourProcess == false) {
                if (this.process.MainWindowTitle.Contains("Read Only") == true) {
                    isReadOnly = true;
                }
            }
        }
    }
}
