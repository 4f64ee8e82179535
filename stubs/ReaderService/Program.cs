// Stand-in for the maker's reader service: starts ReaderService by hand.
//   ReaderService.exe PORT UPDATES_DIR
using System;

namespace ReaderService
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 2) { Console.Error.WriteLine("usage: ReaderService PORT UPDATES_DIR"); return 2; }
            using (var service = new ReaderService(int.Parse(args[0]), args[1]))
            {
                Console.WriteLine("reader service at " + service.Url + " (Enter stops it)");
                Console.ReadLine();
            }
            return 0;
        }
    }
}
