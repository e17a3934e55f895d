using UnityEngine;

namespace DarkEcho
{
    [RequireComponent(typeof(Collider2D))]
    public sealed class EchoZone2D : MonoBehaviour
    {
        [Tooltip("Used when several zones overlap. Higher priority wins visually.")]
        [SerializeField] private int priority;
        [SerializeField] private EchoZoneType zoneType = EchoZoneType.Lava;
        [SerializeField] private Color customEchoColor = Color.yellow;
        [Range(0.05f, 1f)]
        [Tooltip("0.6 means that both the player and enemies move 40% slower in water.")]
        [SerializeField] private float waterEnemySpeedMultiplier = 0.6f;

        [Header("Wide zone")]
        [Min(1f)]
        [SerializeField] private float wideRayWidthMultiplier = 4f;
        [SerializeField] private string playerEnterMessage = "Игрок вошёл в зону широких лучей!";
        public EndLevel EL;

        /// <summary>
        /// Shared buffer: a point inside more than 16 zone colliders only considers the first 16
        /// returned.
        /// </summary>
        private static readonly Collider2D[] QueryResults = new Collider2D[16];

        public int Priority => priority;
        public bool IsWide => zoneType == EchoZoneType.Wide;
        public bool IsWater => zoneType == EchoZoneType.Water;
        public bool KeepsIncomingEchoColor => zoneType == EchoZoneType.Wide;
        public float EchoWidthMultiplier => zoneType == EchoZoneType.Wide
            ? Mathf.Max(1f, wideRayWidthMultiplier)
            : 1f;

        public Color EchoColor
        {
            get
            {
                return zoneType switch
                {
                    EchoZoneType.Normal => Color.white,
                    EchoZoneType.Lava => new Color(1f, 0.05f, 0.05f),
                    EchoZoneType.Water => new Color(0.05f, 0.45f, 1f),
                    EchoZoneType.Wide => Color.white,
                    _ => customEchoColor
                };
            }
        }

        private void Reset()
        {
            // A zone is a volumetric pass-through rule; it should not block
            // movement by itself or participate in physics-based pushback.
            GetComponent<Collider2D>().isTrigger = true;
        }

        private void OnValidate()
        {
            Collider2D zoneCollider = GetComponent<Collider2D>();
            if (zoneCollider != null)
            {
                zoneCollider.isTrigger = true;
            }
        }

        private void OnTriggerEnter2D(Collider2D other)
        {
            var actor = other.GetComponentInParent<EchoZoneActor2D>();
            if (actor != null)
            {
                actor.EnterZone(this);

                if (zoneType == EchoZoneType.Wide
                    && actor.ActorKind == EchoActorKind.Player
                    && EL != null)
                {
                    EL.NextLevelWait();
                }
            }
        }

        private void OnTriggerExit2D(Collider2D other)
        {
            var actor = other.GetComponentInParent<EchoZoneActor2D>();
            if (actor != null)
            {
                actor.ExitZone(this);
            }
        }

        public bool Kills(EchoZoneActor2D actor)
        {
            return zoneType == EchoZoneType.Lava && actor.ActorKind == EchoActorKind.Player;
        }

        public float GetSpeedMultiplier(EchoActorKind actorKind)
        {
            // The same water multiplier applies to every actor kind; the kind argument does not
            // change the result.
            return zoneType == EchoZoneType.Water ? waterEnemySpeedMultiplier : 1f;
        }

        public static EchoZone2D GetHighestPriorityZone(Vector2 point, LayerMask zoneMask)
        {
            var filter = new ContactFilter2D { useTriggers = true };
            filter.SetLayerMask(zoneMask);

            int count = Physics2D.OverlapPoint(point, filter, QueryResults);
            EchoZone2D best = null;

            for (int i = 0; i < count; i++)
            {
                Collider2D collider = QueryResults[i];
                if (collider == null) continue;
                EchoZone2D zone = collider.GetComponent<EchoZone2D>();
                // The collider may sit on a child object of the zone.
                if (zone == null) zone = collider.GetComponentInParent<EchoZone2D>();
                // Strictly greater, so among zones of equal priority the first one returned wins.
                if (zone != null && (best == null || zone.Priority > best.Priority))
                {
                    best = zone;
                }
            }

            return best;
        }
    }

    public sealed class EchoZoneActor2D : MonoBehaviour
    {
        [SerializeField] private EchoActorKind actorKind;
        [SerializeField] private UnityEngine.Events.UnityEvent onDied;

        public event System.Action<EchoZoneActor2D> Died;

        private EchoEmitter2D _deathEmitter;

        public EchoActorKind ActorKind => actorKind;
        public bool IsDead { get; private set; }
        public float SpeedMultiplier { get; private set; } = 1f;
        public bool IsInWater
        {
            get
            {
                foreach (EchoZone2D zone in _zones.Keys)
                {
                    if (zone != null && zone.IsWater) return true;
                }
                return false;
            }
        }
        public bool IsInWideZone
        {
            get
            {
                foreach (EchoZone2D zone in _zones.Keys)
                {
                    if (zone != null && zone.IsWide) return true;
                }
                return false;
            }
        }
        private readonly System.Collections.Generic.Dictionary<EchoZone2D, int> _zones =
            new System.Collections.Generic.Dictionary<EchoZone2D, int>();

        private void Awake()
        {
            _deathEmitter = GetComponent<EchoEmitter2D>();
        }

        public void EnterZone(EchoZone2D zone)
        {
            if (zone == null) return;
            // Checked before the count changes, so only the first overlapping collider of a wide
            // zone triggers the pulse.
            bool isNewWideZone = actorKind == EchoActorKind.Player
                && zone.IsWide
                && !_zones.ContainsKey(zone);
            // Counted per zone, because a zone made of several colliders sends one enter and one
            // exit per collider.
            if (_zones.TryGetValue(zone, out int references))
            {
                _zones[zone] = references + 1;
            }
            else
            {
                _zones.Add(zone, 1);
            }

            RecalculateEffects();

            if (isNewWideZone && _deathEmitter != null)
            {
                _deathEmitter.EmitWidePulse(transform.position);
            }

            // Lava kills only after the zone is registered, so Kill sees this zone when it checks
            // for wide-zone cover.
            if (zone.Kills(this))
            {
                Kill();
            }
        }

        public void ExitZone(EchoZone2D zone)
        {
            // An exit without a matching enter is ignored, so the count never goes negative.
            if (zone == null || !_zones.TryGetValue(zone, out int references)) return;
            if (references <= 1)
            {
                _zones.Remove(zone);
            }
            else
            {
                _zones[zone] = references - 1;
            }
            RecalculateEffects();
        }

        public void Kill()
        {
            if (IsDead)
            {
                return;
            }

            // Inside a wide zone the player cannot die from lava or enemies, and IsDead stays
            // false.
            if (actorKind == EchoActorKind.Player && IsInWideZone)
            {
                // The player's own broad echo acts as a sonar shield.
                return;
            }

            IsDead = true;
            if (actorKind == EchoActorKind.Player && _deathEmitter != null)
            {
                _deathEmitter.EmitDeathPulse(transform.position);
            }

            Died?.Invoke(this);
            onDied?.Invoke();
        }

        public void Revive()
        {
            IsDead = false;
            RecalculateEffects();
        }

        public void ResetState()
        {
            _zones.Clear();
            IsDead = false;
            SpeedMultiplier = 1f;
        }

        private void OnCollisionEnter2D(Collision2D collision)
        {
            TryKillPlayerByEnemy(collision.collider);
        }

        private void OnTriggerEnter2D(Collider2D other)
        {
            // Enemies are often configured as kinematic triggers, so trigger
            // contacts must end the run as well as collisions.
            TryKillPlayerByEnemy(other);
        }

        private void TryKillPlayerByEnemy(Collider2D other)
        {
            if (IsDead || actorKind != EchoActorKind.Player || other == null)
            {
                return;
            }

            EchoZoneActor2D otherActor = other.GetComponentInParent<EchoZoneActor2D>();
            if (otherActor != null
                && otherActor != this
                && otherActor.ActorKind == EchoActorKind.Enemy)
            {
                Kill();
            }
        }

        /// <summary>
        /// The slowest zone wins; overlapping zones do not multiply, so two 0.6 waters still give
        /// 0.6.
        /// </summary>
        private void RecalculateEffects()
        {
            float minimumSpeed = 1f;
            foreach (EchoZone2D zone in _zones.Keys)
            {
                if (zone != null)
                {
                    minimumSpeed = Mathf.Min(minimumSpeed, zone.GetSpeedMultiplier(actorKind));
                }
            }

            SpeedMultiplier = minimumSpeed;
        }

        /// <summary>
        /// Disabling drops all zone memberships, since exit triggers are not received while
        /// disabled.
        /// </summary>
        private void OnDisable()
        {
            _zones.Clear();
            IsDead = false;
            SpeedMultiplier = 1f;
        }
    }
}
