using System;
using UnityEngine;

namespace Moonmail2
{
    /// <summary>
    /// The burst where a parcel lands: a few debris pieces thrown from the impact that fall onto
    /// the ground query and rest. Presentation only; it never changes the simulation.
    /// </summary>
    public sealed class MM2Impact : MonoBehaviour
    {
        const float Duration = 1.2f;
        Vector3[] velocities = new Vector3[0];
        Transform[] pieces = new Transform[0];
        Func<float, float, float> ground;
        float floorFallback, elapsed;
        MM2Duel owner;

        public MM2Duel PresentationOwner { set { owner = value; } }
        public bool PresentationActive { get { return elapsed < Duration; } }

        public static MM2Impact Spawn(Vector3 at, float radius, int seed, Func<float, float, float> ground, bool standalone)
        {
            var root = new GameObject("MM2 impact");
            root.transform.position = at;
            MM2Impact impact = root.AddComponent<MM2Impact>();
            impact.ground = ground;
            impact.floorFallback = at.y - radius;
            // Without a destruction component or a layered model the burst also throws the
            // terrain's own debris.
            impact.pieces = new Transform[standalone ? 10 : 5];
            impact.velocities = new Vector3[impact.pieces.Length];
            var random = new System.Random(seed);
            for (int i = 0; i < impact.pieces.Length; i++)
            {
                var piece = new GameObject("MM2 impact debris");
                piece.transform.SetParent(root.transform, false);
                piece.transform.position = at;
                impact.pieces[i] = piece.transform;
                float angle = random.Next(1000) / 1000f * MathF.PI;
                float speed = radius * (1.5f + random.Next(1000) / 1000f * 1.5f);
                impact.velocities[i] = new Vector3(MathF.Cos(angle) * speed, MathF.Sin(angle) * speed, 0f);
            }
            return impact;
        }

        // The suite theme's colours tint the debris where a renderer draws it; headless, nothing does.
        public static MM2Impact Spawn(Vector3 at, float radius, int seed, Func<float, float, float> ground, bool standalone,
            Color dark, Color light, Color dust)
        {
            return Spawn(at, radius, seed, ground, standalone);
        }

        void Update()
        {
            if (!PresentationActive || owner != null && owner.OfflinePresentationPaused) return;
            float dt = Time.deltaTime;
            elapsed += dt;
            for (int i = 0; i < pieces.Length; i++)
            {
                Vector3 p = pieces[i].position, v = velocities[i];
                v.y -= 9.8f * dt;
                p += v * dt;
                float floor = ground != null ? ground(p.x, p.z) : floorFallback;
                if (p.y < floor) { p.y = floor; v = Vector3.zero; }
                pieces[i].position = p;
                velocities[i] = v;
            }
            if (!PresentationActive) Destroy(gameObject);
        }
    }

    /// <summary>
    /// Classic-terrain destruction: after a measured carve, the removed material settles for a
    /// time that grows with the crater. Presentation only.
    /// </summary>
    public sealed class MM2TurquoiseDestruction : MonoBehaviour
    {
        float remaining;
        MM2Duel owner;

        public MM2Duel PresentationOwner { set { owner = value; } }
        public bool PresentationActive { get { return remaining > 0f; } }

        public void OnImpact(MM2CarveResult carve, int seed)
        {
            if (carve.changedSamples <= 0) return;
            remaining = Mathf.Max(remaining, 0.5f + Mathf.Min(1f, carve.removedArea * 0.1f));
        }

        void Update()
        {
            if (remaining <= 0f || owner != null && owner.OfflinePresentationPaused) return;
            remaining -= Time.deltaTime;
        }
    }
}
