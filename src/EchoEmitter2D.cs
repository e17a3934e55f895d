/*
 * Fires rings of EchoRay2D objects outward from a point, and every public pulse variant (normal,
 * quiet, scaled, death, wide, persistent) ends in one private emitter that works out ray count,
 * reach, speed, lifetime and colour. Each ray is taken from a queue of returned rays or created
 * under a child container. It is then launched with ReturnRay as its callback, so a finished ray
 * is deactivated and queued for reuse. Persistent mode tracks one wave's rays in a set until the
 * mode is switched off, when each tracked ray is told to fade out. Debug keys can trigger a pulse
 * or toggle persistence each frame.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace DarkEcho
{
    public sealed class EchoEmitter2D : MonoBehaviour
    {
        [Header("Collision")]
        [SerializeField] private LayerMask wallMask;
        [Tooltip("Layers containing EchoZone2D trigger colliders.")]
        [SerializeField] private LayerMask zoneMask;
        [Tooltip("Smaller values make color borders more accurate but cost more.")]
        [SerializeField, Min(0.02f)] private float zoneSampleDistance = 0.1f;
        [Tooltip("Layers containing enemies or other ISoundListener2D objects.")]
        [SerializeField] private LayerMask listenerMask;

        [Header("Pulse")]
        [SerializeField, Min(1)] private int raysPerPulse = 72;
        [SerializeField, Min(0.01f)] private float raySpeed = 14f;
        [SerializeField, Min(0.01f)] private float maxDistance = 24f;
        [SerializeField, Min(0)] private int maxBounces = 7;
        /// <summary>
        /// Shift allowed for each ray, as a fraction of the spacing between rays: with 72 rays the
        /// spacing is 5 degrees, so 0.35 allows up to ±1.75 degrees.
        /// </summary>
        [SerializeField, Range(0f, 1f)] private float angularJitter = 0.35f;

        [Header("Quiet steps")]
        [SerializeField, Range(0.05f, 1f)] private float quietDistanceMultiplier = 0.3f;
        /// <summary>
        /// With the defaults, a quiet pulse uses round(72 × 0.45) = round(32.4) = 32 rays.
        /// </summary>
        [SerializeField, Range(0.05f, 1f)] private float quietRayCountMultiplier = 0.45f;

        [Header("Persistent echo")]
        [Tooltip("When enabled, one wave remains visible until SetPersistentEcho(false).")]
        [SerializeField] private bool persistentEcho;
        /// <summary>
        /// Handed to ReleasePersistent for every tracked ray when persistent mode is turned off.
        /// </summary>
        [SerializeField, Min(0.01f)] private float persistentFadeDuration = 0.18f;

        [Header("Death pulse")]
        [SerializeField, Min(1)] private int deathRays = 96;
        [SerializeField, Min(0.01f)] private float deathRaySpeed = 18f;
        [SerializeField, Min(0.01f)] private float deathDistance = 10f;
        [SerializeField, Min(0.05f)] private float deathLifeTime = 1.25f;
        [SerializeField, Min(0.1f)] private float deathLineWidthMultiplier = 2f;
        [SerializeField] private Color deathColor = new Color(1f, 0.02f, 0.02f, 1f);
        [SerializeField] private Color widePulseColor = Color.white;

        [Header("Appearance")]
        [SerializeField, Min(0.001f)] private float lineWidth = 0.025f;
        [SerializeField, Min(0.05f)] private float lifeTime = 2.2f;
        /// <summary>
        /// Kept within lifeTime by OnValidate, and at launch also kept within any lifetime
        /// override.
        /// </summary>
        [SerializeField, Min(0f)] private float fadeDelay = 0.25f;
        [SerializeField] private Color echoColor = Color.white;
        [SerializeField] private Material lineMaterial;
        [SerializeField] private int sortingOrder = 100;

        [Header("Debug")]
        [SerializeField] private KeyCode testPulseKey = KeyCode.Space;
        /// <summary>
        /// Defaults to KeyCode.None, which WasKeyPressed never reports as pressed, so toggling by
        /// key stays off until a key is assigned.
        /// </summary>
        [SerializeField] private KeyCode togglePersistentKey;

        /// <summary>
        /// Rays that have reported back through ReturnRay wait here, inactive, and are reused
        /// before any new ray object is created.
        /// </summary>
        private readonly Queue<EchoRay2D> _pool = new Queue<EchoRay2D>();
        /// <summary>
        /// Only rays from a persistent wave are added; a ray leaves the set only through ReturnRay.
        /// </summary>
        private readonly HashSet<EchoRay2D> _persistentRays = new HashSet<EchoRay2D>();
        private Transform _rayContainer;
        /// <summary>
        /// Created only when no lineMaterial is assigned, and destroyed by this component in
        /// OnDestroy.
        /// </summary>
        private Material _runtimeFallbackMaterial;

        public bool PersistentEchoActive => persistentEcho;

        private void Awake()
        {
            GameObject container = new GameObject("Echo Rays");
            _rayContainer = container.transform;
            // Passing false gives the container an identity local transform under the emitter, and
            // every ray object is parented to it.
            _rayContainer.SetParent(transform, false);

            if (lineMaterial == null)
            {
                Shader shader = Shader.Find("Sprites/Default");
                // If the shader cannot be found, the fallback stays null and rays are launched
                // with a null material.
                if (shader != null)
                {
                    _runtimeFallbackMaterial = new Material(shader);
                }
            }

            if (persistentEcho)
            {
                // SetPersistentEcho returns early when the value already matches, so the
                // serialized flag is cleared first to make it actually launch the wave.
                persistentEcho = false;
                SetPersistentEcho(true);
            }
        }

        private void Update()
        {
            if (WasKeyPressed(testPulseKey))
            {
                EmitPulse();
            }

            if (WasKeyPressed(togglePersistentKey))
            {
                SetPersistentEcho(!persistentEcho);
            }
        }

        /// <summary>
        /// Maps a legacy KeyCode to an Input System Key by name, as PlayerMovement2D does, but counts
        /// only the frame the key went down; KeyCode.None never counts as pressed.
        /// </summary>
        private static bool WasKeyPressed(KeyCode keyCode)
        {
            // Key lookup is by name, ignoring case, so a KeyCode with no Key of the same name
            // parses unsuccessfully and counts as not pressed.
            return keyCode != KeyCode.None
                && Keyboard.current != null
                && System.Enum.TryParse(keyCode.ToString(), true, out Key key)
                && Keyboard.current[key].wasPressedThisFrame;
        }

        public void EmitPulse()
        {
            EmitPulse(transform.position, false);
        }

        public void EmitPulse(Vector2 origin)
        {
            EmitPulse(origin, false);
        }

        public void EmitPulse(Vector2 origin, bool quiet)
        {
            EmitInternal(origin, quiet, false);
        }

        public void EmitScaledPulse(Vector2 origin, float distanceScale, float rayCountScale)
        {
            // Both scales are clamped to 0.01–1, so this can only shrink a pulse: 0.5 and 0.5 give
            // 36 rays reaching 12 units with the defaults.
            EmitInternal(
                origin,
                quiet: false,
                persistent: false,
                extraDistanceScale: Mathf.Clamp(distanceScale, 0.01f, 1f),
                extraRayCountScale: Mathf.Clamp(rayCountScale, 0.01f, 1f));
        }

        public void EmitDeathPulse(Vector2 origin)
        {
            // With the defaults, the ratios are 10/24 and 96/72, so the emitter computes 24 ×
            // 10/24 = 10 units of reach and round(72 × 1.333) = 96 rays. The Max guards keep the
            // divisors above zero.
            EmitInternal(
                origin,
                quiet: false,
                persistent: false,
                extraDistanceScale: deathDistance / Mathf.Max(0.01f, maxDistance),
                extraRayCountScale: deathRays / (float)Mathf.Max(1, raysPerPulse),
                colorOverride: deathColor,
                widthMultiplier: deathLineWidthMultiplier,
                speedOverride: deathRaySpeed,
                lifeTimeOverride: deathLifeTime);
        }

        public void EmitWidePulse(Vector2 origin)
        {
            // Same settings as the death pulse except for the colour.
            EmitInternal(
                origin,
                quiet: false,
                persistent: false,
                extraDistanceScale: deathDistance / Mathf.Max(0.01f, maxDistance),
                extraRayCountScale: deathRays / (float)Mathf.Max(1, raysPerPulse),
                colorOverride: widePulseColor,
                widthMultiplier: deathLineWidthMultiplier,
                speedOverride: deathRaySpeed,
                lifeTimeOverride: deathLifeTime);
        }

        public void SetPersistentEcho(bool value)
        {
            // Because of this guard, repeated calls with the same value do nothing, so enabling
            // twice never launches a second wave.
            if (persistentEcho == value)
            {
                return;
            }

            persistentEcho = value;
            if (value)
            {
                EmitInternal(transform.position, false, true);
                return;
            }

            // A snapshot is walked because ReturnRay removes entries from the set, and changing a
            // HashSet inside its own foreach throws.
            EchoRay2D[] rays = new EchoRay2D[_persistentRays.Count];
            _persistentRays.CopyTo(rays);
            foreach (EchoRay2D ray in rays)
            {
                // Unity's null check also skips rays whose objects have been destroyed.
                if (ray != null)
                {
                    ray.ReleasePersistent(persistentFadeDuration);
                }
            }
        }

        /// <summary>
        /// Any speed or lifetime override of zero or less falls back to the serialized value, so -1
        /// means "not set".
        /// </summary>
        private void EmitInternal(
            Vector2 origin,
            bool quiet,
            bool persistent,
            float extraDistanceScale = 1f,
            float extraRayCountScale = 1f,
            Color? colorOverride = null,
            float widthMultiplier = 1f,
            float speedOverride = -1f,
            float lifeTimeOverride = -1f)
        {
            float rayCountMultiplier = quiet ? quietRayCountMultiplier : 1f;
            int rayCount = Mathf.Max(1, Mathf.RoundToInt(raysPerPulse * rayCountMultiplier * extraRayCountScale));
            float distanceMultiplier = quiet ? quietDistanceMultiplier : 1f;
            float distance = maxDistance * distanceMultiplier * extraDistanceScale;
            // Rays are spaced evenly, with index 0 pointing along +x.
            float angleStep = 360f / rayCount;

            for (int rayIndex = 0; rayIndex < rayCount; rayIndex++)
            {
                float randomAngleOffset = Random.Range(-angularJitter, angularJitter);
                // Jitter is added in index units before multiplying by the spacing, so
                // neighbouring rays cannot swap order while angularJitter stays below 0.5.
                float angle = (rayIndex + randomAngleOffset) * angleStep * Mathf.Deg2Rad;
                Vector2 direction = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));

                EchoRay2D ray = GetRay();
                if (persistent)
                {
                    _persistentRays.Add(ray);
                }

                // The fade delay never exceeds the effective lifetime, the width multiplier is
                // floored at 0.1, and a null colour override falls back to echoColor.
                ray.Launch(
                    origin,
                    direction,
                    wallMask,
                    zoneMask,
                    listenerMask,
                    zoneSampleDistance,
                    speedOverride > 0f ? speedOverride : raySpeed,
                    distance,
                    lifeTimeOverride > 0f ? lifeTimeOverride : lifeTime,
                    Mathf.Min(fadeDelay, lifeTimeOverride > 0f ? lifeTimeOverride : lifeTime),
                    maxBounces,
                    lineWidth * Mathf.Max(0.1f, widthMultiplier),
                    colorOverride ?? echoColor,
                    lineMaterial != null ? lineMaterial : _runtimeFallbackMaterial,
                    sortingOrder,
                    persistent,
                    ReturnRay);
            }
        }

        private EchoRay2D GetRay()
        {
            if (_pool.Count > 0)
            {
                // The queue is first-in first-out, so the ray that has been idle longest is reused
                // first.
                return _pool.Dequeue();
            }

            GameObject rayObject = new GameObject("Echo Ray");
            rayObject.transform.SetParent(_rayContainer, false);
            return rayObject.AddComponent<EchoRay2D>();
        }

        /// <summary>
        /// Called by each ray through the callback passed in Launch.
        /// </summary>
        private void ReturnRay(EchoRay2D ray)
        {
            _persistentRays.Remove(ray);
            ray.gameObject.SetActive(false);
            _pool.Enqueue(ray);
        }

        private void OnDestroy()
        {
            if (_runtimeFallbackMaterial != null)
            {
                // A material created at runtime is not freed together with the component, so it is
                // destroyed explicitly here.
                Destroy(_runtimeFallbackMaterial);
            }
        }

        private void OnValidate()
        {
            raysPerPulse = Mathf.Max(1, raysPerPulse);
            deathRays = Mathf.Max(1, deathRays);
            // This clamp uses the lifeTime value current at validation, so a lifetime override is
            // checked again at launch.
            fadeDelay = Mathf.Clamp(fadeDelay, 0f, lifeTime);
        }
    }
}
