using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Loads the plug-in and its content once, through the example host, for every test.</summary>
public sealed class HostFixture
{
    public static readonly string Folder = Path.Combine(Path.GetTempPath(), "blastoise-tests-" + Environment.ProcessId);
    public ExampleHost Host { get; } = ExampleHost.Load(Folder, new[] { "MegaEvolution.DamageRequired=300" });
    /// <summary>Every damage report of the running test, in order.</summary>
    public readonly List<RoR2.DamageReport> Reports = new List<RoR2.DamageReport>();
    public HostFixture() { RoR2.GlobalEventManager.onServerDamageDealt += Reports.Add; }
    /// <summary>A water shot's blast hit before the stand-in's falloff, which scales the shot's force of 120 alike.</summary>
    public static float BeforeFalloff(RoR2.DamageInfo hit) => hit.damage * 120f / hit.force.magnitude;

    /// <summary>Starts a run for one test with the given loadout and ends it afterwards.</summary>
    public void Run(string script, Action<ExampleHost> check)
    {
        Host.Output.Clear(); Host.Enemies.Clear(); Reports.Clear();
        try { Host.Play(script.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList()); check(Host); }
        finally { if (RoR2.Run.instance) RoR2.Run.instance.End(); UnityEngine.EngineLoop.Step(); Host.Reset(); }
    }
}

[CollectionDefinition("host")]
public sealed class HostCollection : ICollectionFixture<HostFixture> { }
