// Stand-in for the SmartSystems server's managed sub-service SDK: only the members GPS_SubService calls.
// Send and LogEvent print one line each to standard output instead of reaching the server.
using System;

namespace Intermec.SmartSystems.Services
{
    public interface IManagedSubService
    {
        enum SS_SEVERITY_TYPE { INFORM, FAIL }

        bool Init();
        bool ProcessXmlMessage(string sXmlMessage);
        bool Cleanup();
    }

    public abstract class ManagedSubService : IManagedSubService
    {
        public abstract bool Init();
        public abstract bool ProcessXmlMessage(string sXmlMessage);
        public abstract bool Cleanup();

        public void Send(string sXmlMessage)
        {
            Console.WriteLine("Send {0}", sXmlMessage);
        }

        public void LogEvent(IManagedSubService.SS_SEVERITY_TYPE severity, int eventId, string source)
        {
            Console.WriteLine("LogEvent {0} {1} {2}", severity, eventId, source);
        }

        public void LogEvent(IManagedSubService.SS_SEVERITY_TYPE severity, int eventId, string source,
                             int category, int flags, byte[] rawData, string[] insertStrings)
        {
            Console.WriteLine("LogEvent {0} {1} {2} {3}", severity, eventId, source, string.Join(" ", insertStrings));
        }
    }
}
