/*
 * Records where the player and every chaser enemy start, and puts them back there when the
 * player's EchoZoneActor2D dies or a restart is requested. Awake resolves the player from its
 * fields or the Player tag. Start captures the start poses, subscribes to Died and marks the
 * component ready, and restarts are ignored before that point. A pending flag blocks overlapping
 * restarts until a restore finishes, after an optional real-time delay. A restore moves bodies,
 * clears velocities and resets actor and chase state.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace DarkEcho
{
    /// <summary>
    /// With this order, its Awake and Start run before those of scripts at the default order, so
    /// the start poses are captured first.
    /// </summary>
    [DefaultExecutionOrder(-1000)]
    public sealed class EchoLevelRestart2D : MonoBehaviour
    {
        [Header("Player")]
        [SerializeField] private EchoZoneActor2D playerActor;
        [SerializeField] private Transform playerTransform;
        [SerializeField] private bool findPlayerByTag = true;

        [Header("Restart")]
        [SerializeField, Min(0f)] private float restartDelay = 0.35f;

        private readonly List<EnemyStartState> _enemyStartStates = new List<EnemyStartState>();
        private Rigidbody2D _playerBody;
        private Vector3 _playerStartPosition;
        private Quaternion _playerStartRotation;
        private bool _restartPending;
        private bool _isReady;
        public Transform _playerTransform;

        public Animator animPanelRestart;

        private void Awake()
        {
            ResolvePlayer();
        }

        private void Start()
        {
            if (playerActor == null)
            {
                Debug.LogWarning(
                    "EchoLevelRestart2D needs a player EchoZoneActor2D. " +
                    "Assign Player Actor or tag the player as Player.",
                    this);
                return;
            }

            if (playerTransform == null)
            {
                playerTransform = playerActor.transform;
            }

            _playerBody = playerTransform.GetComponent<Rigidbody2D>();
            _playerStartPosition = playerTransform.position;
            _playerStartRotation = playerTransform.rotation;
            // Captured once, so chasers that appear after Start are not restored.
            CaptureEnemyStartStates();
            playerActor.Died += OnPlayerDied;
            _isReady = true;
        }

        private void OnDestroy()
        {
            if (playerActor != null)
            {
                playerActor.Died -= OnPlayerDied;
            }
        }

        private void ResolvePlayer()
        {
            if (playerActor == null && playerTransform != null)
            {
                playerActor = playerTransform.GetComponent<EchoZoneActor2D>();
            }

            if (playerActor == null && findPlayerByTag)
            {
                GameObject playerObject = GameObject.FindGameObjectWithTag("Player");
                if (playerObject != null)
                {
                    playerTransform = playerObject.transform;
                    playerActor = playerObject.GetComponent<EchoZoneActor2D>();
                }
            }

            if (playerTransform == null && playerActor != null)
            {
                playerTransform = playerActor.transform;
            }
        }

        private void CaptureEnemyStartStates()
        {
            _enemyStartStates.Clear();
            // Passing true includes chasers on inactive objects.
            EchoEnemyChaser2D[] chasers =
                FindObjectsOfType<EchoEnemyChaser2D>(true);

            foreach (EchoEnemyChaser2D chaser in chasers)
            {
                // Skips the player itself if it also carries a chaser.
                if (chaser == null || chaser.transform == playerTransform)
                {
                    continue;
                }

                _enemyStartStates.Add(new EnemyStartState
                {
                    Chaser = chaser,
                    Actor = chaser.GetComponent<EchoZoneActor2D>(),
                    Body = chaser.GetComponent<Rigidbody2D>(),
                    Position = chaser.transform.position,
                    Rotation = chaser.transform.rotation
                });
            }
        }

        private void OnPlayerDied(EchoZoneActor2D deadPlayer)
        {
            RestartLevel();
        }

        public void RestartLevel()
        {
            // Scheduled before the guards, so every call starts the panel animation 0.85 s of
            // scaled time later, even when the restart itself is ignored.
            Invoke("AnimPanelRestart", 0.85f);

            if (!_isReady || _restartPending)
            {
                return;
            }

            _restartPending = true;
            // With a zero delay the restore happens in the same frame.
            if (restartDelay <= 0f)
            {
                RestoreStartState();
                return;
            }

            StartCoroutine(RestartAfterDelay());
        }

        public void AnimPanelRestart()
        {
            animPanelRestart.SetTrigger("restartPanel");
        }

        public void RestartImmediately()
        {
            if (!_isReady || _restartPending)
            {
                return;
            }

            _restartPending = true;
            RestoreStartState();
        }

        private IEnumerator RestartAfterDelay()
        {
            // Real time is used, so the wait still ends when timeScale is zero.
            yield return new WaitForSecondsRealtime(restartDelay);
            RestoreStartState();
        }

        private void RestoreStartState()
        {
            SetPosition(playerTransform, _playerBody,
                _playerStartPosition, _playerStartRotation);
            playerActor.ResetState();

            foreach (EnemyStartState state in _enemyStartStates)
            {
                if (state == null || state.Chaser == null)
                {
                    continue;
                }

                SetPosition(
                    state.Chaser.transform,
                    state.Body,
                    state.Position,
                    state.Rotation);
                // The actor is optional on an enemy, so its reset is skipped when the enemy has
                // none.
                state.Actor?.ResetState();
                state.Chaser.ResetChase();
            }

            // The flag is cleared only after every position has been restored, so new requests
            // stay blocked until then.
            _restartPending = false;
        }

        private static void SetPosition(
            Transform target,
            Rigidbody2D body,
            Vector3 position,
            Quaternion rotation)
        {
            if (target == null)
            {
                return;
            }

            if (body != null)
            {
                body.position = position;
                // Only the z angle is used, as a 2D body has a single rotation.
                body.rotation = rotation.eulerAngles.z;
                body.linearVelocity = Vector2.zero;
                body.angularVelocity = 0f;
            }
            else
            {
                // Objects without a body are placed through their transform directly.
                target.SetPositionAndRotation(position, rotation);
            }
        }

        /// <summary>
        /// Snapshot of one chaser, holding its components and the pose it had at Start.
        /// </summary>
        private sealed class EnemyStartState
        {
            public EchoEnemyChaser2D Chaser;
            public EchoZoneActor2D Actor;
            public Rigidbody2D Body;
            public Vector3 Position;
            public Quaternion Rotation;
        }
    }
}
