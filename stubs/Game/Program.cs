// Starts the stand-in game: builds the world, loads the plugins named on the command line, and
// plays the player's part, one typed line a frame, until the end of input.
using System;
using System.Collections.Generic;

public static class Program
{
    public static void Main(string[] args)
    {
        string name = "Player";
        string language = "English";
        List<string> plugins = new List<string>();
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--name") name = args[++i];
            else if (args[i] == "--language") language = args[++i];
            else plugins.Add(args[i]);
        }
        Host host = new Host(name, language);
        host.Start(plugins);
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            if (Console.IsInputRedirected) Console.WriteLine("> " + line);
            host.Type(line);
        }
        host.Stop();
    }
}
