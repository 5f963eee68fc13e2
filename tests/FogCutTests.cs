using FlashlightAntifog;
using FlashlightAntifog.Host;
using Player;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

// The stand-ins keep static state (live objects, clock, players, fog volume), so cases run one at
// a time and each starts from a closed game.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FlashlightAntifog.Tests
{
    /// <summary>
    /// Every case loads the plug-in through Plugin.Load, builds a level with the example host,
    /// runs the engine's frames and reads the fog volume's slots back.
    /// </summary>
    public sealed class FogCutTests
    {
        private Level _level;

        public FogCutTests()
        {
            Fresh();
        }

        private void Fresh()
        {
            Engine.Quit();
            new Plugin().Load();
            _level = new Level();
        }

        private static List<PreLitVolume.FogSphere> Spheres()
        {
            return PreLitVolume.Current.Spheres.Where(s => s != null && s.Taken).ToList();
        }

        [Fact]
        public void LocalBeamIntoOpenSpaceGetsItsChain()
        {
            _level.Do("player local 0 0 0 0 1 20");
            _level.Do("run 1");

            List<PreLitVolume.FogSphere> chain = Spheres().OrderBy(s => s.Position.z).ToList();
            Assert.Equal(6, chain.Count);
            Assert.All(chain, s => Assert.Equal(-4f, s.Density));
            Assert.All(chain, s => Assert.Equal(0f, s.Position.x, 3));
            Assert.Equal(2.36f, chain[0].Position.z, 2);
            // The far sphere ends where the 20 m throw does.
            Assert.Equal(20f, chain[5].Position.z + chain[5].Range, 2);
        }

        // Where the chain ends along +z for a player at the origin; change alters the level first.
        private float FarEnd(System.Action<PlayerAgent> change)
        {
            Fresh();
            PlayerAgent player = _level.AddPlayer(true, new Vector3(0f, 0f, 0f), 0f, 1f, 20f);
            change(player);
            _level.Do("run 1");
            return Spheres().Max(s => s.Position.z + s.Range);
        }

        [Fact]
        public void TunnelFollowsBrightnessThrowAndSettings()
        {
            // Throw: the Unity light, the gear settings block and the clustered spot light each count.
            Assert.Equal(30f, FarEnd(p => p.Inventory.m_flashlight.range = 30f), 2);
            Assert.Equal(30f, FarEnd(p => GameData.FlashlightSettingsDataBlock.GetBlock(1).range = 30f), 2);
            Assert.Equal(30f, FarEnd(p => ((CL_SpotLight)p.Inventory.m_flashlightCLight.m_clusterLight).Data.InvRangeSqr = 1f / 900f), 2);
            // Brightness: 14 m at 1, growing with its square root.
            Assert.Equal(28f, FarEnd(p => GameData.FlashlightSettingsDataBlock.GetBlock(1).intensity = 4f), 2);
            Assert.Equal(35f, FarEnd(p => ((CL_SpotLight)p.Inventory.m_flashlightCLight.m_clusterLight).Data.Irradiance = new Vector3(0f, 0f, 6.25f)), 2);
            Assert.Equal(10f, FarEnd(p => Plugin.CutLength.Value = 0.5f), 2);

            FarEnd(p =>
            {
                Plugin.CutRadius.Value = 0.5f;
                Plugin.CutDensity.Value = -0.25f;
            });
            List<PreLitVolume.FogSphere> chain = Spheres().OrderBy(s => s.Position.z).ToList();
            Assert.Equal(1.3f, chain[0].Range, 3);
            Assert.Equal(1.56f, chain[1].Position.z - chain[0].Position.z, 3);
            Assert.All(chain, s => Assert.Equal(-2f, s.Density));
        }

        [Fact]
        public void ChainStopsAtTheFirstWallButNotAtThePlayersOwnGear()
        {
            _level.Do("wall 0 1.5 10.5 4 4 1");
            PlayerAgent player = _level.AddPlayer(true, new Vector3(0f, 0f, 0f), 0f, 1f, 20f);
            // Carried geometry just ahead of the bulb, on a layer the beam does test.
            _level.AddBox(player.transform, new Vector3(0f, 1.6f, 1.5f), new Vector3(0.4f, 0.4f, 0.4f), 0);
            _level.Do("run 1");

            Assert.Equal(10f, Spheres().Max(s => s.Position.z + s.Range), 2);
        }

        [Fact]
        public void BeamsShareTheBudgetOrSplitItLocalFirst()
        {
            // The remote player comes first in the list; a 40 m throw lays 12 spheres a beam.
            _level.Do("player remote 20 0 0 0 1 40");
            _level.Do("player local 0 0 0 0 1 40");
            _level.Do("run 1");
            Assert.Equal(12, Spheres().Count(s => s.Position.x == 0f));
            Assert.Equal(12, Spheres().Count(s => s.Position.x == 20f));

            Fresh();
            Plugin.CutShared.Value = false;
            _level.Do("player remote 20 0 0 0 1 40");
            _level.Do("player local 0 0 0 0 1 40");
            _level.Do("run 1");
            Assert.Equal(12, Spheres().Count);
            Assert.All(Spheres(), s => Assert.Equal(0f, s.Position.x));

            // The second beam runs 4 m beside the first and reaches further, so its far sphere
            // (6.5 m) would take the spot the first beam's far sphere holds; it is left to that beam.
            Fresh();
            _level.Do("player local 0 0 0 0 1 40");
            _level.Do("player local 4 0 0 0 1 45");
            _level.Do("run 1");
            Assert.Equal(23, Spheres().Count);
            Assert.DoesNotContain(Spheres(), s => s.Position.x == 4f && s.Position.z > 36f);
        }

        [Fact]
        public void LeftSpheresHoldThenFadeWhileNewOnesChargeIn()
        {
            _level.Do("player local 0 0 0 0 1 20");
            _level.Do("run 0.1");
            // A fifth of the 0.5 s delay gives a fifth of the radius.
            Assert.Equal(2.6f * 0.2f, Spheres().Max(s => s.Range), 2);
            _level.Do("run 0.9");
            _level.Do("light 1 off");
            _level.Do("run 1");
            Assert.Equal(6, Spheres().Count(s => s.Density == -4f));
            // Past the 0.12 s grace and the 1 s hold, half of the 2 s return.
            _level.Do("run 1.12");
            Assert.All(Spheres(), s => Assert.Equal(-2f, s.Density, 1));
            Assert.Equal(6, Spheres().Count);
            _level.Do("run 1.1");
            Assert.Empty(Spheres());
        }

        [Fact]
        public void OverBudgetTrailMergesAroundItsFogAndTheBeamComesFirst()
        {
            // A 40 m throw lays 12 spheres; two turns leave 24 behind beside the 12 in the beam.
            _level.Do("player local 0 0 0 0 1 40");
            _level.Do("run 1");
            _level.Do("face 1 90");
            _level.Do("run 0.5");
            // Copied, since the slots are written over in place.
            var left = Spheres().Select(s => (s.Position, s.Range)).ToList();
            _level.Do("face 1 180");
            _level.Do("run 0.4");

            List<PreLitVolume.FogSphere> drawn = Spheres();
            Assert.Equal(24, left.Count);
            Assert.True(drawn.Count <= 24);
            Assert.Equal(12, drawn.Count(s => s.Position.z < -1f));
            // A merged sphere holds both of its parts, so no fog comes back.
            Assert.All(left, l => Assert.Contains(drawn,
                d => Vector3.Distance(l.Position, d.Position) + l.Range <= d.Range + 0.01f));
        }

        [Fact]
        public void FullSitePoolEvictsTheSpotAbandonedLongest()
        {
            PlayerAgent player = _level.AddPlayer(true, new Vector3(0f, 0f, 0f), 0f, 1f, 20f);
            // The shortest beam lays one small sphere; each step leaves it 2 m behind, too far to merge.
            Plugin.CutLength.Value = 0f;
            Plugin.CutHold.Value = 100f;
            for (int step = 0; step <= 32; step++)
            {
                player.transform.position = new Vector3(2f * step, 0f, 0f);
                _level.Face(player, 0f);
                _level.Do("run 0.2");
            }
            // 33 spots for 32 sites; the 24 slots show the beam and the 23 freshest left behind.
            Assert.Equal(Enumerable.Range(9, 24),
                Spheres().Select(s => (int)System.MathF.Round(s.Position.x / 2f)).OrderBy(k => k));
        }

        [Fact]
        public void EachPlayerKeepsItsOwnCachedWallCast()
        {
            _level.Do("player local 0 0 0 0 1 20");
            _level.Do("player remote 20 0 0 0 1 20");
            _level.Do("run 0.02");
            // A wall rises across the local beam just after its cast. The other player's casts
            // leave that cast cached for a tenth of a second, so the spheres past the wall keep
            // charging with the rest until then.
            _level.Do("wall 0 1.5 10.5 4 4 1");
            _level.Do("run 0.06");
            Assert.Equal(Charge(0f, 2.36f, 2.6f), Charge(0f, 17.96f, 2.04f), 2);
            _level.Do("run 0.2");
            Assert.True(Charge(0f, 17.96f, 2.04f) < Charge(0f, 2.36f, 2.6f) - 0.1f);
        }

        // Drawn radius over full radius for the sphere centred at x, z.
        private static float Charge(float x, float z, float full)
        {
            return Spheres().Single(s => Vector3.Distance(s.Position, new Vector3(x, 1.6f, z)) < 0.01f).Range / full;
        }

        [Fact]
        public void SwitchedOffOrWithNothingToCutHoldsNoSlot()
        {
            _level.Do("player local 0 0 0 0 1 20");
            OffThenOn(() => Plugin.CutFog.Value = false, () => Plugin.CutFog.Value = true);
            OffThenOn(() => Plugin.CutDensity.Value = 0f, () => Plugin.CutDensity.Value = -0.5f);
            List<PlayerAgent> players = PlayerManager.PlayerAgentsInLevel;
            OffThenOn(() => PlayerManager.PlayerAgentsInLevel = new List<PlayerAgent>(), () => PlayerManager.PlayerAgentsInLevel = players);
            PreLitVolume volume = PreLitVolume.Current;
            OffThenOn(() => PreLitVolume.Current = null, () => PreLitVolume.Current = volume);
        }

        private void OffThenOn(System.Action off, System.Action on)
        {
            _level.Do("run 1");
            Assert.Equal(6, Spheres().Count);
            off();
            _level.Do("run 0.02");
            on();
            Assert.Empty(Spheres());
            // Nothing lingered while off, so the chain charges in from nothing.
            _level.Do("run 0.1");
            Assert.Equal(2.6f * 0.2f, Spheres().Max(s => s.Range), 2);
        }

        [Fact]
        public void SlotShortageDrawsWhatFitsWarnsOnceAndTakesFreedSlots()
        {
            System.IO.TextWriter console = System.Console.Out;
            System.IO.StringWriter log = new System.IO.StringWriter();
            System.Console.SetOut(log);
            try
            {
                _level.Do("repeller 28");
                _level.Do("player local 0 0 0 0 1 20");
                _level.Do("run 1");
                Assert.Equal(4, Spheres().Count(s => s.Density != 0f));
                _level.Do("repeller 0");
                _level.Do("run 0.02");
                Assert.Equal(6, Spheres().Count);
            }
            finally
            {
                System.Console.SetOut(console);
            }
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(log.ToString(), "No free fog-sphere slot"));
        }

        [Fact]
        public void QuitHandsEverySlotBack()
        {
            _level.Do("player local 0 0 0 0 1 20");
            _level.Do("run 1");
            _level.Do("quit");
            Assert.Empty(Spheres());
        }
    }
}
