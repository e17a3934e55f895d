/*
 * Exercises player movement, footsteps, footprints, zones, enemy chasing, control shuffling and
 * level restarts through short simulated scenes. Each test builds its scene with the Level and
 * Engine helpers. It then advances the scene with Run or RunUntil while holding Input System keys,
 * and checks positions, speed multipliers, event callbacks, console lines or the ActiveRays count.
 * Most expected numbers come from a walk speed of 4.5 units per second, a chase speed of 3.8, a
 * water multiplier of 0.6, and pulses of 72 rays from the player and 18 from an enemy. Engine.Set
 * receives field names paired with values inside the setup callbacks that Level.Player and
 * Level.Enemy accept.
 */
using System.Collections.Generic;
using System.Linq;
using DarkEcho;
using EchoExample;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace EchoTests
{
    /// <summary>
    /// Every test starts from whatever scene SceneTest provides. The enemy-contact test also calls
    /// Engine.Reset inside its loop, so each collider mode gets a fresh scene.
    /// </summary>
    public sealed class ActorTests : SceneTest
    {
        /// <summary>
        /// Creates a bare object tagged "Player" that an enemy can target, without the movement,
        /// footstep and zone components that Level.Player adds, so the chaser is the only thing
        /// moving.
        /// </summary>
        private static GameObject Tagged(Vector2 at) => Engine.Load("Player", at, go => go.tag = "Player");

        [Fact]
        public void PlayerMovesRightWhileDIsHeldAndStopsAtTheWall()
        {
            Level.Room();
            // The quiet-walk and up bindings are cleared so that D is the only pressed key that
            // maps to a movement action.
            GameObject player = Level.Player(Vector2.zero, go => Engine.Set(go.GetComponent<PlayerMovement2D>(), ("quietWalkKey", KeyCode.None)));
            player.GetComponent<PlayerMovement2D>().MoveUpKey = KeyCode.None;
            Run(1f, Key.D);
            // One second at 4.5 units per second puts the player at x 4.5.
            Assert.Equal(4.5f, player.transform.position.x, 0.01f);
            Run(2f, Key.D);
            // Two more seconds would reach 13.5 if nothing stopped the player, so the narrow range
            // around 9.7 shows that the room wall halted it.
            Assert.InRange(player.transform.position.x, 9.65f, 9.75f);
            Assert.Equal(0f, player.transform.position.y);
        }

        [Fact]
        public void DiagonalQuietWaterAndDeathChangeTheSpeed()
        {
            // The water spans x -5 to 5 and y 15 to 25, so it only affects the player after the
            // teleport to (0, 20).
            Level.Zone("Water", EchoZoneType.Water, new Vector2(0f, 20f), new Vector2(10f, 10f));
            GameObject player = Level.Player(Vector2.zero);
            var body = player.GetComponent<Rigidbody2D>();
            Run(1f, Key.W, Key.D);
            // Holding W and D must not add the two axes: the length of the displacement stays 4.5
            // rather than about 6.36.
            Assert.Equal(4.5f, body.position.magnitude, 0.01f);

            body.position = Vector2.zero;
            Run(1f, Key.D, Key.LeftShift);
            // A quiet walk with Shift held gives 4.5 × 0.65 = 2.925 units in one second.
            Assert.Equal(4.5f * 0.65f, body.position.x, 0.01f);

            body.position = new Vector2(0f, 20f);
            // An idle tenth of a second lets the water contact register before the timed walk, so
            // the whole second runs at 4.5 × 0.6 = 2.7.
            Run(0.1f);
            Run(1f, Key.D);
            Assert.Equal(4.5f * 0.6f, body.position.x, 0.01f);

            player.GetComponent<EchoZoneActor2D>().Kill();
            Run(1f, Key.D);
            // The position still equals the earlier 2.7, so a killed actor does not move at all
            // while D is held.
            Assert.Equal(4.5f * 0.6f, body.position.x, 0.01f);
        }

        [Fact]
        public void FootstepsPulseOnEnableAndEachStepWithAlternatingFeet()
        {
            GameObject player = Level.Player(Vector2.zero);
            // Enabling the player fires one pulse of 72 rays before any step is taken.
            Assert.Equal(72, ActiveRays);
            var sides = new List<int>();
            player.GetComponent<EchoFootsteps2D>().StepPerformed += (position, direction, side) => sides.Add(side);
            Run(1f, Key.D);
            Assert.Equal(new[] { -1, 1, -1 }, sides);
            // Three steps in the first second, plus the enable pulse, give 4 × 72 = 288 active
            // rays.
            Assert.Equal(4 * 72, ActiveRays);
        }

        [Fact]
        public void QuietStepsAreLongerAndQuieterAndATeleportIsNoStep()
        {
            GameObject player = Level.Player(Vector2.zero);
            var steps = new List<Vector2>();
            player.GetComponent<EchoFootsteps2D>().StepPerformed += (position, direction, side) => steps.Add(position);
            // The idle 2.2 seconds come first so that, by the next check, only rays from the quiet
            // step are expected to be active.
            Run(2.2f);
            Run(1f, Key.D, Key.LeftShift);
            Assert.Single(steps);
            // A quiet step needs 1.15 × 1.35 = 1.5525 units of travel. That is checked to one
            // decimal place, and a walk of 2.925 units fits exactly one such step.
            Assert.Equal(1.15f * 1.35f, steps[0].x, 1);
            // The test expects a quiet step to emit 32 rays instead of 72.
            Assert.Equal(32, ActiveRays);

            // A jump of about 7.5 units within a single frame must not count as a step.
            player.GetComponent<Rigidbody2D>().position = new Vector2(-6f, 0f);
            Run(1f / 60f);
            Assert.Single(steps);
        }

        [Fact]
        public void FootprintsAreLeftRightMirroredFadingAndPooled()
        {
            Level.Player(Vector2.zero);
            Run(1f, Key.D);
            SpriteRenderer[] marks = Object.FindObjectsOfType<SpriteRenderer>(false);
            // The feet alternate 0.14 below and above the path, and the sprite is mirrored through
            // the sign of its x scale, matching the step sides -1, 1, -1.
            Assert.Equal(new[] { -0.14f, 0.14f, -0.14f }, marks.Select(m => m.transform.position.y));
            Assert.Equal(new[] { -0.42f, 0.42f, -0.42f }, marks.Select(m => m.transform.localScale.x));
            // The upper bound keeps the first mark below 0.54 alpha after about a second, so the
            // marks fade as they age.
            Assert.InRange(marks[0].color.a, 0.01f, 0.54f);
            Color[] pixels = marks[0].sprite.texture.GetPixels();
            // The corner pixel is transparent and index 20 × 32 + 15 = 655, row 20 and column 15
            // of a 32-wide texture, is opaque. This shows the mark texture is drawn procedurally.
            Assert.Equal((0f, 1f), (pixels[0].a, pixels[20 * 32 + 15].a));

            Run(4.1f);
            // After 4.1 idle seconds no footprint renderer is active.
            Assert.Empty(Object.FindObjectsOfType<SpriteRenderer>(false));
            Run(0.5f, Key.D);
            // Counting inactive marks too, the total stays at 3 after new steps, so the faded
            // marks are reused rather than new ones being added.
            Assert.Equal(3, Object.FindObjectsOfType<FootprintMark2D>(true).Length);
        }

        [Fact]
        public void StepsPlayTheFloorOrWaterClip()
        {
            // This water covers x 2 to 5. The first step lands on the floor and a later one lands
            // inside the water.
            Level.Zone("Water", EchoZoneType.Water, new Vector2(3.5f, 0f), new Vector2(3f, 10f));
            Level.Player(Vector2.zero);
            // The enemy is alerted so that its own steps also produce sound log lines.
            Level.Enemy(new Vector2(0f, -4f)).GetComponent<EchoEnemyChaser2D>().AlertNow();
            string[] lines = ConsoleOf(() => Run(1f, Key.D)).Split('\n');
            string[] player = lines.Where(l => l.StartsWith("[sound] Player")).ToArray();
            Assert.StartsWith("[sound] Player: floor", player[0]);
            Assert.StartsWith("[sound] Player: water", player[1]);
            Assert.Contains(lines, l => l.StartsWith("[sound] Enemy: floor"));
            // At least two distinct pitch values across the player's steps show that the pitch
            // varies per step.
            Assert.True(player.Select(l => l.Split("pitch ")[1]).Distinct().Count() > 1, "pitch varies");
        }

        [Fact]
        public void WaterSlowsLavaKillsAndActorsReviveAndReset()
        {
            // The water covers x -2 to 2 and the lava x 1.5 to 2.5, so the player starts in water
            // and walks right into the lava.
            Level.Zone("Water", EchoZoneType.Water, Vector2.zero, new Vector2(4f, 2f));
            Level.Zone("Lava", EchoZoneType.Lava, new Vector2(2f, 0f), new Vector2(1f, 2f));
            var onDied = new UnityEvent();
            int died = 0, diedEvents = 0;
            onDied.AddListener(() => died++);
            var actor = Level.Player(Vector2.zero, go => Engine.Set(go.GetComponent<EchoZoneActor2D>(), ("onDied", onDied)))
                .GetComponent<EchoZoneActor2D>();
            actor.Died += dead => diedEvents++;
            Run(0.1f);
            Assert.Equal((0.6f, true), (actor.SpeedMultiplier, actor.IsInWater));

            Assert.True(RunUntil(() => actor.IsDead, 1f, Key.D));
            // Dying must raise both the serialized UnityEvent and the Died event exactly once
            // each.
            Assert.Equal((1, 1), (died, diedEvents));
            Assert.Contains(Segments, l => l.startWidth == 0.05f);
            actor.Revive();
            // Revive clears only the death flag. The water multiplier survives, while ResetState
            // also clears the zone state.
            Assert.Equal((false, 0.6f), (actor.IsDead, actor.SpeedMultiplier));
            actor.ResetState();
            Assert.Equal((false, 1f), (actor.IsInWater, actor.SpeedMultiplier));
        }

        [Fact]
        public void SlowestZoneWinsWithoutMultiplying()
        {
            Level.Zone("Water", EchoZoneType.Water, Vector2.zero, new Vector2(2f, 2f));
            Level.Zone("Water", EchoZoneType.Water, Vector2.zero, new Vector2(2f, 2f));
            // Two identical water zones must give 0.6 rather than 0.36. The extra zone spans x 0.5
            // to 1.5 with its own enemy multiplier of 0.3.
            Engine.Set(Level.Zone("Slow water", EchoZoneType.Water, new Vector2(1f, 0f), new Vector2(1f, 2f)),
                ("waterEnemySpeedMultiplier", 0.3f));
            var actor = Level.Enemy(Vector2.zero).GetComponent<EchoZoneActor2D>();
            Run(0.1f);
            Assert.Equal(0.6f, actor.SpeedMultiplier);
            actor.GetComponent<Rigidbody2D>().position = new Vector2(0.8f, 0f);
            Run(0.1f);
            // At x 0.8 the enemy overlaps all three zones, and the lowest multiplier, 0.3, is
            // used.
            Assert.Equal(0.3f, actor.SpeedMultiplier);
        }

        [Fact]
        public void ZoneWithSeveralCollidersCountsItsEntersAndExits()
        {
            EchoZone2D water = Level.Zone("Water", EchoZoneType.Water, Vector2.zero, new Vector2(2f, 2f));
            // The object is disabled while the second box is added and re-enabled afterwards, so
            // the zone starts with both colliders.
            water.gameObject.SetActive(false);
            BoxCollider2D second = water.gameObject.AddComponent<BoxCollider2D>();
            (second.size, second.offset, second.isTrigger) = (new Vector2(2f, 2f), new Vector2(1.5f, 0f), true);
            water.gameObject.SetActive(true);
            var actor = Level.Enemy(new Vector2(-1.5f, 0f)).GetComponent<EchoZoneActor2D>();
            var body = actor.GetComponent<Rigidbody2D>();
            // The boxes cover x -1 to 1 and 0.5 to 2.5. At x 1 the enemy is inside both and at 2
            // only inside the second, so leaving one collider must not end the water state. The
            // state clears only at x 3.
            foreach ((float x, bool inWater) in new[] { (0f, true), (1f, true), (2f, true), (3f, false) })
            {
                body.position = new Vector2(x, 0f);
                Run(0.05f);
                Assert.Equal(inWater, actor.IsInWater);
            }
        }

        [Fact]
        public void WideZoneShieldsThePlayerFromLavaAndEnemiesAndPulsesOnEntry()
        {
            Level.Zone("Wide", EchoZoneType.Wide, Vector2.zero, new Vector2(30f, 10f));
            Level.Zone("Lava", EchoZoneType.Lava, new Vector2(1f, 0f), new Vector2(1f, 1f));
            var actor = Level.Player(Vector2.zero).GetComponent<EchoZoneActor2D>();
            Run(0.05f);
            // Entering the wide zone fires a 96-ray pulse on top of the 72-ray enable pulse.
            Assert.Equal(72 + 96, ActiveRays);
            Level.Enemy(new Vector2(3f, 0f)).GetComponent<EchoEnemyChaser2D>().AlertNow();
            Run(1.5f, Key.D);
            // Inside the wide zone the player crosses the lava at x 0.5 to 1.5 and meets the
            // alerted enemy starting at x 3, and is still alive.
            Assert.False(actor.IsDead);
            Assert.True(actor.IsInWideZone);
        }

        [Fact]
        public void EnemyTouchingThePlayerKillsHimByCollisionOrTrigger()
        {
            // The enemy's box collider is tried both as a solid collider and as a trigger, and
            // contact must kill in both modes.
            foreach (bool trigger in new[] { false, true })
            {
                Engine.Reset();
                var actor = Level.Player(Vector2.zero).GetComponent<EchoZoneActor2D>();
                Level.Enemy(new Vector2(2f, 0f), go => go.GetComponent<BoxCollider2D>().isTrigger = trigger)
                    .GetComponent<EchoEnemyChaser2D>().AlertNow();
                Assert.True(RunUntil(() => actor.IsDead, 1f));
            }
        }

        [Fact]
        public void AlertedEnemyChasesAtItsSpeedTimesTheZoneSpeed()
        {
            Level.Zone("Water", EchoZoneType.Water, new Vector2(0f, -10f), new Vector2(10f, 6f));
            Tagged(Vector2.zero);
            var chaser = Level.Enemy(new Vector2(0f, -6f)).GetComponent<EchoEnemyChaser2D>();
            Run(0.5f);
            // An enemy that has not been alerted stays at -6 despite having a target.
            Assert.Equal(-6f, chaser.transform.position.y);
            chaser.AlertNow();
            Run(1f);
            // One second at 3.8 moves the chaser from -6 to -2.2.
            Assert.Equal(-6f + 3.8f, chaser.transform.position.y, 0.01f);

            chaser.ResetChase();
            chaser.GetComponent<Rigidbody2D>().position = new Vector2(0f, -10f);
            Run(0.1f);
            chaser.AlertNow();
            Run(1f);
            // The water covers y -13 to -7, and the chaser still ends inside it at -7.72, so the
            // whole second runs at 3.8 × 0.6 = 2.28.
            Assert.Equal(-10f + 3.8f * 0.6f, chaser.transform.position.y, 0.01f);
        }

        [Fact]
        public void DeadEnemyDoesNotChaseAndResumesAfterRevive()
        {
            Tagged(Vector2.zero);
            var chaser = Level.Enemy(new Vector2(0f, -6f)).GetComponent<EchoEnemyChaser2D>();
            var actor = chaser.GetComponent<EchoZoneActor2D>();
            chaser.AlertNow();
            actor.Kill();
            Run(0.5f);
            Assert.Equal(-6f, chaser.transform.position.y);
            actor.Revive();
            Run(0.5f);
            // After Revive the alerted chaser resumes, and half a second at 3.8 gives 1.9.
            Assert.Equal(-6f + 1.9f, chaser.transform.position.y, 0.01f);
        }

        [Fact]
        public void EnemyStepsPulseOnlyOnceAlerted()
        {
            Tagged(Vector2.zero);
            var chaser = Level.Enemy(new Vector2(0f, -6f)).GetComponent<EchoEnemyChaser2D>();
            var body = chaser.GetComponent<Rigidbody2D>();
            // Thirty frames of movement, 3 units in all, while the enemy is not alerted.
            for (int frame = 0; frame < 30; frame++)
            {
                body.position += new Vector2(0.1f, 0f);
                Run(1f / 60f);
            }

            // None of that movement produced rays, because an enemy that is not alerted emits no
            // pulses.
            Assert.Equal(0, ActiveRays);
            chaser.AlertNow();
            Run(1f / 60f);
            Assert.Equal(18, ActiveRays);
            Run(1f);
            // One pulse right after the alert and four more during the following second give 18 ×
            // 5 = 90 rays.
            Assert.Equal(18 * (1 + 4), ActiveRays);
        }

        [Fact]
        public void ControlsShuffleThenComeBackAndTheKeyImagesFollow()
        {
            // Fixing both delays at 1 second and the return chance at 1 makes the controls change
            // at 1 second and return to normal at the next change.
            GameObject player = Level.Player(Vector2.zero, go => Engine.Set(go.GetComponent<RandomControlShuffle2D>(),
                ("minimumChangeDelay", 1f), ("maximumChangeDelay", 1f), ("returnToNormalChance", 1f)));
            var movement = player.GetComponent<PlayerMovement2D>();
            var shuffle = player.GetComponent<RandomControlShuffle2D>();
            Image[] images = Object.FindObjectsOfType<Image>(true);
            Run(1.05f);
            Assert.False(shuffle.ControlsAreNormal);
            KeyCode[] keys = { movement.MoveUpKey, movement.MoveDownKey, movement.MoveLeftKey, movement.MoveRightKey };
            // The key images show the new bindings in up, down, left, right order, named after
            // their KeyCode.
            Assert.Equal(keys.Select(k => k.ToString()), images.Select(i => i.sprite.name));

            // The shuffled KeyCode name is converted to the matching Input System Key so that the
            // new right binding can be held.
            Key right = System.Enum.Parse<Key>(movement.MoveRightKey.ToString());
            Run(0.5f, right);
            Assert.True(player.transform.position.x > 1f);
            // The held key's image is tinted to 221/255 red and scaled above 1.05, while the up
            // image stays at scale 1.
            Assert.Equal((221f / 255f, true), (images[3].color.r, images[3].transform.localScale.x > 1.05f));
            Assert.Equal(1f, images[0].transform.localScale.x);

            Run(0.5f);
            // About 2.05 seconds have passed, so the second change has happened and, with chance
            // 1, the normal layout is back.
            Assert.True(shuffle.ControlsAreNormal);
            Run(1f);
            shuffle.enabled = false;
            // After another second the default W, S, A, D bindings are still in place.
            Assert.Equal((KeyCode.W, KeyCode.S, KeyCode.A, KeyCode.D),
                (movement.MoveUpKey, movement.MoveDownKey, movement.MoveLeftKey, movement.MoveRightKey));
        }

        [Fact]
        public void ShuffleNeverRepeatsTheMappingItReplaces()
        {
            GameObject player = Level.Player(Vector2.zero);
            var movement = player.GetComponent<PlayerMovement2D>();
            // The starting mapping is the default WSAD, and every shuffle must differ from the
            // mapping just before it.
            string previous = "WSAD";
            for (int i = 0; i < 50; i++)
            {
                player.GetComponent<RandomControlShuffle2D>().ShuffleNow();
                string mapping = $"{movement.MoveUpKey}{movement.MoveDownKey}{movement.MoveLeftKey}{movement.MoveRightKey}";
                Assert.NotEqual(previous, mapping);
                previous = mapping;
            }
        }

        [Fact]
        public void RestartPutsThePlayerAndEnemiesBackAfterTheDelay()
        {
            Level.Zone("Lava", EchoZoneType.Lava, new Vector2(1f, 0f), new Vector2(1f, 1f));
            GameObject player = Level.Player(Vector2.zero);
            var chaser = Level.Enemy(new Vector2(-4f, -4f)).GetComponent<EchoEnemyChaser2D>();
            EchoLevelRestart2D restart = Level.Restart();
            var actor = player.GetComponent<EchoZoneActor2D>();
            Assert.True(RunUntil(() => actor.IsDead, 1f, Key.D));
            Vector2 deathPlace = player.transform.position;
            Run(0.3f);
            // Three tenths of a second after death the player is still dead at the death spot, and
            // the chaser is expected to be alerted.
            Assert.Equal((deathPlace, true), ((Vector2)player.transform.position, actor.IsDead));
            Assert.True(chaser.IsAlerted);

            // The restart must happen within the next tenth of a second and put the player at the
            // origin and the chaser at (-4, -4) with its alert cleared.
            Assert.True(RunUntil(() => !actor.IsDead, 0.1f));
            Assert.Equal((Vector2.zero, new Vector2(-4f, -4f), false),
                ((Vector2)player.transform.position, (Vector2)chaser.transform.position, chaser.IsAlerted));
            // The restart panel animation is expected to be logged within the next 0.6 seconds.
            Assert.Contains("[animator] Restart Panel: restartPanel", ConsoleOf(() => Run(0.6f)));

            player.GetComponent<Rigidbody2D>().position = new Vector2(-2f, 2f);
            chaser.AlertNow();
            Run(0.2f);
            // RestartImmediately resets positions and the alert without waiting for any delay or
            // death.
            restart.RestartImmediately();
            Assert.Equal((Vector2.zero, new Vector2(-4f, -4f), false),
                ((Vector2)player.transform.position, (Vector2)chaser.transform.position, chaser.IsAlerted));
        }

        [Fact]
        public void EnteringAWideZoneWithAnEndLevelLoadsTheNextLevelAfterTheDelay()
        {
            // The wide zone spans x 1 to 3, and the object given to its EL field carries an
            // EndLevel component.
            EchoZone2D wide = Level.Zone("Wide", EchoZoneType.Wide, new Vector2(2f, 0f), new Vector2(2f, 2f));
            wide.EL = Engine.Load("End Level", Vector2.zero, go => go.AddComponent<EndLevel>()).GetComponent<EndLevel>();
            var actor = Level.Player(Vector2.zero).GetComponent<EchoZoneActor2D>();
            Assert.True(RunUntil(() => actor.IsInWideZone, 1f, Key.D));
            Run(0.9f);
            Assert.Equal(0, SceneManager.GetActiveScene().buildIndex);
            Run(0.2f);
            // The next build index loads between 0.9 and 1.1 seconds after the player enters the
            // zone.
            Assert.Equal(1, SceneManager.GetActiveScene().buildIndex);
        }
    }
}
