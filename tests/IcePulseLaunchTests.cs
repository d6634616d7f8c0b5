using BlastoiseSurvivor;
using RoR2;
using UnityEngine;
using Xunit;

public class IcePulseLaunchTests
{
    // A 30 degree slope of world geometry whose top face passes through the origin.
    static GameObject Slope()
    {
        var slope = new GameObject("Slope") { layer = LayerIndex.world.intVal };
        slope.transform.rotation = Quaternion.Euler(0f, 0f, 30f);
        slope.transform.position = slope.transform.rotation * new Vector3(0f, -5f, 0f);
        slope.AddComponent<BoxCollider>().size = new Vector3(100f, 10f, 100f);
        return slope;
    }

    [Fact]
    public void LaunchPointTooCloseToASlopeIsLiftedToTheMargin()
    {
        var slope = Slope();
        try
        {
            Vector3 normal = slope.transform.up, authored = normal * 0.3f, core = normal * 2f;
            float radius = 0.5f, margin = radius + IcePulseLaunchGeometry.Margin;
            Vector3 lifted = IcePulseLaunchGeometry.Resolve(authored, core, radius, 0.7f, IcePulsePhysicsWorld.Instance);
            Assert.Equal(authored.x, lifted.x, 3);
            Assert.Equal(authored.y + (margin - 0.3f) / normal.y, lifted.y, 3);
            // A slope steeper than the allowed one is not a support: the point stays where it was.
            Assert.Equal(authored, IcePulseLaunchGeometry.Resolve(authored, core, radius, 0.9f, IcePulsePhysicsWorld.Instance));
        }
        finally { Object.DestroyImmediate(slope); }
    }
}
