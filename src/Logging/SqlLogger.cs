using System;
using System.Diagnostics;

namespace Solvatec.Logging
{
    /// <summary>
    /// Writes one trace line per call, with its level and the name of the type it logs for.
    /// </summary>
    public class SqlLogger
    {
        private readonly string name;

        public SqlLogger(Type type)
        {
            name = type.FullName;
        }

        public void Debug(string message)
        {
            Write("DEBUG", message);
        }

        public void Info(string message)
        {
            Write("INFO", message);
        }

        public void Error(string message, Exception exception)
        {
            Write("ERROR", message + ": " + exception);
        }

        private void Write(string level, string message)
        {
            Trace.WriteLine(String.Format("{0} {1}: {2}", level, name, message));
        }
    }
}
