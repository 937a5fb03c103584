using System;

namespace Example
{
    static class Program
    {
        /// <summary>Reads one command a line until quit or the end of input.</summary>
        static void Main()
        {
            using var host = new Host();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                Console.Write(host.Run(line));
                if (line.Trim() == "quit") break;
            }
        }
    }
}
