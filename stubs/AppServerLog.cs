// Stand-in for the host's application log: writes each message with its type to standard output.
using System;

namespace GrassValley.Mseries.AppServerLog
{
    public enum EntryPtMsgType
    {
        eLogEmergency,
        eLogError,
        eLogWarning,
        eLogTransient,
        eLogInfo,
        eLogInformation,
        eLogDebug
    }

    public interface IAppServerLog
    {
        void LogMsg(EntryPtMsgType msgType, int code, string msg);
    }

    public class ConsoleAppServerLog : IAppServerLog
    {
        private string m_clientName;

        public ConsoleAppServerLog(string clientName)
        {
            m_clientName = clientName;
        }

        public void LogMsg(EntryPtMsgType msgType, int code, string msg)
        {
            Console.WriteLine("{0} {1}: {2}", m_clientName, msgType, msg);
        }
    }
}
