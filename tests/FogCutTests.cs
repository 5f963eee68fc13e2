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
    }
}
