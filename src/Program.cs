/*
 * Starts SvcMain either under the service control manager or as a console program. Console mode
 * applies when any argument equals console, with an optional -, / or \ prefix in any letter case,
 * or when a debugger is attached; it then runs until Q is pressed.
 */
using System;
using System.Linq;
using System.ServiceProcess;

namespace I_Base32
{
    internal static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        private static void Main(string[] args)
        {
            args = args.Select(arg => arg.ToLower()).ToArray();

            if ((args.Contains("console")) ||
                (args.Contains("-console")) ||
                (args.Contains("/console")) ||
                (args.Contains("\\console")) ||
                System.Diagnostics.Debugger.IsAttached)
            {
                SvcMain svcMain = new SvcMain();

                svcMain.StartDebug();
                char userInput = 'I';
                do
                {
                    switch (userInput)
                    {
                        case 'S':
                        case 'C':
                            Console.Clear();
                            break;

                        case 'I':
                            Console.WriteLine("Press <Q> to stop the service; <S> to clear the screen.");
                            break;

                        default:
                            break;
                    }
                    // ReadKey(true) does not echo the key, and upper-casing lets q, s and c work
                    // too.
                    userInput = char.ToUpper(Console.ReadKey(true).KeyChar);
                } while (userInput != 'Q');
                svcMain.StopDebug();

            }
            else
                ServiceBase.Run(new ServiceBase[] { new SvcMain() });

            return;
        }
    }
}
