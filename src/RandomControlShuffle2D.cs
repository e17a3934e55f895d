/*
 * On a random timer, deals W, S, A and D out to the up, down, left and right slots and pushes the
 * result into PlayerMovement2D. The on-screen key images get matching sprites at the same moment.
 * Each frame, the images also animate color and scale to show which keys are held. The current
 * mapping lives in _currentKeys, in the order Up, Down, Left, Right. Every shuffle or restore
 * restarts the timer.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;

namespace DarkEcho
{
    /// <summary>
    /// Random control change.
    ///
    /// It changes the PlayerMovement2D keys after a random delay
    /// and changes the on-screen WASD images at the same time.
    /// </summary>
    [RequireComponent(typeof(PlayerMovement2D))]
    public sealed class RandomControlShuffle2D : MonoBehaviour
    {
        [Header("Change timing")]
        [SerializeField, Min(0.1f)] private float minimumChangeDelay = 6f;
        [SerializeField, Min(0.1f)] private float maximumChangeDelay = 14f;

        /// <summary>
        /// This chance is rolled only when the timer expires while the controls are shuffled; with
        /// normal controls, expiry always shuffles.
        /// </summary>
        [Range(0f, 1f)]
        [SerializeField] private float returnToNormalChance = 0.35f;

        /// <summary>
        /// When true, every OnEnable shuffles at once instead of starting a timer.
        /// </summary>
        [SerializeField] private bool changeImmediately = false;
        [SerializeField] private bool restoreNormalOnDisable = true;

        [Header("UI positions")]
        [SerializeField] private Image upImage;
        [SerializeField] private Image downImage;
        [SerializeField] private Image leftImage;
        [SerializeField] private Image rightImage;
        
        [Header("Key colors")]
        [Tooltip("Color when the key is not pressed.")]
        [SerializeField] private Color normalColor =
            new Color32(159, 159, 159, 255);
        
        [Tooltip("Color when the key is pressed.")]
        [SerializeField] private Color pressedColor =
            new Color32(221, 221, 221, 255);
        
        [Header("Key scale")]
        [Tooltip("Scale of the key when it is not pressed.")]
        [SerializeField] private float normalScale = 1f;
        
        [Tooltip("Scale of the key when it is pressed. 1.1 = 10% bigger.")]
        [SerializeField, Min(1f)] private float pressedScale = 1.1f;
        
        [Tooltip("How quickly the key changes its size.")]
        [SerializeField, Min(0.01f)] private float scaleSpeed = 12f;

        [Header("Key sprites")]
        [SerializeField] private Sprite wSprite;
        [SerializeField] private Sprite aSprite;
        [SerializeField] private Sprite sSprite;
        [SerializeField] private Sprite dSprite;

        /// <summary>
        /// The slot order matches Up, Down, Left, Right in ApplyCurrentControls.
        /// </summary>
        private readonly KeyCode[] _normalKeys =
        {
            KeyCode.W,
            KeyCode.S,
            KeyCode.A,
            KeyCode.D
        };

        /// <summary>
        /// Slot i holds the key that moves the player in direction i.
        /// </summary>
        private readonly KeyCode[] _currentKeys = new KeyCode[4];
        /// <summary>
        /// This list is reused on every shuffle attempt.
        /// </summary>
        private readonly List<KeyCode> _shuffleBuffer = new List<KeyCode>(4);

        private PlayerMovement2D _movement;
        private float _timeUntilChange;

        /// <summary>
        /// Controls count as normal only in the exact default order, not in just any arrangement of
        /// the four keys.
        /// </summary>
        public bool ControlsAreNormal =>
            _currentKeys[0] == KeyCode.W &&
            _currentKeys[1] == KeyCode.S &&
            _currentKeys[2] == KeyCode.A &&
            _currentKeys[3] == KeyCode.D;

        private void Awake()
        {
            _movement = GetComponent<PlayerMovement2D>();

            // Applying the normal keys here overrides any keys set in the inspector on
            // PlayerMovement2D.
            CopyNormalKeys();

            // A centered pivot makes the press scale grow each image from its middle.
            SetPivotToCenter(upImage);
            SetPivotToCenter(downImage);
            SetPivotToCenter(leftImage);
            SetPivotToCenter(rightImage);

            ApplyCurrentControls();
        }

        private void OnEnable()
        {
            if (_movement == null)
            {
                _movement = GetComponent<PlayerMovement2D>();
            }

            if (changeImmediately)
            {
                ShuffleNow();
            }
            else
            {
                ScheduleNextChange();
            }
        }

        private void Update()
        {
            // The countdown runs every frame. ShuffleNow and RestoreNormal both reschedule, so
            // expiry triggers only one change.
            _timeUntilChange -= Time.deltaTime;

            if (_timeUntilChange <= 0f)
            {
                // With a chance of 0.35, about 35% of expiries while shuffled restore normal
                // controls, and the rest reshuffle.
                if (!ControlsAreNormal &&
                    Random.value < returnToNormalChance)
                {
                    RestoreNormal();
                }
                else
                {
                    ShuffleNow();
                }
            }
            
            // Visuals update every frame, including the frame right after a change has reset them.
            UpdateKeyVisuals();
        }
        
        private void SetPivotToCenter(Image image)
        {
            if (image == null)
            {
                return;
            }

            image.rectTransform.pivot = new Vector2(0.5f, 0.5f);
        }
        
        private void UpdateKeyVisuals()
        {
            UpdateImageVisual(upImage, _currentKeys[0]);
            UpdateImageVisual(downImage, _currentKeys[1]);
            UpdateImageVisual(leftImage, _currentKeys[2]);
            UpdateImageVisual(rightImage, _currentKeys[3]);
        }

        private void UpdateImageVisual(Image image, KeyCode key)
        {
            if (image == null)
            {
                return;
            }

            // Each image follows the physical key now assigned to its slot. If D is in the up
            // slot, holding D lights the up image.
            bool isPressed = IsKeyPressed(key);

            image.color = isPressed ? pressedColor : normalColor;

            float targetScale = isPressed ? pressedScale : normalScale;

            // The lerp fraction is deltaTime × scaleSpeed. At 60 fps with a speed of 12, that
            // closes 0.2 of the gap each frame. Lerp clamps the fraction at 1, so very large steps
            // snap straight to the target.
            float smoothedScale = Mathf.Lerp(
                image.transform.localScale.x,
                targetScale,
                Time.deltaTime * scaleSpeed
            );

            image.transform.localScale =
                new Vector3(smoothedScale, smoothedScale, 1f);
        }

        /// <summary>
        /// Only the four letter keys are checked, which covers every value _currentKeys can hold;
        /// any other key reads as not pressed.
        /// </summary>
        private bool IsKeyPressed(KeyCode key)
        {
            Keyboard keyboard = Keyboard.current;

            if (keyboard == null)
            {
                return false;
            }

            switch (key)
            {
                case KeyCode.W:
                    return keyboard.wKey.isPressed;
                case KeyCode.A:
                    return keyboard.aKey.isPressed;
                case KeyCode.S:
                    return keyboard.sKey.isPressed;
                case KeyCode.D:
                    return keyboard.dKey.isPressed;
                default:
                    return false;
            }
        }

        public void ShuffleNow()
        {
            // A copy of the mapping before the shuffle, used to detect an unchanged result.
            KeyCode[] previous =
            {
                _currentKeys[0],
                _currentKeys[1],
                _currentKeys[2],
                _currentKeys[3]
            };

            // Try a few times to avoid returning the exact same mapping.
            int attempts = 0;

            do
            {
                _shuffleBuffer.Clear();
                _shuffleBuffer.AddRange(_normalKeys);

                // A Fisher–Yates shuffle. The integer Random.Range excludes its upper bound, so i
                // + 1 lets element i stay in place.
                for (int i = _shuffleBuffer.Count - 1; i > 0; i--)
                {
                    int randomIndex = Random.Range(0, i + 1);
                    (_shuffleBuffer[i], _shuffleBuffer[randomIndex]) =
                        (_shuffleBuffer[randomIndex], _shuffleBuffer[i]);
                }

                for (int i = 0; i < _currentKeys.Length; i++)
                {
                    _currentKeys[i] = _shuffleBuffer[i];
                }

                attempts++;
            }
            while (MappingsAreEqual(_currentKeys, previous) && attempts < 12);

            // Safety fallback if Random returned the same mapping every time.
            if (MappingsAreEqual(_currentKeys, previous))
            {
                (_currentKeys[0], _currentKeys[1]) = (_currentKeys[1], _currentKeys[0]);
            }

            // The new mapping is applied before the next change is scheduled.
            ApplyCurrentControls();
            ScheduleNextChange();
        }

        /// <summary>
        /// Restoring also restarts the timer, so a restore never triggers another change at once.
        /// </summary>
        public void RestoreNormal()
        {
            CopyNormalKeys();
            ApplyCurrentControls();
            ScheduleNextChange();
        }

        private void ApplyCurrentControls()
        {
            if (_movement != null)
            {
                // The order is: Up, Down, Left, Right.
                _movement.MoveUpKey = _currentKeys[0];
                _movement.MoveDownKey = _currentKeys[1];
                _movement.MoveLeftKey = _currentKeys[2];
                _movement.MoveRightKey = _currentKeys[3];
            }

            SetImageSprite(upImage, _currentKeys[0]);
            SetImageSprite(downImage, _currentKeys[1]);
            SetImageSprite(leftImage, _currentKeys[2]);
            SetImageSprite(rightImage, _currentKeys[3]);

            // The images snap to the unpressed color and scale, so none stays enlarged under a new
            // key.
            ResetKeyVisuals();
        }
        
        private void ResetKeyVisuals()
        {
            ResetImageVisual(upImage);
            ResetImageVisual(downImage);
            ResetImageVisual(leftImage);
            ResetImageVisual(rightImage);
        }

        private void ResetImageVisual(Image image)
        {
            if (image == null)
            {
                return;
            }

            image.color = normalColor;
            image.transform.localScale = Vector3.one * normalScale;
        }

        private void ScheduleNextChange()
        {
            // With 6 and 14 the delay is random between 6 and 14 seconds. If the maximum is below
            // the minimum, the delay is always the minimum.
            float minimum = Mathf.Max(0.1f, minimumChangeDelay);
            float maximum = Mathf.Max(minimum, maximumChangeDelay);

            _timeUntilChange = Random.Range(minimum, maximum);
        }

        private void CopyNormalKeys()
        {
            for (int i = 0; i < _currentKeys.Length; i++)
            {
                _currentKeys[i] = _normalKeys[i];
            }
        }

        private void SetImageSprite(Image image, KeyCode key)
        {
            if (image == null)
            {
                return;
            }

            // Any key other than the four letters leaves the current sprite unchanged.
            image.sprite = key switch
            {
                KeyCode.W => wSprite,
                KeyCode.A => aSprite,
                KeyCode.S => sSprite,
                KeyCode.D => dSprite,
                _ => image.sprite
            };
        }

        /// <summary>
        /// Only first.Length entries are compared; every caller passes two four-slot arrays.
        /// </summary>
        private static bool MappingsAreEqual(KeyCode[] first, KeyCode[] second)
        {
            for (int i = 0; i < first.Length; i++)
            {
                if (first[i] != second[i])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// When this is skipped, the shuffled mapping stays on PlayerMovement2D after the component
        /// is disabled.
        /// </summary>
        private void OnDisable()
        {
            if (!restoreNormalOnDisable || _movement == null)
            {
                return;
            }

            CopyNormalKeys();
            ApplyCurrentControls();
        }

        /// <summary>
        /// These clamps run in the editor, keeping the maximum delay at or above the minimum and
        /// the scales and speed positive.
        /// </summary>
        private void OnValidate()
        {
            maximumChangeDelay = Mathf.Max(
                minimumChangeDelay,
                maximumChangeDelay);

            pressedScale = Mathf.Max(1f, pressedScale);
            normalScale = Mathf.Max(0.01f, normalScale);
            scaleSpeed = Mathf.Max(0.01f, scaleSpeed);
        }
    }
}
