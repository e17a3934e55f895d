/*
 * Builds one test scene: a walled room, three trigger zones, a player, an enemy and a restart
 * object. Each is made through Engine.Load, so its components are added and their fields filled
 * while the object is still inactive, and then it is switched on. The layer constants place walls,
 * zones and the enemy, and the masks built from them go to the emitters, so each mask sees only
 * what this class put on that layer. Build keeps the end object inactive until the rest of the
 * scene exists.
 */
using System;
using DarkEcho;
using UnityEngine;
using UnityEngine.UI;

namespace EchoExample
{
    /// <summary>
    /// The engine's part of a scene load: each object is created inactive, its components are added
    /// and their serialized fields filled, then it is activated.
    /// </summary>
    public static class Level
    {
        public const int WallLayer = 6;
        public const int ZoneLayer = 7;
        public const int EnemyLayer = 8;
        /// <summary>
        /// Each mask has one bit per layer: Walls is 1 &lt;&lt; 6 = 64, Zones is 1 &lt;&lt; 7 = 128
        /// and Listeners is 1 &lt;&lt; 8 = 256. Changing a layer constant moves both the objects
        /// and the masks that look for them.
        /// </summary>
        public static readonly LayerMask Walls = 1 << WallLayer;
        public static readonly LayerMask Zones = 1 << ZoneLayer;
        public static readonly LayerMask Listeners = 1 << EnemyLayer;

        /// <summary>A closed room inside x -10..10, y -5..5, with water, lava and a wide zone that ends the level.</summary>
        public static void Build()
        {
            Room();
            Zone("Water", EchoZoneType.Water, new Vector2(-3f, 0f), new Vector2(2f, 10f));
            Zone("Lava", EchoZoneType.Lava, new Vector2(3f, 3.5f), new Vector2(2f, 3f));
            // Zone returns the component so that its EL field can be pointed at the end object
            // below.
            EchoZone2D wide = Zone("Wide Zone", EchoZoneType.Wide, new Vector2(8.5f, 0f), new Vector2(3f, 10f));
            // The end object is created directly rather than through Engine.Load and kept
            // inactive. Its EndLevel therefore gets no Awake or OnEnable until the last step of
            // Build, after the player, enemy and restart object exist.
            var end = new GameObject("End Level");
            end.SetActive(false);
            wide.EL = end.AddComponent<EndLevel>();
            Player(new Vector2(-8f, 0f));
            Enemy(new Vector2(3f, -3f));
            Restart();
            end.SetActive(true);
        }

        /// <summary>
        /// The panel's Animator sits on its own object and is stored in the private
        /// animPanelRestart field. Engine.Set looks fields up by name, so a misspelt name throws
        /// MissingFieldException during the build.
        /// </summary>
        public static EchoLevelRestart2D Restart() =>
            Engine.Load("Level Restart", Vector2.zero, go =>
                Engine.Set(go.AddComponent<EchoLevelRestart2D>(), ("animPanelRestart", new GameObject("Restart Panel").AddComponent<Animator>())))
            .GetComponent<EchoLevelRestart2D>();

        /// <summary>
        /// Each wall is 0.5 thick and centred 0.25 beyond the room's edge, so its inner face lies
        /// on the edge; the left wall at -10.25 spans x -10.5..-10. The top and bottom walls are 21
        /// long and span -10.5..10.5, which closes the corners.
        /// </summary>
        public static void Room()
        {
            Wall(new Vector2(-10.25f, 0f), new Vector2(0.5f, 11f));
            Wall(new Vector2(10.25f, 0f), new Vector2(0.5f, 11f));
            Wall(new Vector2(0f, 5.25f), new Vector2(21f, 0.5f));
            Wall(new Vector2(0f, -5.25f), new Vector2(21f, 0.5f));
        }

        /// <summary>
        /// A solid box with no Rigidbody2D, which is the kind of box the physics treats as a wall
        /// that refuses moves.
        /// </summary>
        public static GameObject Wall(Vector2 centre, Vector2 size) =>
            Engine.Load("Wall", centre, go =>
            {
                go.layer = WallLayer;
                go.AddComponent<BoxCollider2D>().size = size;
            });

        /// <summary>
        /// Builds a trigger box. Water at (-3, 0) with size (2, 10) spans x -4..-2 over the full
        /// height -5..5, so the player starting at x -8 cannot walk around it.
        /// </summary>
        public static EchoZone2D Zone(string name, EchoZoneType type, Vector2 centre, Vector2 size) =>
            Engine.Load(name, centre, go =>
            {
                go.layer = ZoneLayer;
                BoxCollider2D box = go.AddComponent<BoxCollider2D>();
                box.size = size;
                box.isTrigger = true;
                Engine.Set(go.AddComponent<EchoZone2D>(), ("zoneType", type));
            }).GetComponent<EchoZone2D>();

        /// <summary>
        /// The "Player" tag is how Program finds this object. configure runs last inside the build
        /// callback, so it can add components or overwrite fields before activation and Awake.
        /// </summary>
        public static GameObject Player(Vector2 at, Action<GameObject> configure = null) =>
            Engine.Load("Player", at, go =>
            {
                go.tag = "Player";
                Actor(go, EchoActorKind.Player);
                go.AddComponent<PlayerMovement2D>();
                // Only the player's emitter gets listenerMask; its value of 256 matches the
                // enemy's layer.
                Engine.Set(go.AddComponent<EchoEmitter2D>(), ("wallMask", Walls), ("zoneMask", Zones), ("listenerMask", Listeners),
                    ("togglePersistentKey", KeyCode.P));
                go.AddComponent<EchoFootsteps2D>();
                go.AddComponent<FootprintEmitter2D>();
                Audio(go);
                var shuffle = go.AddComponent<RandomControlShuffle2D>();
                foreach (string slot in new[] { "up", "down", "left", "right" })
                {
                    // Each slot gets an Image on a new, unparented UI object and stores it in the
                    // field named, for example, "upImage".
                    Engine.Set(shuffle, (slot + "Image", new GameObject(slot + " key", typeof(RectTransform)).AddComponent<Image>()));
                }

                foreach (string key in new[] { "w", "a", "s", "d" })
                {
                    // Makes a fresh 1x1 sprite for each key, named by the upper-cased key and
                    // stored in fields such as "wSprite".
                    Sprite blank = Sprite.Create(new Texture2D(1, 1, TextureFormat.RGBA32, false), new Rect(0f, 0f, 1f, 1f), Vector2.one * 0.5f, 100f);
                    blank.name = key.ToUpperInvariant();
                    Engine.Set(shuffle, (key + "Sprite", blank));
                }

                configure?.Invoke(go);
            });

        public static GameObject Enemy(Vector2 at, Action<GameObject> configure = null) =>
            Engine.Load("Enemy", at, go =>
            {
                go.layer = EnemyLayer;
                Actor(go, EchoActorKind.Enemy);
                go.AddComponent<EchoEnemyChaser2D>();
                Engine.Set(go.AddComponent<EchoEmitter2D>(), ("wallMask", Walls), ("zoneMask", Zones));
                go.AddComponent<EnemyEchoFootsteps2D>();
                Audio(go);
                configure?.Invoke(go);
            });

        /// <summary>
        /// Shared by player and enemy. It adds a body and a 0.5 by 0.5 solid box, which the physics
        /// moves by MovePosition and stops at walls.
        /// </summary>
        private static void Actor(GameObject go, EchoActorKind kind)
        {
            go.AddComponent<Rigidbody2D>();
            go.AddComponent<BoxCollider2D>().size = new Vector2(0.5f, 0.5f);
            Engine.Set(go.AddComponent<EchoZoneActor2D>(), ("actorKind", kind));
        }

        private static void Audio(GameObject go)
        {
            go.AddComponent<AudioSource>();
            Engine.Set(go.AddComponent<SurfaceFootstepAudio2D>(),
                ("normalFloorClip", new AudioClip { name = "floor" }),
                ("waterClip", new AudioClip { name = "water" }));
        }
    }
}
