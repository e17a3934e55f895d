/*
 * Tracks which echo zones an actor is inside and derives its speed, water and wide state from
 * them. Each zone is counted: every EnterZone must be matched by an ExitZone before the zone stops
 * affecting the actor. Entering a zone may kill the actor. A player also dies on touching an
 * enemy, unless it stands in a wide zone. A death raises the C# event and then the inspector
 * event, and a player's death fires a pulse through an optional EchoEmitter2D on the same object.
 */
using UnityEngine;

namespace DarkEcho
{
    public sealed class EchoZoneActor2D : MonoBehaviour
    {
        [SerializeField] private EchoActorKind actorKind;
        [SerializeField] private UnityEngine.Events.UnityEvent onDied;

        public event System.Action<EchoZoneActor2D> Died;

        /// <summary>
        /// Optional emitter on the same object, fetched in Awake; when it is null, no wide or death
        /// pulses are emitted.
        /// </summary>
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
        /// <summary>
        /// Counts entries without a matching exit for each zone. A zone stays in the set until its
        /// count falls to zero, so two EnterZone calls and one ExitZone still leave it counted
        /// once.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<EchoZone2D, int> _zones =
            new System.Collections.Generic.Dictionary<EchoZone2D, int>();

        private void Awake()
        {
            _deathEmitter = GetComponent<EchoEmitter2D>();
        }

        public void EnterZone(EchoZone2D zone)
        {
            if (zone == null) return;
            // This is computed before the count changes, so a player's wide pulse fires only on
            // the first entry to a zone and not on repeat entries while its count is above zero.
            bool isNewWideZone = actorKind == EchoActorKind.Player
                && zone.IsWide
                && !_zones.ContainsKey(zone);
            if (_zones.TryGetValue(zone, out int references))
            {
                _zones[zone] = references + 1;
            }
            else
            {
                _zones.Add(zone, 1);
            }

            RecalculateEffects();

            // The zone is already counted at this point. So a player entering a wide zone that
            // also reports Kills is spared by the wide-zone rule in Kill.
            if (isNewWideZone && _deathEmitter != null)
            {
                _deathEmitter.EmitWidePulse(transform.position);
            }

            // The kill check runs on every entry, including repeat entries of a zone already
            // counted.
            if (zone.Kills(this))
            {
                Kill();
            }
        }

        public void ExitZone(EchoZone2D zone)
        {
            // An exit for a zone that was never entered, or was already fully exited, is ignored,
            // so a count can never drop below one.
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
            // This makes Died and onDied fire once per death, until Revive, ResetState or
            // OnDisable clears the flag.
            if (IsDead)
            {
                return;
            }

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

        /// <summary>
        /// Zone memberships are kept, so an actor revived inside a slowing zone stays slowed.
        /// </summary>
        public void Revive()
        {
            IsDead = false;
            RecalculateEffects();
        }

        /// <summary>
        /// Memberships are dropped without any ExitZone calls, and no events are raised.
        /// </summary>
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

            // Searching parents lets a collider on a child object of an enemy count as that enemy.
            EchoZoneActor2D otherActor = other.GetComponentInParent<EchoZoneActor2D>();
            if (otherActor != null
                && otherActor != this
                && otherActor.ActorKind == EchoActorKind.Enemy)
            {
                Kill();
            }
        }

        /// <summary>
        /// Speed is the lowest multiplier among the current zones, and never above 1. For example,
        /// zones giving 0.5 and 1.4 yield 0.5, a single zone giving 1.4 yields 1, and no zones
        /// yields 1.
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
        /// Disabling the object clears the same state that ResetState clears.
        /// </summary>
        private void OnDisable()
        {
            _zones.Clear();
            IsDead = false;
            SpeedMultiplier = 1f;
        }
    }
}
