/*
 * Marks a trigger area that changes the echo rays and actors inside it. Its type sets ray colour
 * and width, whether the player dies, and the water speed multiplier. Rays look zones up through
 * GetHighestPriorityZone at sample points, while actors are told on trigger enter and exit. A
 * player entering a wide zone also calls NextLevelWait on EL when EL is set.
 */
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
        /// Shared buffer for overlap queries; if more than 16 colliders overlap a point, the extra
        /// ones are not seen.
        /// </summary>
        private static readonly Collider2D[] QueryResults = new Collider2D[16];

        public int Priority => priority;
        public bool IsWide => zoneType == EchoZoneType.Wide;
        public bool IsWater => zoneType == EchoZoneType.Water;
        /// <summary>
        /// Only the wide zone keeps the incoming ray colour, and only it widens rays, by at least
        /// 1x.
        /// </summary>
        public bool KeepsIncomingEchoColor => zoneType == EchoZoneType.Wide;
        public float EchoWidthMultiplier => zoneType == EchoZoneType.Wide
            ? Mathf.Max(1f, wideRayWidthMultiplier)
            : 1f;

        public Color EchoColor
        {
            get
            {
                // Any type not listed here falls back to customEchoColor.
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

        /// <summary>
        /// Forces the collider back to a trigger whenever values change in the editor, even if it
        /// was switched off after Reset.
        /// </summary>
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

        /// <summary>
        /// In water the multiplier is the same for every actor kind; actorKind does not change the
        /// result.
        /// </summary>
        public float GetSpeedMultiplier(EchoActorKind actorKind)
        {
            return zoneType == EchoZoneType.Water ? waterEnemySpeedMultiplier : 1f;
        }

        /// <summary>
        /// Returns null when no zone covers the point. On equal priority the first collider found
        /// wins, and a collider without its own EchoZone2D uses one found on a parent.
        /// </summary>
        public static EchoZone2D GetHighestPriorityZone(Vector2 point, LayerMask zoneMask)
        {
            // Triggers must be included because zones are forced to be triggers.
            var filter = new ContactFilter2D { useTriggers = true };
            filter.SetLayerMask(zoneMask);

            int count = Physics2D.OverlapPoint(point, filter, QueryResults);
            EchoZone2D best = null;

            for (int i = 0; i < count; i++)
            {
                Collider2D collider = QueryResults[i];
                if (collider == null) continue;
                EchoZone2D zone = collider.GetComponent<EchoZone2D>();
                if (zone == null) zone = collider.GetComponentInParent<EchoZone2D>();
                if (zone != null && (best == null || zone.Priority > best.Priority))
                {
                    best = zone;
                }
            }

            return best;
        }
    }
}
