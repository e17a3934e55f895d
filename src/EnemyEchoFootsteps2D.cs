/*
 * Turns an alerted enemy's movement into quiet echo pulses. Each frame it measures how far the
 * body or transform moved, adds that to an accumulator, and emits one scaled pulse through
 * EchoEmitter2D per stepDistance covered, raising StepPerformed each time. Dropping out of the
 * alert state clears the accumulator, and entering it can emit one pulse straight away.
 */
using System;
using UnityEngine;

namespace DarkEcho
{
    /// <summary>
    /// Делает врага светящимся пятном: ритмичные тихие шаги,
    /// но без резкого импульса сразу после появления.
    /// </summary>
    [RequireComponent(typeof(EchoEnemyChaser2D))]
    [RequireComponent(typeof(EchoEmitter2D))]
    public sealed class EnemyEchoFootsteps2D : MonoBehaviour
    {
        [Tooltip("Distance travelled between enemy pulses.")]
        [Min(0.05f)]
        [SerializeField] private float stepDistance = 0.8f;
        [Tooltip("Enemy pulse distance relative to the normal player pulse.")]
        [Range(0.01f, 1f)]
        [SerializeField] private float distanceScale = 0.18f;
        [Tooltip("Enemy ray count relative to the normal player pulse.")]
        [Range(0.01f, 1f)]
        [SerializeField] private float rayCountScale = 0.25f;
        [Min(0f)]
        [SerializeField] private float minimumSpeed = 0.05f;
        [Min(0.1f)]
        [SerializeField] private float teleportThreshold = 5f;
        [SerializeField] private bool emitImmediatelyOnAlert = true;

        private EchoEnemyChaser2D _chaser;
        private EchoEmitter2D _emitter;
        private Rigidbody2D _body;
        private Vector2 _lastPosition;
        private float _travelAccumulator;
        private bool _wasAlerted;

        public event Action<Vector2> StepPerformed;

        private void Awake()
        {
            _chaser = GetComponent<EchoEnemyChaser2D>();
            _emitter = GetComponent<EchoEmitter2D>();
            _body = GetComponent<Rigidbody2D>();
        }

        private void OnEnable()
        {
            _lastPosition = CurrentPosition;
            _travelAccumulator = 0f;
            // Being enabled while already alerted counts as the transition having happened, so no
            // alert pulse is emitted.
            _wasAlerted = _chaser != null && _chaser.IsAlerted;
        }

        private void Update()
        {
            if (_chaser == null || _emitter == null)
            {
                return;
            }

            Vector2 position = CurrentPosition;
            Vector2 delta = position - _lastPosition;
            float distance = delta.magnitude;
            // The last position updates every frame, even while not alerted, so movement made
            // while calm is never counted later.
            _lastPosition = position;

            if (!_chaser.IsAlerted)
            {
                _travelAccumulator = 0f;
                _wasAlerted = false;
                return;
            }

            if (!_wasAlerted)
            {
                // The transition happens exactly once when the enemy sees
                // the player. There is deliberately no periodic alert pulse,
                // so hiding in a room or corridor does not produce spam.
                _wasAlerted = true;
                _travelAccumulator = 0f;
                if (emitImmediatelyOnAlert)
                {
                    Emit(position);
                }
            }

            // A jump of teleportThreshold or more in one frame is treated as a teleport and clears
            // progress instead of emitting many steps.
            if (distance >= teleportThreshold)
            {
                _travelAccumulator = 0f;
                return;
            }

            float speed = Time.deltaTime > 0f ? distance / Time.deltaTime : 0f;
            // Distance moved below minimumSpeed is dropped, not stored, so small jitter never adds
            // up to a step.
            if (speed < minimumSpeed)
            {
                return;
            }

            _travelAccumulator += distance;
            // Emits one pulse per full step covered and keeps the remainder. With stepDistance
            // 0.8, 0.5 already stored and 1.2 moved, two pulses fire and 0.1 carries over.
            while (_travelAccumulator >= stepDistance)
            {
                _travelAccumulator -= stepDistance;
                Emit(position);
            }
        }

        private void Emit(Vector2 position)
        {
            _emitter.EmitScaledPulse(position, distanceScale, rayCountScale);
            StepPerformed?.Invoke(position);
        }

        private Vector2 CurrentPosition
        {
            get
            {
                // The Rigidbody2D position is preferred when present, so the reading matches the
                // physics position.
                return _body != null ? _body.position : (Vector2)transform.position;
            }
        }
    }
}
