using System;

// The example host: does the game's part (loads the plug-in, its content, a run) and plays commands.
public static class Program
{
    public static void Main(string[] args)
    {
        Console.WriteLine("Blastoise example host");
    }
}
