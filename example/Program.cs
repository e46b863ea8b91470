/*
 * Drives the module from standard input: after init(), start() runs on its own thread while each
 * console line is split into a command word and its argument and passed to the matching EntryPoint
 * call. At end of input, stop() is called before joining that thread.
 */
using System;
using System.Threading;
using vs.com.dalbero.easbg.easbu.dci.ped.impl;
using vs.com.galretro.dds.util.websocket;

namespace vs.example
{
    /// <summary>
    /// Does the DCI host's part: loads the configuration, creates the module, calls init() and
    /// start(), and stop() at the end of input. Each input line is an IWebSocketTest call.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            // args[0] is the path of the JSON configuration file.
            EntryPoint ep = new EntryPoint(new DCIJsonConfiguration(args[0]), new DCIConsoleLog());
            ep.init();
            Thread thStart = new Thread(() => ep.start());
            thStart.Start();

            string sLine;
            while ((sLine = Console.ReadLine()) != null)
            {
                // A count of 2 keeps spaces inside the argument, so "sendText a b" sends "a b".
                string[] ssArgs = sLine.Trim().Split(new char[] { ' ' }, 2);
                string sArg = ssArgs.Length > 1 ? ssArgs[1] : "";
                switch (ssArgs[0])
                {
                    case "connect":
                        string[] ssConnect = sArg.Split(' ');
                        // "connect URL 1" passes 1, a missing second word passes 0, and a
                        // non-numeric word makes int.Parse throw.
                        ep.connect(ssConnect[0], ssConnect.Length > 1 ? int.Parse(ssConnect[1]) : 0);
                        break;
                    case "sendText": ep.sendText(sArg); break;
                    case "sendBinary": ep.sendBinary(sArg); break;
                    case "sendFile": ep.sendFile(sArg); break;
                    case "close": ep.close(); break;
                    // A blank or all-space line is ignored without printing the help.
                    case "": break;
                    default:
                        Console.WriteLine("commands: connect URL 0|1, sendText TEXT, sendBinary HEX-DASH, sendFile PATH, close");
                        break;
                }
            }

            ep.stop();
            thStart.Join();
        }
    }
}
