/*
 * Moves an enemy straight toward the player during physics steps once it has been alerted, either
 * by hearing an echo as an ISoundListener2D or by a direct call. Speed is chaseSpeed times the
 * speed multiplier of an optional EchoZoneActor2D, and movement stops while that actor is dead.
 * Clearing the alert zeroes the body's velocity.
 */
using UnityEngine;

namespace DarkEcho
{
    [RequireComponent(typeof(Rigidbody2D))]
    public sealed class EchoEnemyChaser2D : MonoBehaviour, ISoundListener2D
    {
        [Tooltip("Set this a little lower than the player's normal Move Speed.")]
        [SerializeField, Min(0f)] private float chaseSpeed = 3.8f;
        [SerializeField] private Transform player;
        [SerializeField] private bool findPlayerByTag = true;
        [SerializeField] private bool alerted;

        private Rigidbody2D _body;
        private EchoZoneActor2D _zoneActor;

        public bool IsAlerted => alerted;

        private void Awake()
        {
            _body = GetComponent<Rigidbody2D>();
            _zoneActor = GetComponent<EchoZoneActor2D>();
            if (player == null && findPlayerByTag)
            {
                GameObject playerObject = GameObject.FindGameObjectWithTag("Player");
                if (playerObject != null)
                {
                    player = playerObject.transform;
                }
            }
        }

        private void FixedUpdate()
        {
            if (!alerted || player == null)
            {
                return;
            }

            if (_zoneActor != null && _zoneActor.IsDead)
            {
                return;
            }

            // When the enemy sits exactly on the player, the normalized zero vector stays zero and
            // the enemy holds still.
            Vector2 direction = ((Vector2)player.position - _body.position).normalized;
            float speedMultiplier =
                _zoneActor != null ? _zoneActor.SpeedMultiplier : 1f;
            Vector2 velocity = direction * chaseSpeed * speedMultiplier;
            _body.MovePosition(_body.position + velocity * Time.fixedDeltaTime);
        }

        public void HearEcho(Vector2 hitPoint)
        {
            // The hit point is ignored, so any echo that reaches this listener alerts it.
            SetAlerted(true);
        }

        public void AlertNow()
        {
            SetAlerted(true);
        }

        public void SetAlerted(bool value)
        {
            alerted = value;
            // The null check covers calls made before Awake has cached the body.
            if (!value && _body != null)
            {
                _body.linearVelocity = Vector2.zero;
                _body.angularVelocity = 0f;
            }
        }

        public void ResetChase()
        {
            SetAlerted(false);
        }
    }
}
