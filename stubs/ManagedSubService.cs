// Stand-in for the SmartSystems server's sub-service SDK: the server loads a sub-service, calls Init,
// hands it messages through ProcessXmlMessage, takes what it Sends and the events it logs, and calls Cleanup.
// Here Send and LogEvent each write one line to standard output.
using System;

namespace Intermec.SmartSystems.Services
{
    public interface IManagedSubService
    {
        enum SS_SEVERITY_TYPE { Critical, Major }

        bool Init();
        bool ProcessXmlMessage(string sXmlMessage);
        bool Cleanup();
    }

    public abstract class ManagedSubService : IManagedSubService
    {
        public abstract bool Init();
        public abstract bool ProcessXmlMessage(string sXmlMessage);
        public abstract bool Cleanup();

        protected void Send(string sXmlMessage)
        {
            Console.WriteLine("Send: " + sXmlMessage);
        }

        protected void LogEvent(IManagedSubService.SS_SEVERITY_TYPE severity, int id, string source, int category, int instance, byte[] rawData, string[] data)
        {
            Console.WriteLine("LogEvent: {0} {1} {2} {3}", severity, id, source, data == null ? "" : string.Join(" | ", data));
        }
    }
}
