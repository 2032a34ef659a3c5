using System;

namespace Backend
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Console.Error.WriteLine("The call-history receiver is not in the build yet.");
            return 1;
        }
    }
}
