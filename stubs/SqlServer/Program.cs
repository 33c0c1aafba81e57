// A stand-in for SQL Server, for running and testing the library where no SQL Server can be had.
using System;
using System.Threading;

namespace SqlServerStandIn
{
    public static class Program
    {
        /// <summary>Usage: SqlServerStandIn.exe PORT DATA_FOLDER</summary>
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: SqlServerStandIn.exe PORT DATA_FOLDER");
                return 2;
            }
            TdsServer server = new TdsServer(int.Parse(args[0]), args[1]);
            server.Start();
            Console.WriteLine("SQL Server stand-in on 127.0.0.1:{0}, databases in {1}", server.Port, args[1]);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
