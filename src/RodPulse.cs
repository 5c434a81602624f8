/*
 * Animates the rod's bulbs and hum from one shared heartbeat clock. Start caches each bulb's base
 * scale and randomises the beat phase and hum start point. Each Update first creates per-bulb glow
 * materials once SharedGlow is set. It then swells and lights every bulb from its delayed beat,
 * and drives the hum from the strongest beat. OnDestroy destroys those material copies.
 */
using System;
using UnityEngine;

namespace WoodenDollScrap
{
    /// <summary>
    /// Bulb rhythm for the rod: each bulb runs an asymmetric heartbeat, phase-offset
    /// down the shaft so the pulse appears to travel, plus a short swell in the
    /// rod's low hum. The hum pauses while the rod is pocketed or deactivated.
    ///
    /// Bulb materials are instanced per bulb because each beats with its own phase.
    /// </summary>
    public class RodPulse : MonoBehaviour
    {
        internal static Material SharedGlow;
        internal static Color GlowColor = new Color(0.30f, 1f, 0.62f);
        internal static float GlowIntensity = 10f;
        internal static float HumVolume = 0.35f;

        public Transform[] Bulbs;
        public Renderer[] BulbRenderers;
        public AudioSource Hum;
        public GrabbableObject Prop;

        Material[] instances;
        Vector3[] baseScales;
        float phase;

        const float BeatsPerSecond = 1.15f;
        const float WaveDelay = 0.22f;
        const float Swell = 0.08f;

        void Start()
        {
            // A random offset of up to ten beats keeps separate rods from pulsing in step.
            phase = UnityEngine.Random.value * 10f;
            baseScales = new Vector3[Bulbs.Length];
            for (int i = 0; i < Bulbs.Length; i++) baseScales[i] = Bulbs[i].localScale;

            if (Hum != null && Hum.clip != null)
            {
                Hum.time = UnityEngine.Random.value * Hum.clip.length * 0.9f;
                // Volume starts at zero and is set from the beat on the first unmuted Update.
                Hum.volume = 0f;
            }
        }

        void Update()
        {
            // This is retried each frame until SharedGlow is assigned, then runs once.
            if (instances == null && SharedGlow != null) CreateInstances();

            float t = Time.time * BeatsPerSecond + phase;
            float pulseMax = 0f;

            for (int i = 0; i < Bulbs.Length; i++)
            {
                // Each bulb lags the previous one by 0.22 beat, about 0.19 s at 1.15 beats per
                // second.
                float beat = Beat(t - i * WaveDelay);
                pulseMax = Mathf.Max(pulseMax, beat);

                Bulbs[i].localScale = baseScales[i] * (1f + Swell * beat);
                if (instances != null)
                {
                    // Brightness runs from 2.5 at rest to 10 at a full beat.
                    Color c = GlowColor * (GlowIntensity * (0.25f + 0.75f * beat));
                    instances[i].SetColor("_EmissiveColor", c);
                    instances[i].SetColor("_EmissionColor", c);
                }
            }

            if (Hum == null) return;
            bool muted = HumVolume <= 0f || (Prop != null && (Prop.isPocketed || Prop.deactivated));
            if (muted)
            {
                if (Hum.isPlaying) Hum.Pause();
                return;
            }
            if (!Hum.isPlaying) Hum.Play();
            // For example, a full beat gives 0.35 volume and a quiet moment gives 0.1575.
            Hum.volume = HumVolume * (0.45f + 0.55f * pulseMax);
            Hum.pitch = 0.96f + Swell * pulseMax;
        }

        void CreateInstances()
        {
            // Instances are indexed by bulb number, so BulbRenderers must be at least as long as
            // Bulbs.
            instances = new Material[BulbRenderers.Length];
            for (int i = 0; i < BulbRenderers.Length; i++)
            {
                instances[i] = new Material(SharedGlow);
                BulbRenderers[i].sharedMaterial = instances[i];
            }
        }

        /// <summary>Asymmetric heartbeat: sharp first strike, softer second beat.</summary>
        static float Beat(float t)
        {
            float frac = t - Mathf.Floor(t);
            // At frac 0.10 the strike is 1, and at 0.32 the echo alone gives 0.6.
            float strike = Mathf.Exp(-Sq((frac - 0.10f) / 0.06f));
            float echo = 0.6f * Mathf.Exp(-Sq((frac - 0.32f) / 0.07f));
            return Mathf.Clamp01(strike + echo);
        }

        static float Sq(float x) { return x * x; }

        void OnDestroy()
        {
            if (instances == null) return;
            foreach (Material m in instances) if (m != null) Destroy(m);
        }
    }
}
