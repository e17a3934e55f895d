/*
 * Turns the distance the player travels into footstep echoes. Each frame it measures the movement
 * since the last frame, drops jumps of teleportThreshold or more and speeds below minimumSpeed,
 * and adds the rest to an accumulator. Every full step length in the accumulator emits a pulse
 * through the sibling EchoEmitter2D and raises StepPerformed. Quiet walking, read from
 * PlayerMovement2D when that component is present, lengthens the step and makes the pulses quiet.
 */
using System;
using UnityEngine;

namespace DarkEcho
{
    [RequireComponent(typeof(EchoEmitter2D))]
    public sealed class EchoFootsteps2D : MonoBehaviour
    {
        [Tooltip("How far the player travels between sound pulses.")]
        [SerializeField, Min(0.01f)] private float stepDistance = 1.15f;

        [Tooltip("Movement slower than this does not create a step.")]
        [SerializeField, Min(0f)] private float minimumSpeed = 0.15f;
        [Tooltip("A larger one-frame displacement is treated as a teleport.")]
        [SerializeField, Min(0.1f)] private float teleportThreshold = 5f;
        [SerializeField] private bool emitFirstPulse = true;

        [Header("Quiet step")]
        [SerializeField] private KeyCode quietKey = KeyCode.RightShift;
        [SerializeField, Min(1f)] private float quietStepDistanceMultiplier = 1.35f;

        private EchoEmitter2D _emitter;
        private Rigidbody2D _rigidbody2D;
        private PlayerMovement2D _movement;
        private Vector2 _lastPosition;
        private Vector2 _lastMoveDirection = Vector2.up;
        private float _travelAccumulator;
        /// <summary>
        /// Flips between -1 and 1 after each step, so the first reported foot is -1.
        /// </summary>
        private int _nextFootSide = -1;

        /// <summary>
        /// Arguments are the step position, the last movement direction and the foot side.
        /// </summary>
        public event Action<Vector2, Vector2, int> StepPerformed;

        private void Awake()
        {
            _emitter = GetComponent<EchoEmitter2D>();
            _rigidbody2D = GetComponent<Rigidbody2D>();
            _movement = GetComponent<PlayerMovement2D>();
        }

        private void OnEnable()
        {
            // Resetting here keeps movement made while disabled from counting as steps.
            _lastPosition = CurrentPosition;
            _travelAccumulator = 0f;
            if (emitFirstPulse)
            {
                _emitter.EmitPulse(_lastPosition, IsQuietWalking());
            }
        }

        private void Update()
        {
            Vector2 currentPosition = CurrentPosition;
            float distance = Vector2.Distance(currentPosition, _lastPosition);
            Vector2 movedDelta = currentPosition - _lastPosition;

            if (distance >= teleportThreshold)
            {
                _lastPosition = currentPosition;
                _travelAccumulator = 0f;
                return;
            }

            // For example, 0.05 units in 0.016 s gives a speed of about 3.1; a zero deltaTime
            // gives 0, so no step is counted.
            float speed = Time.deltaTime > 0f ? distance / Time.deltaTime : 0f;
            // The position is stored before the speed test, so slow movement is discarded rather
            // than saved up for a later step.
            _lastPosition = currentPosition;

            if (speed < minimumSpeed)
            {
                return;
            }

            if (movedDelta.sqrMagnitude > 0.0001f)
            {
                _lastMoveDirection = movedDelta.normalized;
            }

            _travelAccumulator += distance;
            bool quietWalking = IsQuietWalking();
            float effectiveStepDistance =
                quietWalking ? stepDistance * quietStepDistanceMultiplier : stepDistance;

            // A long frame can emit several pulses at the same position: an accumulator of 2.4
            // with a step of 1.15 emits two pulses and keeps 0.1.
            while (_travelAccumulator >= effectiveStepDistance)
            {
                _travelAccumulator -= effectiveStepDistance;
                _emitter.EmitPulse(currentPosition, quietWalking);
                StepPerformed?.Invoke(currentPosition, _lastMoveDirection, _nextFootSide);
                _nextFootSide *= -1;
            }
        }

        private bool IsQuietWalking()
        {
            if (_movement != null)
            {
                return _movement.IsQuietWalking;
            }

            // This fallback recognises only RightShift; any other quietKey makes it return false.
            return
                UnityEngine.InputSystem.Keyboard.current != null &&
                quietKey == KeyCode.RightShift &&
                UnityEngine.InputSystem.Keyboard.current.rightShiftKey.isPressed;
        }

        private Vector2 CurrentPosition =>
            _rigidbody2D != null ? _rigidbody2D.position : (Vector2)transform.position;
    }
}
