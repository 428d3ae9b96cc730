/*
 * Draws pooled, drifting particles over a card. Add creates a W×H rect centred on the card and
 * stores the look parameters. Each Update adds time to a spawn accumulator and starts one mote per
 * whole unit. It reuses dead motes and stops growing the pool at 28. It then moves each live mote
 * and sets its alpha from a sine envelope and a twinkle. When arrows is set, a separate pool of up
 * to 8 chevrons runs through UpdateArrows with the same dt and strength. Pooled images are never
 * destroyed; dead ones are made clear.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace PeakRoguelike
{
    /// <summary>
    /// Soft drifting motes over a card. Every other mote carries a thin, turning flare.
    /// An optional stream of rising chevrons can run alongside them.
    /// </summary>
    internal class Sparkles : MonoBehaviour
    {
        private class Mote
        {
            public Image Dot, Flare;
            public Vector2 Pos, Vel;
            public float Age, Life, Size, Phase;
            public bool Live;
        }

        /// <summary>
        /// Zero is normal. Boost 1 doubles the spawn rate, moves particles at 1.6x speed and raises
        /// strength from 0.8 to 1.05 times alpha.
        /// </summary>
        public float Boost;

        /// <summary>Multiplies the opacity of the whole layer.</summary>
        public float Dim = 1f;
        private Color color;
        private readonly List<Mote> motes = new List<Mote>();
        private readonly List<Mote> arrowMotes = new List<Mote>();
        private float rate, speed, size, alpha, spawn, arrowSpawn;
        private bool arrows;
        private const int Max = 28;
        private const int MaxArrows = 8;
        /// <summary>
        /// The layer size; mote positions are offsets from its centre.
        /// </summary>
        private const float W = 470f, H = 620f;

        public static Sparkles Add(RectTransform card, Color color, float rate, float speed,
            float size, float alpha = 1f, bool arrows = false)
        {
            var rt = Ui.Rect(card, "Sparkles");
            rt.sizeDelta = new Vector2(W, H);
            var s = rt.gameObject.AddComponent<Sparkles>();
            s.color = color;
            s.rate = rate;
            s.speed = speed;
            s.size = size;
            s.alpha = alpha;
            s.arrows = arrows;
            // The accumulator starts in [0, 2), which staggers first spawns between cards; a start
            // of 1 or more spawns one mote on the first frame.
            s.spawn = Random.value * 2f;
            // A value of its own, so the two streams never sync up into pairs.
            s.arrowSpawn = Random.value;
            return s;
        }

        private Mote FreeArrow()
        {
            foreach (var free in arrowMotes) if (!free.Live) return free;
            var dot = Ui.Image(transform, "Arrow", UiArt.Chevron(64), Color.clear);
            dot.raycastTarget = false;
            var m = new Mote { Dot = dot };
            arrowMotes.Add(m);
            return m;
        }

        private void UpdateArrows(float dt, float strength)
        {
            // Chevrons spawn at 40% of the mote rate.
            arrowSpawn += dt * rate * 0.4f * (1f + Boost);
            while (arrowSpawn >= 1f)
            {
                arrowSpawn -= 1f;
                // When the pool is full and every chevron is live, this spawn is dropped rather
                // than queued; the leftover fraction carries over.
                if (arrowMotes.Count >= MaxArrows && !arrowMotes.Exists(x => !x.Live)) break;
                var m = FreeArrow();
                m.Live = true;
                m.Age = 0f;
                m.Size = size * Random.Range(0.9f, 1.4f);
                m.Phase = Random.value * 6.3f;
                // Chevrons start in a low band, y from -310 to -155.
                m.Pos = new Vector2(Random.Range(-W * 0.42f, W * 0.42f), Random.Range(-H * 0.5f, -H * 0.25f));
                m.Vel = new Vector2(0f, speed * Random.Range(2.2f, 3f));
                // Life is set so the chevron dies at y = 0.4·H = 248. Starting at -200 with speed
                // 20, Vel.y is 44 at the low end, so Life = 448/44 ≈ 10.2 s. Boost speeds the
                // motion but not Life, so a boosted chevron climbs past 248 before it dies.
                m.Life = (H * 0.4f - m.Pos.y) / m.Vel.y;
            }
            foreach (var m in arrowMotes)
            {
                if (!m.Live) continue;
                m.Age += dt;
                if (m.Age >= m.Life) { m.Live = false; m.Dot.color = Color.clear; continue; }
                m.Pos += m.Vel * (1f + 0.6f * Boost) * dt;
                // rise goes 0 → 1 → 0 over the life, so each chevron fades in and out.
                float rise = Mathf.Sin(Mathf.PI * m.Age / m.Life);
                float tw = 0.75f + 0.25f * Mathf.Sin(m.Phase + m.Age * 7f);
                m.Dot.color = new Color(color.r, color.g, color.b, Mathf.Clamp01(rise * tw * strength));
                m.Dot.rectTransform.anchoredPosition = m.Pos;
                m.Dot.rectTransform.sizeDelta = Vector2.one * m.Size;
            }
        }

        private Mote Free()
        {
            foreach (var free in motes) if (!free.Live) return free;
            var dot = Ui.Image(transform, "Mote", UiArt.Radial(32, 0f, 2.4f), Color.clear);
            dot.raycastTarget = false;
            var m = new Mote { Dot = dot };
            // A flare is attached by pool index, to the 1st, 3rd, 5th… mote created, and stays
            // with that pooled object on every reuse.
            if (motes.Count % 2 == 0)
            {
                m.Flare = Ui.Image(dot.rectTransform, "Flare", UiArt.Radial(32, 0f, 1.6f), Color.clear);
                m.Flare.raycastTarget = false;
            }
            motes.Add(m);
            return m;
        }

        private void Update()
        {
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            spawn += dt * rate * (1f + Boost);
            while (spawn >= 1f)
            {
                spawn -= 1f;
                // The same cap as the chevrons: with 28 motes all live, the spawn is dropped.
                if (motes.Count >= Max && !motes.Exists(x => !x.Live)) break;
                var m = Free();
                m.Live = true;
                m.Age = 0f;
                m.Life = Random.Range(1.6f, 2.8f);
                m.Size = size * Random.Range(0.5f, 1.2f);
                m.Phase = Random.value * 6.3f;
                // Motes spawn across the full width, from the bottom edge up to one third of the
                // height (y from -310 to about 207).
                m.Pos = new Vector2(Random.Range(-W * 0.5f, W * 0.5f),
                    Random.Range(-H * 0.5f, H / 3f));
                m.Vel = new Vector2(Random.Range(-8f, 8f), speed * Random.Range(0.6f, 1.3f));
            }
            float strength = alpha * (0.8f + 0.25f * Boost) * Dim;
            if (arrows) UpdateArrows(dt, strength);
            foreach (var m in motes)
            {
                if (!m.Live) continue;
                m.Age += dt;
                if (m.Age >= m.Life)
                {
                    m.Live = false;
                    m.Dot.color = Color.clear;
                    if (m.Flare != null) m.Flare.color = Color.clear;
                    continue;
                }
                // a little sway, and faster while boosted
                m.Pos += (m.Vel * (1f + 0.6f * Boost) + new Vector2(Mathf.Sin(m.Age * 2.2f + m.Phase) * 10f, 0f)) * dt;
                float u = m.Age / m.Life;
                // The envelope peaks at mid-life, and the twinkle ranges 0.4–1.0. At u = 0.5 with
                // twinkle 1 and strength 0.8, the alpha is 0.8.
                float envelope = Mathf.Sin(Mathf.PI * u);
                float tw = 0.7f + 0.3f * Mathf.Sin(m.Phase + m.Age * 9f);
                Color c = new Color(color.r, color.g, color.b, Mathf.Clamp01(envelope * tw * strength));
                m.Dot.color = c;
                m.Dot.rectTransform.anchoredPosition = m.Pos;
                m.Dot.rectTransform.sizeDelta = Vector2.one * m.Size;
                if (m.Flare != null)
                {
                    m.Flare.color = c;
                    // The flare is a thin streak 2.6x long and 0.22x thick, starting at 45° and
                    // turning 40° per second. As a child of the dot, it follows the dot's
                    // position.
                    m.Flare.rectTransform.sizeDelta = new Vector2(m.Size * 2.6f, m.Size * 0.22f);
                    m.Flare.rectTransform.localRotation = Quaternion.Euler(0f, 0f, 45f + m.Age * 40f);
                }
            }
        }
    }
}
