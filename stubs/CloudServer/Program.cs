// Stand-in for the cloud services: runs the replacement server until the process is stopped.
using System;
using System.Threading;

namespace CloudServer
{
    static class Program
    {
        static void Main(string[] args)
        {
            using (var server = new Server(args.Length > 0 ? int.Parse(args[0]) : 0).Start())
            {
                DemoContent.Seed(server);
                Console.WriteLine(server.Url);
                Console.WriteLine("Point the services at it with CLOUDSTORAGE_SERVER=" + server.Url);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
