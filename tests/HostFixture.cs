using System;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Loads the plug-in and its content once, through the example host, for every test.</summary>
public sealed class HostFixture
{
    public static readonly string Folder = Path.Combine(Path.GetTempPath(), "blastoise-tests-" + Environment.ProcessId);
    public ExampleHost Host { get; } = ExampleHost.Load(Folder, new[] { "MegaEvolution.DamageRequired=300" });

    /// <summary>Starts a run for one test with the given loadout and ends it afterwards.</summary>
    public void Run(string script, Action<ExampleHost> check)
    {
        Host.Output.Clear(); Host.Enemies.Clear();
        try { Host.Play(script.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList()); check(Host); }
        finally { if (RoR2.Run.instance) RoR2.Run.instance.End(); UnityEngine.EngineLoop.Step(); Host.Reset(); }
    }
}

[CollectionDefinition("host")]
public sealed class HostCollection : ICollectionFixture<HostFixture> { }
