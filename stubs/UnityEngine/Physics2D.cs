// Stand-in for the Unity engine (not the engine itself): 2D physics with axis-aligned boxes only, written
// from how the scripts call it. Bodies move by MovePosition, walls (solid boxes without a body) stop them,
// and overlaps that begin or end send the trigger and collision messages.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Collider2D : Behaviour
    {
        public bool isTrigger { get; set; }
        public Vector2 offset { get; set; }
    }

    /// <summary>An axis-aligned box of the given size around the object's position.</summary>
    public sealed class BoxCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = Vector2.one;

        /// <summary>
        /// This stub ignores rotation and localScale, while in Unity the box turns and scales with
        /// its transform.
        /// </summary>
        internal Vector2 Min(Vector2 at) => at + offset - size * 0.5f;
        internal Vector2 Max(Vector2 at) => at + offset + size * 0.5f;
    }

    public sealed class Rigidbody2D : Component
    {
        internal Vector2? Target;

        public Vector2 position
        {
            get => transform.position;
            set => transform.position = new Vector3(value.x, value.y, transform.position.z);
        }

        public float rotation
        {
            get => transform.rotation.eulerAngles.z;
            set => transform.rotation = Quaternion.Euler(0f, 0f, value);
        }

        /// <summary>
        /// These values are only stored in this stub; nothing moves a body by its velocity or by
        /// gravity. In Unity a dynamic body falls under gravity and follows its velocity each
        /// physics step.
        /// </summary>
        public Vector2 linearVelocity { get; set; }
        public float angularVelocity { get; set; }

        /// <summary>Applied at the next physics step.</summary>
        public void MovePosition(Vector2 target) => Target = target;
    }

    public sealed class Collision2D
    {
        internal Collision2D(Collider2D other)
        {
            collider = other;
        }

        public Collider2D collider { get; }
    }

    public struct RaycastHit2D
    {
        public Collider2D collider;
        public Vector2 point;
        public Vector2 normal;
        public float distance;
    }

    public struct ContactFilter2D
    {
        public bool useTriggers;
        public bool useLayerMask;
        public LayerMask layerMask;

        public void SetLayerMask(LayerMask mask)
        {
            layerMask = mask;
            useLayerMask = true;
        }
    }

    public static class Physics2D
    {
        private static readonly List<BoxCollider2D> Boxes = new List<BoxCollider2D>();
        private static readonly List<Rigidbody2D> Bodies = new List<Rigidbody2D>();
        private static HashSet<(BoxCollider2D, BoxCollider2D)> _contacts = new HashSet<(BoxCollider2D, BoxCollider2D)>();

        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction, float distance, int layerMask) =>
            RaycastAll(origin, direction, distance, layerMask).FirstOrDefault();

        /// <summary>Every box on the mask the ray meets within the distance, nearest first.</summary>
        public static RaycastHit2D[] RaycastAll(Vector2 origin, Vector2 direction, float distance, int layerMask)
        {
            var hits = new List<RaycastHit2D>();
            foreach (BoxCollider2D box in Live(layerMask))
            {
                if (Intersect(box, origin, direction.normalized, distance, out RaycastHit2D hit))
                {
                    hits.Add(hit);
                }
            }

            return hits.OrderBy(h => h.distance).ToArray();
        }

        /// <summary>Boxes on the filter's mask that hold the point; triggers only when useTriggers.</summary>
        public static int OverlapPoint(Vector2 point, ContactFilter2D filter, Collider2D[] results)
        {
            int count = 0;
            foreach (BoxCollider2D box in Live(filter.useLayerMask ? filter.layerMask.value : ~0))
            {
                Vector2 min = box.Min(box.transform.position), max = box.Max(box.transform.position);
                if ((filter.useTriggers || !box.isTrigger) && count < results.Length
                    && point.x >= min.x && point.x <= max.x && point.y >= min.y && point.y <= max.y)
                {
                    results[count++] = box;
                }
            }

            return count;
        }

        internal static void Register(Component component)
        {
            if (component is BoxCollider2D box)
            {
                Boxes.Add(box);
            }
            else if (component is Rigidbody2D body)
            {
                Bodies.Add(body);
            }
        }

        internal static void Unregister(GameObject gameObject)
        {
            Boxes.RemoveAll(b => b.gameObject == gameObject);
            Bodies.RemoveAll(b => b.gameObject == gameObject);
        }

        internal static void Clear()
        {
            Boxes.Clear();
            Bodies.Clear();
            _contacts.Clear();
        }

        /// <summary>
        /// Moves the bodies to their MovePosition targets, kept on the free axis or refused where a
        /// wall is in the way, then sends the messages of the overlaps that began or ended.
        /// </summary>
        internal static void Step()
        {
            foreach (Rigidbody2D body in Bodies.Where(b => b.gameObject.activeInHierarchy && b.Target != null).ToArray())
            {
                Vector2 from = body.position, to = body.Target.Value;
                body.Target = null;
                foreach (Vector2 candidate in new[] { to, new Vector2(to.x, from.y), new Vector2(from.x, to.y) })
                {
                    if (!Blocked(body, candidate))
                    {
                        body.position = candidate;
                        break;
                    }
                }
            }

            BoxCollider2D[] live = Live(~0).ToArray();
            var contacts = new HashSet<(BoxCollider2D, BoxCollider2D)>();
            for (int i = 0; i < live.Length; i++)
            {
                for (int j = i + 1; j < live.Length; j++)
                {
                    if ((HasBody(live[i]) || HasBody(live[j]))
                        && Overlap(live[i], live[i].transform.position, live[j]))
                    {
                        contacts.Add((live[i], live[j]));
                    }
                }
            }

            // Collision messages here need the boxes to overlap, and Blocked keeps solid bodies
            // out of walls, so a body stopped by a wall gets no OnCollisionEnter2D. In Unity,
            // touching contact sends it.
            foreach ((BoxCollider2D a, BoxCollider2D b) in contacts.Except(_contacts).ToArray())
            {
                bool trigger = a.isTrigger || b.isTrigger;
                SendAll(a, trigger ? "OnTriggerEnter2D" : "OnCollisionEnter2D", trigger ? b : new Collision2D(b));
                SendAll(b, trigger ? "OnTriggerEnter2D" : "OnCollisionEnter2D", trigger ? a : new Collision2D(a));
            }

            // Only trigger pairs get an exit message in this stub; Unity also sends
            // OnCollisionExit2D when solid contact ends.
            foreach ((BoxCollider2D a, BoxCollider2D b) in _contacts.Except(contacts).Where(p => p.Item1.isTrigger || p.Item2.isTrigger).ToArray())
            {
                SendAll(a, "OnTriggerExit2D", b);
                SendAll(b, "OnTriggerExit2D", a);
            }

            _contacts = contacts;
        }

        private static IEnumerable<BoxCollider2D> Live(int layerMask) =>
            Boxes.Where(b => b.isActiveAndEnabled && (layerMask & (1 << b.gameObject.layer)) != 0);

        private static bool HasBody(Component component) => component.GetComponent<Rigidbody2D>() != null;

        private static bool Overlap(BoxCollider2D box, Vector2 at, BoxCollider2D other)
        {
            Vector2 min = box.Min(at), max = box.Max(at);
            Vector2 otherMin = other.Min(other.transform.position), otherMax = other.Max(other.transform.position);
            return min.x < otherMax.x && otherMin.x < max.x && min.y < otherMax.y && otherMin.y < max.y;
        }

        private static bool Blocked(Rigidbody2D body, Vector2 at)
        {
            foreach (BoxCollider2D own in Live(~0).Where(b => b.gameObject == body.gameObject && !b.isTrigger))
            {
                if (Live(~0).Any(wall => !wall.isTrigger && !HasBody(wall) && Overlap(own, at, wall)))
                {
                    return true;
                }
            }

            return false;
        }

        private static void SendAll(BoxCollider2D target, string message, object argument)
        {
            if (target.gameObject.activeInHierarchy)
            {
                foreach (MonoBehaviour behaviour in target.gameObject.Components.OfType<MonoBehaviour>().ToArray())
                {
                    Engine.Send(behaviour, message, argument);
                }
            }
        }

        /// <summary>Slab test; a ray that starts inside the box hits it at distance 0.</summary>
        private static bool Intersect(BoxCollider2D box, Vector2 origin, Vector2 direction, float distance, out RaycastHit2D hit)
        {
            hit = default;
            Vector2 min = box.Min(box.transform.position), max = box.Max(box.transform.position);
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            Vector2 normal = -direction;
            for (int axis = 0; axis < 2; axis++)
            {
                float o = axis == 0 ? origin.x : origin.y, d = axis == 0 ? direction.x : direction.y;
                float low = axis == 0 ? min.x : min.y, high = axis == 0 ? max.x : max.y;
                if (Math.Abs(d) < 1e-8f)
                {
                    if (o <= low || o >= high)
                    {
                        return false;
                    }

                    continue;
                }

                float near = (low - o) / d, far = (high - o) / d;
                if (near > far)
                {
                    (near, far) = (far, near);
                }

                if (near > enter)
                {
                    enter = near;
                    normal = axis == 0 ? new Vector2(-Math.Sign(d), 0f) : new Vector2(0f, -Math.Sign(d));
                }

                exit = Math.Min(exit, far);
            }

            if (enter > exit || exit <= 0f || enter > distance)
            {
                return false;
            }

            float at = Math.Max(0f, enter);
            hit = new RaycastHit2D
            {
                collider = box,
                point = origin + direction * at,
                normal = enter < 0f ? -direction : normal,
                distance = at
            };
            return true;
        }
    }
}
