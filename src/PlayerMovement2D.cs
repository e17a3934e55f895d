/*
 * Reads four rebindable keys each frame into a normalized direction and moves the Rigidbody2D by
 * that direction in FixedUpdate. The speed is scaled by the zone actor's multiplier and by quiet
 * walking. The key properties let other components rebind the controls while the game runs. Input
 * is zeroed while the actor is dead.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace DarkEcho
{
    /// <summary>
    /// Top-down movement for the 2D project.
    ///
    /// You can change the keys from the Inspector or through the key properties.
    /// </summary>
    [RequireComponent(typeof(Rigidbody2D))]
    public sealed class PlayerMovement2D : MonoBehaviour
    {
        [Header("Movement")]
        [SerializeField, Min(0f)] private float moveSpeed = 4.5f;

        [SerializeField, Range(0.1f, 1f)] private float quietSpeedMultiplier = 0.65f;

        [Header("Rebindable keys")]
        [SerializeField] private KeyCode moveUpKey = KeyCode.W;
        [SerializeField] private KeyCode moveDownKey = KeyCode.S;
        [SerializeField] private KeyCode moveLeftKey = KeyCode.A;
        [SerializeField] private KeyCode moveRightKey = KeyCode.D;
        [SerializeField] private KeyCode quietWalkKey = KeyCode.LeftShift;

        private Rigidbody2D _body;
        /// <summary>
        /// This component is optional; when it is absent there is no zone slowdown and no dead
        /// check.
        /// </summary>
        private EchoZoneActor2D _zoneActor;
        private Vector2 _input;

        /// <summary>
        /// The key is read directly on each access, so FixedUpdate sees its current state.
        /// </summary>
        public bool IsQuietWalking => IsKeyPressed(quietWalkKey);

        public KeyCode MoveUpKey
        {
            get => moveUpKey;
            set => moveUpKey = value;
        }

        public KeyCode MoveDownKey
        {
            get => moveDownKey;
            set => moveDownKey = value;
        }

        public KeyCode MoveLeftKey
        {
            get => moveLeftKey;
            set => moveLeftKey = value;
        }

        public KeyCode MoveRightKey
        {
            get => moveRightKey;
            set => moveRightKey = value;
        }

        private void Awake()
        {
            _body = GetComponent<Rigidbody2D>();
            _zoneActor = GetComponent<EchoZoneActor2D>();
        }

        private void Update()
        {
            if (_zoneActor != null && _zoneActor.IsDead)
            {
                // Clearing the input makes FixedUpdate move the body by zero while the actor is
                // dead.
                _input = Vector2.zero;
                return;
            }

            // Opposite keys cancel each other: holding left and right together gives a horizontal
            // value of 0.
            float horizontal = 0f;
            float vertical = 0f;

            if (IsKeyPressed(moveLeftKey))
            {
                horizontal -= 1f;
            }

            if (IsKeyPressed(moveRightKey))
            {
                horizontal += 1f;
            }

            if (IsKeyPressed(moveDownKey))
            {
                vertical -= 1f;
            }

            if (IsKeyPressed(moveUpKey))
            {
                vertical += 1f;
            }

            // Normalizing keeps diagonal speed equal to straight speed: (1, 1) becomes about
            // (0.707, 0.707).
            _input = new Vector2(horizontal, vertical).normalized;
        }

        private void FixedUpdate()
        {
            float zoneMultiplier = _zoneActor != null ? _zoneActor.SpeedMultiplier : 1f;
            float quietMultiplier = IsQuietWalking ? quietSpeedMultiplier : 1f;
            // For example, 4.5 × a zone multiplier of 0.5 × quiet 0.65 gives 1.4625 units per
            // second.
            float currentSpeed = moveSpeed * zoneMultiplier * quietMultiplier;

            Vector2 delta = _input * (currentSpeed * Time.fixedDeltaTime);
            // MovePosition is called every fixed step, even when the input is zero.
            _body.MovePosition(_body.position + delta);
        }

        /// <summary>
        /// Maps a legacy KeyCode to an Input System Key by enum name, ignoring case. KeyCode.None (an
        /// unbound key), a KeyCode with no same-named Key, or no keyboard present, counts as not pressed.
        /// </summary>
        private static bool IsKeyPressed(KeyCode keyCode)
        {
            bool pressed = false;

            if (keyCode != KeyCode.None &&
                Keyboard.current != null &&
                System.Enum.TryParse(
                    keyCode.ToString(),
                    true,
                    out Key key))
            {
                pressed = Keyboard.current[key].isPressed;
            }

            return pressed;
        }
    }
}
