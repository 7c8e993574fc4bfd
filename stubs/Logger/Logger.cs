// Stand-in for the host's logger library: the interface the plug-in writes its log through, and a
// static service that writes to standard error.
using System;

namespace Zalvetor.Logger
{
    public interface ILogger
    {
        void WriteDebug(string message, params object[] args);

        void WriteInfo(string message, params object[] args);

        void WriteWarning(string message, params object[] args);

        void WriteError(string message, params object[] args);

        void WriteError(Exception exception);
    }

    public static class LoggerService
    {
        public static void WriteDebug(string message)
        {
            Console.Error.WriteLine("DEBUG " + message);
        }

        public static void WriteInfo(string message)
        {
            Console.Error.WriteLine("INFO " + message);
        }

        public static void WriteError(string message)
        {
            Console.Error.WriteLine("ERROR " + message);
        }
    }
}
