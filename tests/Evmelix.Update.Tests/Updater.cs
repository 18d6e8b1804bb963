using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;

namespace Evmelix.Tests
{
    /// <summary>
    /// Runs Evmelix.Update.exe on Mono as its users start it, with PUBLIC, TEMP, HOME and Mono's
    /// registry all pointing at this test run's own folders.
    /// </summary>
    static class Updater
    {
        public static readonly string Root = Path.Combine(LogFolders.Public, "updater");
        public static readonly string Install = Path.Combine(Root, "install");
        public static readonly string Home = Path.Combine(Root, "home");

        static Updater()
        {
            Directory.CreateDirectory(Install);
            Directory.CreateDirectory(Home);
            Directory.CreateDirectory(Path.Combine(Root, "temp"));
            // Read by Mono when the registry is first used, here and in every run started below.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            Environment.SetEnvironmentVariable("TEMP", Path.Combine(Root, "temp"));
        }

        /// <summary>
        /// Sets a value under the local machine's key, as the program's settings are kept.
        /// </summary>
        public static void SetSetting(string key, string name, string value)
        {
            using (RegistryKey regKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(key))
                regKey.SetValue(name, value);
        }

        public static void RemoveSetting(string key)
        {
            Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(key, false);
        }

        /// <summary>
        /// Starts the program with the given switches and its own temp folder.
        /// </summary>
        public static Process Start(string temp, params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono",
                "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Evmelix.Update.exe") + "\" " + string.Join(" ", args))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            start.EnvironmentVariables["TEMP"] = temp;
            start.EnvironmentVariables["TMPDIR"] = temp;
            start.EnvironmentVariables["HOME"] = Home;
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            Process process = Process.Start(start);
            process.BeginOutputReadLine();
            return process;
        }

        /// <summary>
        /// Runs the program to its end and returns its exit code and what it added to the log.
        /// </summary>
        public static Tuple<int, string> Run(string log, params string[] args)
        {
            long before = LogLength(log);
            using (Process process = Start(Path.Combine(Root, "temp"), args))
            {
                if (!process.WaitForExit(180000))
                {
                    process.Kill();
                    throw new TimeoutException("Evmelix.Update.exe " + string.Join(" ", args) + " did not end.");
                }
                return Tuple.Create(process.ExitCode, LogText(log).Substring((int)before));
            }
        }

        /// <summary>
        /// Waits until the log holds the text, as a window that ends in a message box gets there
        /// before the box; then ends the run.
        /// </summary>
        public static string RunUntilLogged(string log, string text, string temp, params string[] args)
        {
            long before = LogLength(log);
            using (Process process = Start(temp, args))
            {
                try
                {
                    for (int waited = 0; waited < 120000; waited += 250)
                    {
                        string added = LogText(log).Substring((int)before);
                        if (added.Contains(text))
                            return added;
                        if (process.HasExited)
                            return added;
                        Thread.Sleep(250);
                    }
                    return LogText(log).Substring((int)before);
                }
                finally
                {
                    if (!process.HasExited)
                        process.Kill();
                }
            }
        }

        public static string LogText(string log)
        {
            string file = Path.Combine(LogFolders.LogFolder("Update"), log + ".LOG");
            if (!File.Exists(file))
                return "";
            using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }

        private static long LogLength(string log)
        {
            return LogText(log).Length;
        }
    }
}
