using System;

namespace FileEventWatcher
{
    public static class Program
    {
        // The host keeps the program watching until it writes a line to, or closes, standard input.
        public static void Main(string[] args)
        {
            MeldalixPerferences perferences = MeldalixPerferences.GetInstance();
            perferences.ParseArgs(args);
            Console.ReadLine();
            perferences.stopWatch();
        }
    }
}
