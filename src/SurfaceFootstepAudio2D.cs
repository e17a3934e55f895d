/*
 * Plays a one-shot footstep sound each time EchoFootsteps2D or EnemyEchoFootsteps2D on the same
 * object raises its step event. The clip is chosen by the zone actor's water state at that moment,
 * and the pitch varies slightly on each step.
 */
using UnityEngine;

namespace DarkEcho
{
    /// <summary>
    /// Footstep audio.
    ///
    /// Put this component on the Player or Enemy.
    /// It listens to the same step event used by the footprint and echo systems.
    /// In water the water clip is played, otherwise the normal floor clip.
    /// </summary>
    [RequireComponent(typeof(AudioSource))]
    public sealed class SurfaceFootstepAudio2D : MonoBehaviour
    {
        [Header("Clips")]
        [SerializeField] private AudioClip normalFloorClip;
        [SerializeField] private AudioClip waterClip;

        [Header("Variation")]
        [Range(0f, 1f)]
        [SerializeField] private float volume = 1f;

        [Range(0f, 0.3f)]
        [SerializeField] private float pitchVariation = 0.06f;

        private AudioSource _audioSource;
        private EchoZoneActor2D _zoneActor;
        private EchoFootsteps2D _playerFootsteps;
        private EnemyEchoFootsteps2D _enemyFootsteps;

        private void Awake()
        {
            _audioSource = GetComponent<AudioSource>();
            // The zone actor is optional; without one, the normal floor clip is always used.
            _zoneActor = GetComponent<EchoZoneActor2D>();
            _playerFootsteps = GetComponent<EchoFootsteps2D>();
            _enemyFootsteps = GetComponent<EnemyEchoFootsteps2D>();

            // This stops the source from playing on its own when the object loads.
            _audioSource.playOnAwake = false;
        }

        /// <summary>
        /// Subscribing here and unsubscribing in OnDisable keeps a disabled component silent and
        /// stops handlers from being added twice.
        /// </summary>
        private void OnEnable()
        {
            if (_playerFootsteps != null)
            {
                _playerFootsteps.StepPerformed += OnPlayerStep;
            }

            if (_enemyFootsteps != null)
            {
                _enemyFootsteps.StepPerformed += OnEnemyStep;
            }
        }

        private void OnDisable()
        {
            if (_playerFootsteps != null)
            {
                _playerFootsteps.StepPerformed -= OnPlayerStep;
            }

            if (_enemyFootsteps != null)
            {
                _enemyFootsteps.StepPerformed -= OnEnemyStep;
            }
        }

        /// <summary>
        /// The step's position, direction and foot are ignored; only the fact that a step happened
        /// matters.
        /// </summary>
        private void OnPlayerStep(
            Vector2 position,
            Vector2 direction,
            int footSide)
        {
            PlayStep();
        }

        private void OnEnemyStep(Vector2 position)
        {
            PlayStep();
        }

        private void PlayStep()
        {
            AudioClip selected =
                _zoneActor != null && _zoneActor.IsInWater
                    ? waterClip
                    : normalFloorClip;

            // A missing clip means silence. In water with no water clip, nothing plays, and there
            // is no fallback to the floor clip.
            if (selected == null)
            {
                return;
            }

            // With a variation of 0.06, the pitch falls between 0.94 and 1.06 for each step.
            _audioSource.pitch = 1f + Random.Range(-pitchVariation, pitchVariation);
            _audioSource.PlayOneShot(selected, volume);
        }
    }
}
