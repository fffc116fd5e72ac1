// Stand-in for the SmartSystems server's part: load GPS_SubService.dll from this folder, Init(),
// hand each line of standard input to ProcessXmlMessage(), Cleanup() at end of input.
using System;
using System.IO;
using System.Reflection;

namespace Intermec.SmartSystems.Services
{
    static class Host
    {
        static void Main()
        {
            // Only the members this program calls are declared; Host.cs never calls LogEvent
            // directly.
            Assembly plugIn = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GPS_SubService.dll"));
            ManagedSubService service = (ManagedSubService)Activator.CreateInstance(plugIn.GetType("Intermec.SmartSystems.Services.GPS_SubService"));
            Console.WriteLine("Init {0}", service.Init());
            string line;
            while ((line = Console.ReadLine()) != null)
                Console.WriteLine("ProcessXmlMessage {0}", service.ProcessXmlMessage(line));
            Console.WriteLine("Cleanup {0}", service.Cleanup());
        }
    }
}
