// Stand-in for Unity's physics (UnityEngine): a flat world. Rays and casts hit the ground plane at
// height 0 (a collider on the "Terrain" layer) and nothing else; rigidbodies hold their data, and a
// moving one whose collider comes within reach of another body's sends both OnCollisionEnter.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    [Flags] public enum RigidbodyConstraints { None = 0, FreezePositionY = 4, FreezeRotation = 112, FreezeAll = 126 }

    public struct LayerMask
    {
        private static readonly string[] names =
            { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "Terrain", "Map", "Character", "Item", "Rope", "Fog" };
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
        public static int NameToLayer(string name) => Array.IndexOf(names, name);
        public static string LayerToName(int layer) => layer >= 0 && layer < names.Length ? names[layer] : "";
        public static int GetMask(params string[] layers)
        {
            int m = 0;
            foreach (var l in layers) { int i = NameToLayer(l); if (i >= 0) m |= 1 << i; }
            return m;
        }
    }

    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
        public Vector3 GetPoint(float d) => origin + direction * d;
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
        public Transform transform => collider != null ? collider.transform : null;
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        /// <summary>
        /// The bounds are built from the transform's position and scale alone, ignoring the
        /// collider's size, radius and center, unlike Unity's world-space collider bounds.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position, transform.lossyScale);
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public PhysicsMaterial sharedMaterial { get; set; }
        public Vector3 ClosestPoint(Vector3 p) => bounds.ClosestPoint(p);
    }
    public class SphereCollider : Collider { public float radius { get; set; } = 0.5f; public Vector3 center { get; set; } }
    public class BoxCollider : Collider { public Vector3 size { get; set; } = Vector3.one; public Vector3 center { get; set; } }
    public class CapsuleCollider : Collider { public float radius { get; set; } = 0.5f; public float height { get; set; } = 2f; public Vector3 center { get; set; } }
    public class MeshCollider : Collider { public Mesh sharedMesh { get; set; } public bool convex { get; set; } }
    public sealed class PhysicsMaterial : Object { }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 linearVelocity { get => velocity; set => velocity = value; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public float linearDamping { get => drag; set => drag = value; }
        public float angularDrag { get; set; } = 0.05f;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public bool detectCollisions { get; set; } = true;
        public RigidbodyConstraints constraints { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public Vector3 centerOfMass { get; set; }
        public void AddForce(Vector3 force) => AddForce(force, ForceMode.Force);
        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (isKinematic) return;
            float dt = Time.fixedDeltaTime;
            velocity += mode switch
            {
                ForceMode.Force => force / Mathf.Max(mass, 1e-4f) * dt,
                ForceMode.Acceleration => force * dt,
                ForceMode.Impulse => force / Mathf.Max(mass, 1e-4f),
                _ => force,
            };
        }
        /// <summary>
        /// Torque does nothing here, while Unity changes angularVelocity.
        /// </summary>
        public void AddTorque(Vector3 torque) { }
        public void AddTorque(Vector3 torque, ForceMode mode) { }
        /// <summary>
        /// The body moves at once, while Unity applies MovePosition and MoveRotation during the
        /// next physics step.
        /// </summary>
        public void MovePosition(Vector3 p) => position = p;
        public void MoveRotation(Quaternion r) => rotation = r;
        public void Sleep() { }
        public void WakeUp() { }
    }

    public struct ContactPoint { public Vector3 point, normal; }

    public class Collision
    {
        public Collider collider;
        public GameObject gameObject => collider != null ? collider.gameObject : null;
        public Transform transform => collider != null ? collider.transform : null;
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
        public Vector3 relativeVelocity;
        public ContactPoint[] contacts = Array.Empty<ContactPoint>();
        public ContactPoint GetContact(int i) => contacts[i];
        public int contactCount => contacts.Length;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public static Vector3 gravity { get; set; } = new Vector3(0, -9.81f, 0);
        private static Collider ground;

        /// <summary>The flat ground: one collider on the Terrain layer at height 0.</summary>
        public static Collider Ground
        {
            get
            {
                if (ground == null)
                {
                    var go = new GameObject("Ground");
                    go.layer = LayerMask.NameToLayer("Terrain");
                    go.sceneName = Engine.DontDestroyScene;
                    go.hideFlags = HideFlags.HideAndDontSave;
                    ground = go.AddComponent<BoxCollider>();
                }
                return ground;
            }
        }

        private static HashSet<(Collider, Collider)> touching = new HashSet<(Collider, Collider)>();

        /// <summary>Once a frame, after FixedUpdate: each moving rigidbody's collider that meets another body's collider starts a collision, sent to both sides (disabled behaviours too, as Unity does).</summary>
        internal static void Collide()
        {
            var bodies = Engine.Find<Collider>(false).Where(c => c.enabled && !c.isTrigger && c.attachedRigidbody != null).ToList();
            var now = new HashSet<(Collider, Collider)>();
            foreach (var a in bodies)
            {
                var ra = a.attachedRigidbody;
                if (ra.isKinematic || ra.velocity == Vector3.zero) continue;
                foreach (var b in bodies)
                {
                    var rb = b.attachedRigidbody;
                    if (rb == ra || b.transform.root == a.transform.root
                        || Vector3.Distance(a.transform.position, b.transform.position) > Reach(a) + Reach(b)) continue;
                    var pair = a.GetInstanceID() < b.GetInstanceID() ? (a, b) : (b, a);
                    if (!now.Add(pair) || touching.Contains(pair)) continue;
                    var point = (a.transform.position + b.transform.position) * 0.5f;
                    var normal = (a.transform.position - b.transform.position).normalized;
                    // Each side is told the other's velocity relative to its own.
                    Send(a, b, rb.velocity - ra.velocity, point, normal);
                    Send(b, a, ra.velocity - rb.velocity, point, -normal);
                }
            }
            touching = now;
        }

        private static float Reach(Collider c) => c switch
        {
            SphereCollider s => s.radius,
            CapsuleCollider s => s.radius,
            BoxCollider s => Mathf.Max(s.size.x, Mathf.Max(s.size.y, s.size.z)) * 0.5f,
            _ => 0.5f,
        } * c.transform.lossyScale.x;

        private static void Send(Collider self, Collider other, Vector3 relative, Vector3 point, Vector3 normal)
        {
            var collision = new Collision { collider = other, relativeVelocity = relative, contacts = new[] { new ContactPoint { point = point, normal = normal } } };
            foreach (var mb in self.GetComponents<MonoBehaviour>())
            {
                var m = mb.GetType().GetMethod("OnCollisionEnter", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(Collision) }, null);
                try { m?.Invoke(mb, new object[] { collision }); }
                catch (TargetInvocationException e) { Engine.Report(e.InnerException ?? e); }
            }
        }

        private static bool HitsGround(int mask) =>
            (mask & ((1 << LayerMask.NameToLayer("Terrain")) | (1 << LayerMask.NameToLayer("Map")))) != 0;

        private static bool Cast(Vector3 origin, Vector3 dir, float max, int mask, out RaycastHit hit)
        {
            hit = default;
            if (!HitsGround(mask)) return false;
            dir = dir.normalized;
            if (origin.y < 0f || dir.y >= -1e-6f) return false;
            float d = origin.y / -dir.y;
            if (d > max) return false;
            hit = new RaycastHit { point = origin + dir * d, normal = Vector3.up, distance = d, collider = Ground };
            return true;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction) => Cast(origin, direction, float.PositiveInfinity, DefaultRaycastLayers, out _);
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance) => Cast(origin, direction, maxDistance, DefaultRaycastLayers, out _);
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) => Cast(origin, direction, maxDistance, layerMask, out _);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit) => Cast(origin, direction, float.PositiveInfinity, DefaultRaycastLayers, out hit);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance) => Cast(origin, direction, maxDistance, DefaultRaycastLayers, out hit);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask) => Cast(origin, direction, maxDistance, layerMask, out hit);
        /// <summary>
        /// The QueryTriggerInteraction argument is ignored, since only the ground is ever hit.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction q) => Cast(origin, direction, maxDistance, layerMask, out hit);
        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance, int layerMask) => Cast(ray.origin, ray.direction, maxDistance, layerMask, out hit);
        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance) => Cast(ray.origin, ray.direction, maxDistance, DefaultRaycastLayers, out hit);
        public static bool Linecast(Vector3 start, Vector3 end) => Linecast(start, end, out _, DefaultRaycastLayers);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask) => Linecast(start, end, out _, layerMask);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction q) => Linecast(start, end, out _, layerMask);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hit) => Linecast(start, end, out hit, DefaultRaycastLayers);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hit, int layerMask) =>
            Cast(start, end - start, (end - start).magnitude, layerMask, out hit);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hit, int layerMask, QueryTriggerInteraction q) => Linecast(start, end, out hit, layerMask);
        /// <summary>
        /// The cast is a ray from the sphere's lowest point, so angled casts report a different
        /// point and distance than Unity's swept sphere.
        /// </summary>
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask) =>
            Cast(origin + Vector3.down * radius, direction, maxDistance, layerMask, out hit);
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction q) =>
            SphereCast(origin, radius, direction, out hit, maxDistance, layerMask);
        /// <summary>
        /// At most one hit, the ground, is ever returned.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) =>
            Cast(origin, direction, maxDistance, layerMask, out var hit) ? new[] { hit } : Array.Empty<RaycastHit>();
        public static Collider[] OverlapSphere(Vector3 position, float radius) => OverlapSphere(position, radius, DefaultRaycastLayers);
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask) =>
            HitsGround(layerMask) && position.y <= radius ? new[] { Ground } : Array.Empty<Collider>();
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction q) => OverlapSphere(position, radius, layerMask);
        public static bool CheckSphere(Vector3 position, float radius, int layerMask) => OverlapSphere(position, radius, layerMask).Length > 0;
        public static bool CheckSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction q) => CheckSphere(position, radius, layerMask);
        /// <summary>
        /// This does nothing, so Collide still pairs these colliders, unlike Unity, which stops
        /// collisions between them.
        /// </summary>
        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true) { }
        public static void SyncTransforms() { }
    }
}
