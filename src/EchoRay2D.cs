/*
 * Draws one moving echo ray as a chain of LineRenderer polylines. The ray advances by speed times
 * frame time, reflects off walls, changes colour and width as it crosses zones, and notifies any
 * listeners it passes. Launch resets all per-launch state and opens the first segment. Update then
 * drives Propagate, which raycasts against walls and passes each straight stretch to
 * TraceColoredMovement for listener checks and zone sampling. AppendPoint either extends the last
 * segment or starts a new one, so _segments and _activeSegmentCount are shared by every drawing
 * step. Segment children are created on demand and reused across launches, and Finish hides them
 * before invoking the finish callback.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DarkEcho
{
    /// <summary>
    /// Один визуальный луч. Он обрабатывает дискретные шаги в одном кадре,
    /// поэтому попадание в узкую зону учитывается даже при низком FPS.
    /// </summary>
    public sealed class EchoRay2D : MonoBehaviour
    {
        /// <summary>
        /// Distance the ray is pushed off a wall after reflecting, so the next raycast does not
        /// start on the wall surface and hit it again at distance zero; it is also counted as
        /// travelled distance.
        /// </summary>
        private const float Skin = 0.002f;
        private Action<EchoRay2D> _onFinished;
        private Vector2 _position;
        private Vector2 _direction;
        private LayerMask _wallMask;
        private LayerMask _zoneMask;
        private LayerMask _listenerMask;
        private Color _defaultColor;
        private Material _material;
        private float _lineWidth;
        private float _zoneSampleDistance;
        private float _speed;
        private float _maxDistance;
        private float _lifeTime;
        private float _fadeDelay;
        private float _age;
        private float _travelled;
        private int _sortingOrder;
        private int _maxBounces;
        private int _bounceCount;
        /// <summary>
        /// Number of entries in _segments used by the current launch. AppendPoint and
        /// PreserveCurrentPointAsCorner read index _activeSegmentCount - 1, so they rely on Launch
        /// having called BeginSegment first.
        /// </summary>
        private int _activeSegmentCount;
        private bool _isPropagating;
        private bool _isRunning;
        private bool _persistent;
        private bool _releaseRequested;
        private float _releaseDuration;
        private float _releaseAge;
        /// <summary>
        /// One entry per run of constant colour and width. The list only grows through GetSegment;
        /// entries past _activeSegmentCount stay disabled until reused.
        /// </summary>
        private readonly List<ColoredSegment> _segments = new List<ColoredSegment>(4);

        /// <summary>
        /// Can be called again on a ray that already ran: every per-launch field is reset and old
        /// segments are hidden before the first segment starts. Out-of-range numbers are clamped,
        /// e.g. fadeDelay 3 with lifeTime 2 becomes 2, and a negative maxBounces becomes 0, so the
        /// first wall ends propagation.
        /// </summary>
        public void Launch(
            Vector2 origin,
            Vector2 direction,
            LayerMask wallMask,
            LayerMask zoneMask,
            LayerMask listenerMask,
            float zoneSampleDistance,
            float speed,
            float maxDistance,
            float lifeTime,
            float fadeDelay,
            int maxBounces,
            float lineWidth,
            Color defaultColor,
            Material material,
            int sortingOrder,
            bool persistent,
            Action<EchoRay2D> onFinished)
        {
            // Because EchoRay2D owns its child segment GameObjects,
            // its GameObject must always be active while Launch()
            // creates colored segments.
            gameObject.SetActive(true);
            _position = origin;
            _direction = direction.normalized;
            _wallMask = wallMask;
            _zoneMask = zoneMask;
            _listenerMask = listenerMask;
            // The 0.02 floor keeps the sample count in TraceColoredMovement bounded for any
            // stretch length.
            _zoneSampleDistance = Mathf.Max(0.02f, zoneSampleDistance);
            _speed = Mathf.Max(0.01f, speed);
            _maxDistance = Mathf.Max(0.01f, maxDistance);
            _lifeTime = Mathf.Max(0.05f, lifeTime);
            _fadeDelay = Mathf.Clamp(fadeDelay, 0f, _lifeTime);
            _maxBounces = Mathf.Max(0, maxBounces);
            _lineWidth = Mathf.Max(0.001f, lineWidth);
            _defaultColor = defaultColor;
            _material = material;
            _sortingOrder = sortingOrder;
            _onFinished = onFinished;
            _persistent = persistent;
            _releaseRequested = false;
            _releaseDuration = 0f;
            _releaseAge = 0f;
            _age = 0f;
            _travelled = 0f;
            _bounceCount = 0;
            _activeSegmentCount = 0;
            _isPropagating = true;
            _isRunning = true;

            // Hides segments left over from a previous launch; BeginSegment re-enables only the
            // ones it reuses.
            for (int i = 0; i < _segments.Count; i++)
            {
                _segments[i].Line.enabled = false;
            }

            // A wide zone that keeps incoming colour has no incoming colour at launch, so the
            // default colour is used there, while its width multiplier still applies.
            EchoZone2D startZone = EchoZone2D.GetHighestPriorityZone(origin, _zoneMask);
            Color startColor = startZone != null && !startZone.KeepsIncomingEchoColor
                ? startZone.EchoColor
                : _defaultColor;
            float startWidth = _lineWidth * (startZone != null ? startZone.EchoWidthMultiplier : 1f);
            BeginSegment(origin, startColor, startWidth);
            // Sets the LineRenderer colours of the new segment at once, since BeginSegment leaves
            // colour to ApplyAlpha.
            ApplyAlpha(1f);
        }

        private void Update()
        {
            if (!_isRunning)
            {
                return;
            }

            float deltaTime = Time.deltaTime;
            _age += deltaTime;
            // Movement runs before alpha is applied, so segments begun during this frame's
            // propagation get the current alpha too.
            if (_isPropagating)
            {
                Propagate(_speed * deltaTime);
            }

            // Persistent rays ignore lifeTime and stay fully opaque until ReleasePersistent. They
            // then fade over the release duration with the same smoothstep curve and finish.
            if (_persistent)
            {
                if (!_releaseRequested)
                {
                    ApplyAlpha(1f);
                    return;
                }

                _releaseAge += deltaTime;
                float releaseProgress = Mathf.Clamp01(_releaseAge / _releaseDuration);
                ApplyAlpha(1f - Mathf.SmoothStep(0f, 1f, releaseProgress));
                if (_releaseAge >= _releaseDuration)
                {
                    Finish();
                }

                return;
            }

            float alpha = 1f;
            if (_age > _fadeDelay)
            {
                // With fadeDelay 1 and lifeTime 3, age 2 gives progress 0.5 and, after smoothstep,
                // alpha 0.5; at age 3 alpha is 0 and the ray finishes below.
                float progress = Mathf.InverseLerp(_fadeDelay, _lifeTime, _age);
                // Smooth fade-out avoids a harsh visual pop when the echo disappears.
                alpha = 1f - Mathf.SmoothStep(0f, 1f, progress);
            }

            ApplyAlpha(alpha);

            if (_age >= _lifeTime)
            {
                Finish();
            }
        }

        /// <summary>
        /// Spends this frame's movement budget in straight stretches. Each pass either moves freely
        /// by the budget, capped at the remaining max distance, or stops at a wall, fixes a corner,
        /// reflects and continues with what is left. The guard caps the work at 16 passes per
        /// frame, and any budget left after that is dropped, not carried to the next frame.
        /// </summary>
        private void Propagate(float movementBudget)
        {
            int guard = 0;
            while (movementBudget > 0.0001f && _isPropagating && guard++ < 16)
            {
                float remainingDistance = _maxDistance - _travelled;
                if (remainingDistance <= 0.0001f)
                {
                    _isPropagating = false;
                    return;
                }

                // Capping by the remaining distance stops the ray exactly at _maxDistance; e.g.
                // with 9.8 of 10 travelled and a budget of 0.5, it moves only 0.2.
                float distanceToProcess = Mathf.Min(movementBudget, remainingDistance);
                Vector2 movementStart = _position;

                RaycastHit2D wall = Physics2D.Raycast(
                    _position,
                    _direction,
                    distanceToProcess,
                    _wallMask);

                if (wall.collider == null)
                {
                    _position += _direction * distanceToProcess;
                    _travelled += distanceToProcess;
                    movementBudget -= distanceToProcess;
                    TraceColoredMovement(movementStart, _position);
                    continue;
                }

                // Clamped at zero so moving to the wall never adds to the budget.
                float movedToWall = Mathf.Max(0f, wall.distance);
                _position = wall.point;
                _travelled += movedToWall;
                movementBudget -= movedToWall;
                TraceColoredMovement(movementStart, wall.point);
                // Duplicating the hit point fixes a vertex at the corner. Later AppendPoint calls
                // only overwrite the last vertex, so without this the corner would be dragged
                // along the reflected path.
                PreserveCurrentPointAsCorner();

                _bounceCount++;
                // With maxBounces 2 the ray reflects off two walls and stops at the third wall it
                // reaches.
                if (_bounceCount > _maxBounces)
                {
                    _isPropagating = false;
                    return;
                }

                _direction = Vector2.Reflect(_direction, wall.normal).normalized;
                // The restart point is offset by Skin along the new direction, and the skin is
                // charged to both travelled distance and budget.
                _position = wall.point + _direction * Skin;
                _travelled += Skin;
                movementBudget = Mathf.Max(0f, movementBudget - Skin);
            }
        }

        // Трассирует каждый участок луча независимо от видимости экрана.
        private void TraceColoredMovement(Vector2 from, Vector2 to)
        {
            // Listeners are found with one cast over the whole stretch, while zones are sampled at
            // separate points below.
            NotifyListeners(from, to);

            float distance = Vector2.Distance(from, to);
            // Samples are at most _zoneSampleDistance apart, and the start is skipped because it
            // is already the last vertex. For example, a 0.25 stretch with spacing 0.1 gives 3
            // samples, at one third, two thirds and the end.
            int samples = Mathf.Max(1, Mathf.CeilToInt(distance / _zoneSampleDistance));

            for (int i = 1; i <= samples; i++)
            {
                Vector2 point = Vector2.Lerp(from, to, i / (float)samples);
                AppendPoint(point);
            }
        }

        /// <summary>
        /// Starts the fade-out of a persistent ray. It does nothing for a ray that is
        /// non-persistent, finished or already releasing, and the 0.01 minimum keeps Update from
        /// dividing by zero.
        /// </summary>
        public void ReleasePersistent(float fadeDuration)
        {
            if (!_isRunning || !_persistent || _releaseRequested)
            {
                return;
            }

            _releaseRequested = true;
            _releaseDuration = Mathf.Max(0.01f, fadeDuration);
            _releaseAge = 0f;
        }

        private void NotifyListeners(Vector2 from, Vector2 to)
        {
            // A zero mask selects no layers, so the cast is skipped.
            if (_listenerMask.value == 0)
            {
                return;
            }

            Vector2 movement = to - from;
            float maxDistance = movement.magnitude;
            if (maxDistance <= 0.0001f)
            {
                return;
            }

            // RaycastAll reports every listener collider along the stretch, so a listener crossed
            // within a single frame is still heard.
            RaycastHit2D[] moveHits = Physics2D.RaycastAll(
                from,
                movement / maxDistance,
                maxDistance,
                _listenerMask);

            foreach (RaycastHit2D moveHit in moveHits)
            {
                // For each hit collider, only the first ISoundListener2D found on it or its
                // parents is called, with the hit point.
                MonoBehaviour[] behaviours =
                    moveHit.collider.GetComponentsInParent<MonoBehaviour>();

                foreach (MonoBehaviour behaviour in behaviours)
                {
                    if (behaviour is ISoundListener2D listener)
                    {
                        listener.HearEcho(moveHit.point);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// The last vertex of the active segment is a moving tip that each new sample overwrites.
        /// When the zone at the sample gives a different colour or width, the tip moves to the
        /// sample and a new segment begins there, so both segments share that vertex. A zone that
        /// keeps incoming colour reuses the current colour, so only width changes on entering it,
        /// and leaving it returns to the default colour.
        /// </summary>
        private void AppendPoint(Vector2 point)
        {
            ColoredSegment segment = _segments[_activeSegmentCount - 1];
            EchoZone2D zone = EchoZone2D.GetHighestPriorityZone(point, _zoneMask);
            Color targetColor = zone != null
                ? (zone.KeepsIncomingEchoColor ? segment.Color : zone.EchoColor)
                : _defaultColor;
            float targetWidth = _lineWidth * (zone != null ? zone.EchoWidthMultiplier : 1f);

            if (!ColorsApproximatelyEqual(segment.Color, targetColor)
                || !FloatsApproximatelyEqual(segment.Width, targetWidth))
            {
                // Keep the common corner for geometric continuity, but move
                // that final shared vertex into the new segment so its colour
                // appears immediately.
                segment.Points[segment.Points.Count - 1] = point;
                ApplyPoints(segment);
                BeginSegment(point, targetColor, targetWidth);
                return;
            }

            segment.Points[segment.Points.Count - 1] = point;
            ApplyPoints(segment);
        }

        /// <summary>
        /// Freezes the current tip by appending a copy of it, and that copy becomes the new moving
        /// tip.
        /// </summary>
        private void PreserveCurrentPointAsCorner()
        {
            ColoredSegment segment = _segments[_activeSegmentCount - 1];
            segment.Points.Add(segment.Points[segment.Points.Count - 1]);
            ApplyPoints(segment);
        }

        /// <summary>
        /// Starts a segment with two identical points: the first stays as its start, and the second
        /// is the tip that AppendPoint moves. Material, width and sorting order are set on each
        /// reuse, because a pooled LineRenderer may still hold values from an earlier launch.
        /// </summary>
        private void BeginSegment(Vector2 point, Color color, float width)
        {
            ColoredSegment segment = GetSegment(_activeSegmentCount);
            _activeSegmentCount++;

            segment.Color = color;
            segment.Width = width;
            segment.Points.Clear();
            segment.Points.Add(point);
            segment.Points.Add(point);

            LineRenderer line = segment.Line;
            line.sharedMaterial = _material;
            line.startWidth = width;
            line.endWidth = width;
            line.sortingOrder = _sortingOrder;
            line.enabled = true;
            ApplyPoints(segment);
        }

        private ColoredSegment GetSegment(int index)
        {
            if (index < _segments.Count)
            {
                return _segments[index];
            }

            // Children are parented to the ray, but their LineRenderers use world space, so point
            // positions do not depend on the ray's transform.
            GameObject child = new GameObject($"Color Segment {index + 1}");
            child.transform.SetParent(transform, false);
            LineRenderer line = child.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.textureMode = LineTextureMode.Stretch;
            line.alignment = LineAlignment.View;
            line.numCapVertices = 2;
            line.numCornerVertices = 2;

            ColoredSegment segment = new ColoredSegment(line);
            _segments.Add(segment);
            return segment;
        }

        /// <summary>
        /// Copies the whole point list into the renderer on every change, so the cost grows with
        /// the segment's vertex count.
        /// </summary>
        private static void ApplyPoints(ColoredSegment segment)
        {
            segment.Line.positionCount = segment.Points.Count;
            for (int i = 0; i < segment.Points.Count; i++)
            {
                segment.Line.SetPosition(i, segment.Points[i]);
            }
        }

        /// <summary>
        /// Multiplies each segment's own alpha instead of replacing it, so a zone colour with
        /// partial alpha keeps its ratio while fading.
        /// </summary>
        private void ApplyAlpha(float alpha)
        {
            for (int i = 0; i < _activeSegmentCount; i++)
            {
                ColoredSegment segment = _segments[i];
                Color color = segment.Color;
                color.a *= Mathf.Clamp01(alpha);
                segment.Line.startColor = color;
                segment.Line.endColor = color;
            }
        }

        private static bool FloatsApproximatelyEqual(float a, float b)
        {
            return Mathf.Abs(a - b) < 0.0001f;
        }

        /// <summary>
        /// A tolerance of 0.01 per channel stops tiny float differences from splitting a segment.
        /// </summary>
        private static bool ColorsApproximatelyEqual(Color a, Color b)
        {
            return Mathf.Abs(a.r - b.r) < 0.01f
                && Mathf.Abs(a.g - b.g) < 0.01f
                && Mathf.Abs(a.b - b.b) < 0.01f
                && Mathf.Abs(a.a - b.a) < 0.01f;
        }

        /// <summary>
        /// Hides only the active segments. The GameObject stays active, and with _isRunning false,
        /// later Update calls return at once until the next Launch.
        /// </summary>
        private void Finish()
        {
            if (!_isRunning)
            {
                return;
            }

            _isRunning = false;
            for (int i = 0; i < _activeSegmentCount; i++)
            {
                _segments[i].Line.enabled = false;
            }

            Action<EchoRay2D> callback = _onFinished;
            // A ray can be recycled and immediately reused by the same emitter.
            // Drop the old callback before invoking it; otherwise the new ray
            // would miss its first Update because _isRunning became false.
            _onFinished = null;
            callback?.Invoke(this);
        }

        /// <summary>
        /// Color and Width hold the values before alpha, so fading and the comparisons in
        /// AppendPoint always use the zone's own colour.
        /// </summary>
        private sealed class ColoredSegment
        {
            public readonly LineRenderer Line;
            public readonly List<Vector3> Points = new List<Vector3>(8);
            public Color Color;
            public float Width;

            public ColoredSegment(LineRenderer line)
            {
                Line = line;
            }
        }
    }
}
