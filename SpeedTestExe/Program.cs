/*
 * Starts a SpeedTest service, on the port given as the first command-line argument or on
 * SpeedTest.DEFAULT_PORT, then runs a console loop of single-letter commands. The one service
 * instance is started before the loop, and each command acts on it by printing its state or
 * config, or clears the console, until the user quits.
 */
using System;
using SpeedTestDll;

namespace SpeedTestExe
{
    public class Program
    {
        public static void Main(string[] args)
        {
            SpeedTest speedTest = null;
            int portNumber = SpeedTest.DEFAULT_PORT;
            string quitText = "Type 'Q' to quit, 'S' for server state, 'C' for current config, 'L' clear console.";

            if (args.Length > 0)
            {
                Console.WriteLine("Found argument, assuming port number.");
                // A failed parse sets portNumber to 0, so the fallback below passes
                // DEFAULT_PORT rather than portNumber.
                if (int.TryParse(args[0], out portNumber))
                {
                    Console.WriteLine($"Using port number: {portNumber}");
                    // Any integer is passed through unchecked, including zero or negative values.
                    speedTest = new SpeedTest(portNumber, "NorvotecSpeedTest Service");
                }
                else
                {
                    Console.WriteLine($"Using default port number: {SpeedTest.DEFAULT_PORT}");
                    speedTest = new SpeedTest(SpeedTest.DEFAULT_PORT, "NorvotecSpeedTest Service");
                }
            }
            else
            {
                Console.WriteLine($"Found NO arguments, using default port number: {SpeedTest.DEFAULT_PORT}");
                speedTest = new SpeedTest(SpeedTest.DEFAULT_PORT, "NorvotecSpeedTest Service");
            }

            // Start is called once, before the first prompt, and nothing in Main stops the service
            // after the loop ends.
            speedTest.Start();

            Console.WriteLine(quitText);

            string input = Console.ReadLine();

            // ReadLine returns null once standard input closes, which ends the loop just as q or Q
            // does. Commands are lowercased before comparing, so case does not matter, and unknown
            // input just re-prints the prompt.
            while (input != null && input.ToLower() != "q")
            {
                if (input != null)
                {
                    if (input.ToLower() == "s")
                    {
                        speedTest.PrintState();
                    }
                    else if (input.ToLower() == "c")
                    {
                        speedTest.PrintConfig();
                    }
                    else if (input.ToLower() == "l")
                    {
                        Console.Clear();
                    }
                }
                Console.WriteLine(quitText);
                input = Console.ReadLine();
            }
        }
    }
}
