// Example host: does the SmartSystems server's part for ScriptDispatcher and no more. It sets the registry
// values of the server's install, calls Init, hands ProcessXmlMessage each line of standard input, then Cleanup.
using System;
using System.IO;
using Microsoft.Win32;
using Intermec.SmartSystems.Services;

class Program
{
    static int Main()
    {
        // Logs/SS_Scrpt_Dsptch.log under this root is where the log goes, so the Logs folder is
        // made before Init runs.
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        Directory.CreateDirectory(Path.Combine(dir, "Logs"));
        Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Intermec\SmartSystem\Server").SetValue("RootPath", dir);
        Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Intermec\SmartSystem").SetValue("SmartSystemPath", dir);
        // A value of 1 makes the dispatcher write its log file; with 0 no log file is written.
        Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Intermec\SmartSystem\Logging").SetValue("SS_Scrpt_Dsptch", 1);

        IManagedSubService service = new ScriptDispatcher();
        if (!service.Init())
        {
            Console.WriteLine("Init failed; log: " + Path.Combine(dir, "Logs", "SS_Scrpt_Dsptch.log"));
            return 1;
        }
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            service.ProcessXmlMessage(line);
        }
        // Cleanup runs once standard input ends; it also stops the script watcher thread.
        service.Cleanup();
        return 0;
    }
}
