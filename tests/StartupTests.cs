using System.Linq;
using StandIn;
using UnityEngine;
using Xunit;

namespace BDNukes.Tests
{
    public class StartupTests
    {
        // Job 1: the game start creates BDNukesLoader, which applies every patch class.
        [Fact]
        public void GameStartAppliesEveryHarmonyPatch()
        {
            Game.Start();
            Assert.Contains("LOG [BDNukes]: Harmony patches applied (8).", Host.Log);
            Assert.DoesNotContain(Host.Log, l => l.Contains("Failed to apply Harmony patch"));
            // A patched BDArmory method now runs the mod's code.
            Game.Flight();
            BDArmory.FX.NukeFX.CreateExplosion(FlightGlobals.currentMainBody.GetWorldSurfacePosition(0, 0, 500),
                BDArmory.FX.ExplosionSourceType.Missile, "v", "w", 0f, 500f, 20f, 1f, false, "", "", "", "", "", "", "", "", null, null, Vector3.zero, false);
            Assert.NotNull(Host.Find("BDNukes_Detonation"));
        }
    }
}
