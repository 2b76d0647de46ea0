// The example host: does the ImController service's part and no more. It creates the plug-in, reads one
// contract request or event (XML) a line from standard input, hands it to the plug-in and prints each
// intermediate and final response on a line. At the end of input it exits, as the service would stop.
using System;
using System.Threading;
using Plugin_Display_Common;

class Program
{
    static void Main()
    {
        var plugin = new PluginEntry();
        var neverCancelled = new ManualResetEvent(false);
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0)
            {
                continue;
            }
            Console.WriteLine(line.StartsWith("<EventReaction")
                ? plugin.HandleEvent(line)
                : plugin.HandleAppRequest(line, response => { Console.WriteLine(response); return true; }, neverCancelled));
        }
        Environment.Exit(0);
    }
}
