// Stand-in for the Dus utility library: only the checks that the module calls.
using System;

namespace Ixvera.Proglibs.Dus
{
    public static class Dus
    {
        public static void Assert(bool condition, string message)
        {
            if (!condition)
            {
                throw new Exception(message);
            }
        }

        public static void Fatal(string message)
        {
            Console.Error.WriteLine(message);
            Environment.Exit(1);
        }
    }
}
