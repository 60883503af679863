using System;

namespace ProfileUpdater.Example
{
    public static class Program
    {
        // Usage: ProfileUpdater.Example <profile path> <profile version> <current version>
        public static void Main(string[] Args)
        {
            Console.WriteLine(PWSProfile.Update(Args[0], Args[1], Args[2]));
        }
    }
}
