using System;
using System.IO;
using System.Linq;

// The example host: arguments "Section.Key=Value" set the plug-in's config, the rest are commands (see README).
public static class Program
{
    public static void Main(string[] args)
    {
        var host = ExampleHost.Load(Path.Combine(Path.GetTempPath(), "blastoise-example"), args.Where(a => a.Contains('=')));
        host.Play(args.Where(a => !a.Contains('=')).ToList());
    }
}
