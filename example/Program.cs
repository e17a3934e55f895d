/*
 * Builds the level, prints every box collider (inactive ones included), then reads command lines
 * until input ends. Each valid line holds its keys, runs that many 1/60 s frames through
 * Engine.Frame and prints one status line. An invalid line prints an error and changes nothing.
 */
using System;
using System.Linq;
using DarkEcho;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace EchoExample
{
    /// <summary>
    /// Loads the level, then reads lines of "KEYS FRAMES" (Key names joined by '+', or '-' for none;
    /// FRAMES of 1/60 s, 1 when left out), runs those frames with the keys held and prints the state.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            Level.Build();
            foreach (BoxCollider2D box in Object.FindObjectsOfType<BoxCollider2D>(true))
            {
                Console.WriteLine($"{box.name} at {(Vector2)box.transform.position} size {box.size}");
            }

            GameObject player = GameObject.FindGameObjectWithTag("Player");
            // Level builds one enemy; if there were none, indexing [0] would throw.
            EchoEnemyChaser2D enemy = Object.FindObjectsOfType<EchoEnemyChaser2D>(true)[0];
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // "d+leftshift 30" gives keys [D, LeftShift] and 30 frames. One part keeps frames
                // at 1, and "- 0" releases every key and prints the status without running a
                // frame. Empty lines and lines of three or more parts are refused.
                string[] parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                Key[] keys = parts.Length is 1 or 2 ? ReadKeys(parts[0]) : null;
                int frames = 1;
                if (keys == null || (parts.Length == 2 && (!int.TryParse(parts[1], out frames) || frames < 0)))
                {
                    Console.WriteLine($"cannot read \"{line}\": expected KEYS FRAMES, such as d+leftshift 30");
                    continue;
                }

                Keyboard.current.Hold(keys);
                for (int i = 0; i < frames; i++)
                {
                    Engine.Frame(1f / 60f);
                }

                Console.WriteLine(Status(player, enemy));
            }
        }

        /// <summary>
        /// "-" means no keys. Otherwise the names split on '+' are parsed ignoring case. IsDefined
        /// is needed because Enum.TryParse also accepts a number such as "99". Any bad name,
        /// including the empty one in "a++d", makes the whole result null.
        /// </summary>
        private static Key[] ReadKeys(string text)
        {
            string[] names = text == "-" ? new string[0] : text.Split('+');
            var keys = new Key[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                if (!Enum.TryParse(names[i], true, out keys[i]) || !Enum.IsDefined(keys[i]))
                {
                    return null;
                }
            }

            return keys;
        }

        /// <summary>
        /// Rays are counted per start colour, so three enabled lines of colour (1, 0.5, 0) give
        /// "FF8000:3".
        /// </summary>
        private static string Status(GameObject player, EchoEnemyChaser2D enemy)
        {
            PlayerMovement2D movement = player.GetComponent<PlayerMovement2D>();
            string rays = string.Join(" ", Object.FindObjectsOfType<LineRenderer>(false).Where(l => l.enabled)
                .GroupBy(l => $"{Hex(l.startColor.r)}{Hex(l.startColor.g)}{Hex(l.startColor.b)}")
                .OrderBy(g => g.Key).Select(g => $"{g.Key}:{g.Count()}"));
            return $"t={Time.time:F2} scene {SceneManager.GetActiveScene().buildIndex}"
                + $" | player {(Vector2)player.transform.position}{(player.GetComponent<EchoZoneActor2D>().IsDead ? " dead" : "")}"
                + $" | enemy {(Vector2)enemy.transform.position}{(enemy.IsAlerted ? " alerted" : " calm")}"
                + $" | rays {(rays.Length > 0 ? rays : "none")}"
                + $" | footprints {Object.FindObjectsOfType<SpriteRenderer>(false).Count(r => r.enabled)}"
                + $" | up {movement.MoveUpKey} down {movement.MoveDownKey} left {movement.MoveLeftKey} right {movement.MoveRightKey}"
                + $" | persistent {(player.GetComponent<EchoEmitter2D>().PersistentEchoActive ? "on" : "off")}";
        }

        /// <summary>
        /// For 0.5 the product is 127.5, which Math.Round rounds to the even 128, written "80".
        /// </summary>
        private static string Hex(float channel) => ((int)Math.Round(channel * 255f)).ToString("X2");
    }
}
