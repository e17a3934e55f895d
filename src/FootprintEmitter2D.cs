/*
 * Places fading footprint sprites beside each step raised by EchoFootsteps2D, offset to the side
 * given by the step's side value. Marks come from a queue of pooled FootprintMark2D objects under
 * one container made in Awake. ReturnMark is passed to each mark as its callback for hiding it and
 * putting it back in the queue. If no sprite is assigned, a soft white footprint texture is built
 * at startup. OnDestroy removes the container and any generated sprite and texture.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DarkEcho
{
    /// <summary>
    /// Слушает событие EchoFootsteps2D и создает заметные фоновые следы.
    /// </summary>
    [RequireComponent(typeof(EchoFootsteps2D))]
    public sealed class FootprintEmitter2D : MonoBehaviour
    {
        [Header("Appearance")]
        [SerializeField] private Sprite footprintSprite;
        [SerializeField] private Color footprintColor = new Color(1f, 1f, 1f, 0.55f);
        [Min(0.01f)]
        [SerializeField] private float footprintScale = 0.42f;
        [Min(0f)]
        [SerializeField] private float lateralOffset = 0.14f;
        [Min(0.05f)]
        [SerializeField] private float lifeTime = 4f;
        [SerializeField] private int sortingOrder = 90;
        private EchoFootsteps2D _footsteps;
        private Transform _container;
        private readonly Queue<FootprintMark2D> _pool = new Queue<FootprintMark2D>();

        // Создается автоматически, если спрайт следа не задан.
        private Sprite _runtimeSprite;
        private Texture2D _runtimeTexture;

        private void Awake()
        {
            _footsteps = GetComponent<EchoFootsteps2D>();

            // The container is not parented to this object, so marks stay where they were placed
            // as the actor moves; OnDestroy destroys it explicitly.
            GameObject containerObject = new GameObject(name + " Footprints");
            _container = containerObject.transform;

            if (footprintSprite == null)
            {
                CreateRuntimeFootprint();
            }
        }

        private void OnEnable()
        {
            _footsteps.StepPerformed += OnStep;
        }

        private void OnDisable()
        {
            _footsteps.StepPerformed -= OnStep;
        }

        /// <summary>
        /// side acts as a sign: it scales the sideways offset and flips the x scale, so side -1
        /// puts a mirrored mark on the other side. Subtracting 90 degrees turns the sprite's up
        /// axis to point along direction.
        /// </summary>
        private void OnStep(Vector2 position, Vector2 direction, int side)
        {
            // Rotating direction 90 degrees counter-clockwise gives the sideways axis; e.g.
            // direction (1,0) gives (0,1), so side 1 shifts the mark 0.14 up.
            Vector2 perpendicular = new Vector2(-direction.y, direction.x);
            Vector2 point = position + perpendicular * (lateralOffset * side);
            float angle = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg - 90f;

            FootprintMark2D mark = GetMark();
            mark.Show(
                point,
                angle,
                new Vector3(footprintScale * side, footprintScale, 1f),
                footprintSprite != null ? footprintSprite : _runtimeSprite,
                footprintColor,
                lifeTime,
                sortingOrder,
                ReturnMark);
        }

        private FootprintMark2D GetMark()
        {
            if (_pool.Count > 0)
            {
                return _pool.Dequeue();
            }

            GameObject markObject = new GameObject("Footprint");
            markObject.transform.SetParent(_container, false);
            markObject.AddComponent<SpriteRenderer>();
            return markObject.AddComponent<FootprintMark2D>();
        }

        /// <summary>
        /// Hides the mark and queues it for GetMark to reuse; the queue has no size limit.
        /// </summary>
        private void ReturnMark(FootprintMark2D mark)
        {
            mark.gameObject.SetActive(false);
            _pool.Enqueue(mark);
        }

        /// <summary>
        /// Builds a 32 by 64 texture whose alpha is the union of a sole ellipse and a toe ellipse,
        /// boosted by 2.5 and clamped. The colour is white so footprintColor can tint it. At 64
        /// pixels per unit, the sprite is 0.5 by 1 world units before footprintScale.
        /// </summary>
        private void CreateRuntimeFootprint()
        {
            _runtimeTexture = new Texture2D(32, 64, TextureFormat.RGBA32, false)
            {
                name = "Runtime Footprint",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };

            Color[] pixels = new Color[32 * 64];
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    // u and v are pixel centres in 0 to 1 texture space.
                    float u = (x + 0.5f) / 32f;
                    float v = (y + 0.5f) / 64f;

                    float sole = Ellipse(u, v, 0.46f, 0.34f, 0.25f, 0.28f);
                    float toes = Ellipse(u, v, 0.56f, 0.73f, 0.22f, 0.17f);
                    float mask = Mathf.Clamp01(Mathf.Max(sole, toes) * 2.5f);
                    pixels[y * 32 + x] = new Color(1f, 1f, 1f, mask);
                }
            }

            _runtimeTexture.SetPixels(pixels);
            _runtimeTexture.Apply();
            _runtimeSprite = Sprite.Create(
                _runtimeTexture,
                new Rect(0f, 0f, 32f, 64f),
                new Vector2(0.5f, 0.5f),
                64f);
        }

        /// <summary>
        /// Returns 1 at the centre, falling to 0 at the edge and staying 0 outside, which gives
        /// soft edges; a point halfway to the edge along one axis gives 0.75.
        /// </summary>
        private static float Ellipse(
            float x,
            float y,
            float centerX,
            float centerY,
            float radiusX,
            float radiusY)
        {
            float nx = (x - centerX) / radiusX;
            float ny = (y - centerY) / radiusY;
            return Mathf.Clamp01(1f - (nx * nx + ny * ny));
        }

        /// <summary>
        /// Pooled marks are children of the container, so destroying it removes them as well.
        /// </summary>
        private void OnDestroy()
        {
            if (_container != null)
            {
                Destroy(_container.gameObject);
            }

            if (_runtimeSprite != null)
            {
                Destroy(_runtimeSprite);
            }

            if (_runtimeTexture != null)
            {
                Destroy(_runtimeTexture);
            }
        }
    }
}
