/*
 * Runs the echo emitter end to end: each test builds a scene through Level and the SceneTest
 * helpers, fires a pulse, advances whole 1/60 s frames with Run, and judges the result from the
 * enabled LineRenderer segments and the count of active EchoRay2D objects. Expected reaches are
 * written as 24 times a pulse's scale, and the distances traced below use the 14 units per second
 * measured in the second test.
 */
using System.Linq;
using DarkEcho;
using EchoExample;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Object = UnityEngine.Object;

namespace EchoTests
{
    public sealed class EchoTests : SceneTest
    {
        [Fact]
        public void PulseLaunchesRaysAllRoundAQuietOneFewerAndShorterAndFinishedRaysAreReused()
        {
            EchoEmitter2D emitter = Emitter(Vector2.zero);
            emitter.EmitPulse(Vector2.zero, true);
            // A quiet pulse (second argument true) launches 32 rays, against 72 for the plain
            // pulse at the end of this test.
            Assert.Equal(32, ActiveRays);
            Run(1f);
            Assert.Equal(24f * 0.3f, Reach(Vector2.zero), 0.01f);
            // Adds the unit direction from the origin to each segment's second point; rays spread
            // evenly round the circle cancel out, so the sum stays under one.
            Vector2 sum = Segments.Aggregate(Vector2.zero, (s, l) => s + ((Vector2)l.GetPosition(1)).normalized);
            Assert.True(sum.magnitude < 1f, "rays go out all round");

            Run(1.3f);
            Assert.Equal(0, ActiveRays);
            emitter.EmitPulse();
            Assert.Equal(72, ActiveRays);
            // Inactive rays are counted too: 72 in all, rather than 32 + 72 = 104, shows that the
            // finished rays were taken again.
            Assert.Equal(72, Object.FindObjectsOfType<EchoRay2D>(true).Length);
        }

        [Fact]
        public void RayTravelsAtItsSpeedBouncesStopsAtItsRangeFadesAndReturns()
        {
            Level.Wall(new Vector2(5f, 0f), new Vector2(0.5f, 4f));
            Emitter(Vector2.zero, ("raysPerPulse", 1), ("angularJitter", 0f), ("maxDistance", 10f)).EmitPulse();
            Run(0.2f);
            // After 12 frames the tip is at 2.8, which is a speed of 14 units per second.
            Assert.Equal(2.8f, Tip().x, 2);
            Assert.Equal(1f, Segments[0].startColor.a);

            Run(0.3f);
            // The wall centred at x = 5 and 0.5 wide has its face at 4.75; by 0.5 s the ray has
            // gone 7, so 4.75 out and 2.25 back puts the tip at 2.5.
            Assert.Equal(4.75f - 2.25f, Tip().x, 2);
            Run(0.5f);
            // At 1 s the ray would have gone 14, but it stops at maxDistance 10: 4.75 out and 5.25
            // back ends at -0.5.
            Assert.Equal(4.75f - 5.25f, Tip().x, 2);
            Assert.InRange(Segments[0].startColor.a, 0.1f, 0.9f);

            Run(1.25f);
            Assert.Equal(0, ActiveRays);
        }

        [Fact]
        public void RayReflectsAtTheMirrorAngleAndWithNoBouncesStopsAtTheFirstWall()
        {
            Level.Wall(new Vector2(3f, 3f), new Vector2(4f, 0.5f));
            // The wall's lower face is at y = 2.75. The ray at 45° meets it at (2.75, 2.75), about
            // 3.89 along. With bounces left, it reflects to (1, -1) and spends the remaining 6.11
            // to end at (7.07, -1.57); with none, it ends on the wall.
            foreach ((int bounces, Vector2 end) in new[] { (7, new Vector2(7.07f, -1.57f)), (0, new Vector2(2.75f, 2.75f)) })
            {
                Emitter(Vector2.zero, ("raysPerPulse", 8), ("angularJitter", 0f), ("maxDistance", 10f), ("maxBounces", bounces)).EmitPulse();
                Run(1f);
                Assert.Contains(Segments, l => Vector2.Distance(l.GetPosition(l.positionCount - 1), end) < 0.05f);
                // Lets these rays finish before the next emitter fires.
                Run(1.5f);
            }
        }

        [Fact]
        public void RayTakesTheColourOfTheZonesItCrosses()
        {
            Level.Zone("Lava", EchoZoneType.Lava, new Vector2(2f, 0f), new Vector2(1f, 4f));
            Level.Zone("Wide", EchoZoneType.Wide, new Vector2(3f, 0f), new Vector2(1f, 4f));
            Level.Zone("Water", EchoZoneType.Water, new Vector2(5f, 0f), new Vector2(1f, 4f));
            Engine.Set(Level.Zone("Custom", EchoZoneType.Custom, new Vector2(7f, 0f), new Vector2(1f, 4f)),
                ("customEchoColor", new Color(0f, 1f, 0f)));
            Emitter(Vector2.zero, ("raysPerPulse", 1), ("angularJitter", 0f), ("maxDistance", 9f)).EmitPulse();
            Run(1f);

            // Zone edges at 1.5, 2.5, 3.5, 4.5, 5.5, 6.5 and 7.5 split the 9-unit ray into eight
            // segments, with white in the gaps. The Wide zone's segment keeps the lava red but is
            // 0.100 wide instead of 0.025.
            string[] white = { "FFFFFF 0.025" }, red = { "FF0D0D 0.025" };
            string[] expected = white.Concat(red).Append("FF0D0D 0.100").Concat(white)
                .Append("0D73FF 0.025").Concat(white).Append("00FF00 0.025").Concat(white).ToArray();
            Assert.Equal(expected, Segments.Select(l =>
                $"{(int)(l.startColor.r * 255 + 0.5f):X2}{(int)(l.startColor.g * 255 + 0.5f):X2}{(int)(l.startColor.b * 255 + 0.5f):X2} {l.startWidth:F3}"));
        }

        [Fact]
        public void HighestPriorityZoneColoursTheRay()
        {
            EchoZone2D lava = Level.Zone("Lava", EchoZoneType.Lava, Vector2.zero, new Vector2(4f, 4f));
            Engine.Set(Level.Zone("Water", EchoZoneType.Water, Vector2.zero, new Vector2(4f, 4f)), ("priority", 1));
            EchoEmitter2D emitter = Emitter(Vector2.zero);
            emitter.EmitPulse();
            // Both zones cover the emitter, and green 0.45 is water's 0x73 (115/255), so water at
            // priority 1 wins over lava's default.
            Assert.All(Segments, l => Assert.Equal(0.45f, l.startColor.g, 3));

            Engine.Set(lava, ("priority", 2));
            // Waits out the first pulse so that only the new rays are checked; lava red's green
            // channel is 0x0D, about 0.05.
            Run(2.3f);
            emitter.EmitPulse();
            Assert.All(Segments, l => Assert.Equal(0.05f, l.startColor.g, 3));
        }

        [Fact]
        public void RayCrossingAListenerAlertsIt()
        {
            var enemy = Level.Enemy(new Vector2(5f, 0f)).GetComponent<EchoEnemyChaser2D>();
            Emitter(Vector2.zero).EmitPulse();
            Run(0.3f);
            // At 14 units per second the ray reaches x = 5 at about 0.36 s, between the two
            // checks.
            Assert.False(enemy.IsAlerted);
            Run(0.1f);
            Assert.True(enemy.IsAlerted);
        }

        [Fact]
        public void PersistentEchoStaysVisibleUntilSwitchedOff()
        {
            EchoEmitter2D emitter = Emitter(Vector2.zero);
            emitter.SetPersistentEcho(true);
            emitter.EmitPulse();
            Run(3f);
            Assert.Equal(72, ActiveRays);
            // Three seconds is past the 2.25 s after which the second test finds no rays, yet all
            // 72 rays stay at full alpha.
            Assert.All(Segments, l => Assert.Equal(1f, l.startColor.a));

            emitter.SetPersistentEcho(false);
            Run(0.1f);
            // Switching persistence off starts a fade that ends within the next 0.1 s.
            Assert.All(Segments, l => Assert.InRange(l.startColor.a, 0.01f, 0.99f));
            Run(0.1f);
            Assert.Equal(0, ActiveRays);
        }

        [Fact]
        public void DeathWideAndScaledPulses()
        {
            EchoEmitter2D emitter = Emitter(Vector2.zero);
            emitter.EmitDeathPulse(Vector2.zero);
            Assert.Equal(96, ActiveRays);
            Assert.All(Segments, l => Assert.Equal((1f, 0.02f, 0.05f), (l.startColor.r, l.startColor.g, l.startWidth)));
            Run(0.5f);
            Assert.Equal(9f, Reach(Vector2.zero), 1);

            Run(1f);
            emitter.EmitWidePulse(Vector2.zero);
            Assert.All(Segments, l => Assert.Equal((1f, 1f, 0.05f), (l.startColor.r, l.startColor.g, l.startWidth)));
            Run(1.5f);
            emitter.EmitScaledPulse(Vector2.zero, 0.18f, 0.25f);
            // 18 rays is 72 × 0.25, and the reach checked next, 4.32, is 24 × 0.18, just as the
            // quiet pulse reached 24 × 0.3.
            Assert.Equal(18, ActiveRays);
            Run(1f);
            Assert.Equal(24f * 0.18f, Reach(Vector2.zero), 2);
        }

        [Fact]
        public void DebugKeysEmitATestPulseAndTogglePersistentEcho()
        {
            EchoEmitter2D emitter = Emitter(Vector2.zero, ("togglePersistentKey", KeyCode.P));
            Run(1f / 60f, Key.Space);
            Assert.Equal(72, ActiveRays);
            // Space is still held from the frame before, so 30 more frames of it bring no second
            // pulse.
            Run(0.5f, Key.Space);
            Assert.Equal(72, ActiveRays);

            Run(1f / 60f, Key.P);
            Assert.True(emitter.PersistentEchoActive);
            // A frame run with no keys passed separates the two P frames, so the second P counts
            // as a new press.
            Run(1f / 60f);
            Run(1f / 60f, Key.P);
            Assert.False(emitter.PersistentEchoActive);
        }
    }
}
