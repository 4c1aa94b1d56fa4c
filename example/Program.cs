// Runs the host example: commands from the file named first, or from standard input.
using System;
using System.IO;

public static class Program
{
    public static void Main(string[] args)
    {
        string dir = Path.Combine(Path.GetTempPath(), "deckknife-example-" + Environment.ProcessId);
        Console.WriteLine("game folder: " + dir);
        var host = new Host(dir);
        host.RunScript(args.Length > 0 ? File.ReadAllLines(args[0]) : Console.In.ReadToEnd().Split('\n'));
        Console.Write(host.State());
    }
}
