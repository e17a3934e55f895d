/*
 * Shows a sprite mark that fades out over its lifetime, then hides itself and reports back once
 * through the callback passed to Show. Nothing runs until Show is called.
 */
using System;
using UnityEngine;

namespace DarkEcho
{
    [RequireComponent(typeof(SpriteRenderer))]
    public sealed class FootprintMark2D : MonoBehaviour
    {
        private SpriteRenderer _renderer;
        private Action<FootprintMark2D> _onFinished;
        private Color _baseColor;
        private float _lifeTime;
        private float _age;
        private bool _running;

        private void Awake()
        {
            _renderer = GetComponent<SpriteRenderer>();
        }

        public void Show(
            Vector2 position,
            float rotation,
            Vector3 scale,
            Sprite sprite,
            Color color,
            float lifeTime,
            int sortingOrder,
            Action<FootprintMark2D> onFinished)
        {
            gameObject.SetActive(true);
            transform.SetPositionAndRotation(position, Quaternion.Euler(0f, 0f, rotation));
            transform.localScale = scale;

            _baseColor = color;
            // The 0.05 floor keeps the divisor in Update above zero.
            _lifeTime = Mathf.Max(0.05f, lifeTime);
            _age = 0f;
            _onFinished = onFinished;
            _running = true;

            _renderer.sprite = sprite;
            _renderer.color = color;
            _renderer.sortingOrder = sortingOrder;
            _renderer.enabled = true;
        }

        private void Update()
        {
            if (!_running)
            {
                return;
            }

            _age += Time.deltaTime;

            float normalized = Mathf.Clamp01(_age / _lifeTime);
            Color color = _baseColor;
            // Alpha falls along a smoothstep curve. At a quarter of the lifetime, smoothstep gives
            // 0.15625, so alpha is 0.84375 of the base; at half the lifetime it is half the base.
            color.a *= 1f - Mathf.SmoothStep(0f, 1f, normalized);
            _renderer.color = color;

            if (_age >= _lifeTime)
            {
                Finish();
            }
        }

        private void Finish()
        {
            _running = false;
            _renderer.enabled = false;

            // The field is cleared before the call, so a Show made from inside the callback keeps
            // its new callback.
            Action<FootprintMark2D> callback = _onFinished;
            _onFinished = null;
            callback?.Invoke(this);
        }
    }
}
