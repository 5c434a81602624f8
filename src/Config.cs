/*
 * Builds the mod's BepInEx config and offers helpers that turn its text settings into Unity
 * values. The constructor binds a General scale, a section per doll part, and a Rod section. Part
 * entries are filled from PartDefinition.All and stored in Parts, keyed by the part. The held
 * offsets are read with ParseVector and the glow colour with ParseColor, each falling back to a
 * value the caller gives.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;
using WoodenDollScrap.Geometry;

namespace WoodenDollScrap.Legacy
{
    /// <summary>Config for one spawnable part.</summary>
    internal sealed class PartConfig
    {
        public ConfigEntry<bool> Enabled;
        public ConfigEntry<int> Rarity;
        public ConfigEntry<int> MinValue;
        public ConfigEntry<int> MaxValue;
        public ConfigEntry<float> WeightLb;
        /// <summary>
        /// Stored as "x,y,z" text, which ParseVector turns into a Vector3.
        /// </summary>
        public ConfigEntry<string> HeldPositionOffset;
        public ConfigEntry<string> HeldRotationOffset;
    }

    /// <summary>
    /// Owns every bound entry, so callers read live values from here rather than caching them.
    /// </summary>
    internal sealed class DollConfig
    {
        public readonly ConfigEntry<float> Scale;
        public readonly ConfigEntry<float> RodGlowIntensity;
        public readonly ConfigEntry<string> RodGlowColor;
        public readonly ConfigEntry<float> RodHumVolume;
        public readonly Dictionary<DollPart, PartConfig> Parts = new Dictionary<DollPart, PartConfig>();

        public DollConfig(ConfigFile cfg)
        {
            Scale = cfg.Bind("General", "Scale", 1f, new ConfigDescription(
                "Size multiplier for all doll parts. 1.0 = the size of the default player's body parts. Needs a restart.",
                new AcceptableValueRange<float>(0.25f, 3f)));

            // Each part gets its own config section, named by its DollPart's ToString(). Entry
            // keys repeat across parts without clashing.
            foreach (var def in PartDefinition.All)
            {
                var section = def.Part.ToString();
                var p = new PartConfig
                {
                    Enabled = cfg.Bind(section, "Enabled", true, "Spawn this part as scrap. Host's setting decides."),
                    Rarity = cfg.Bind(section, "Rarity", def.DefaultRarity,
                        new ConfigDescription("Spawn weight on every moon (vanilla scrap uses roughly 5-100). Host's setting decides.",
                        new AcceptableValueRange<int>(0, 500))),
                    MinValue = cfg.Bind(section, "MinValue", 50,
                        new ConfigDescription("Lowest sell value in credits. Host's setting decides.",
                        new AcceptableValueRange<int>(1, 5000))),
                    MaxValue = cfg.Bind(section, "MaxValue", 100,
                        new ConfigDescription("Highest sell value in credits. Host's setting decides.",
                        new AcceptableValueRange<int>(1, 5000))),
                    WeightLb = cfg.Bind(section, "WeightLb", def.DefaultWeightLb,
                        new ConfigDescription("Carry weight in pounds.", new AcceptableValueRange<float>(0f, 290f))),
                    HeldPositionOffset = cfg.Bind(section, "HeldPositionOffset", "0,0,0",
                        "Offset (x,y,z metres) from the hand while held. Tune if the part clips into the camera."),
                    HeldRotationOffset = cfg.Bind(section, "HeldRotationOffset", "0,0,0",
                        "Rotation (x,y,z degrees) while held.")
                };
                // Upgrade configs written before value and weight were tuned down. Only hits files still on the old defaults.
                if (p.MinValue.Value == 100 && p.MaxValue.Value == 200) { p.MinValue.Value = 50; p.MaxValue.Value = 100; }
                // If two definitions share a part, the later one overwrites the earlier in Parts.
                Parts[def.Part] = p;
            }

            RodGlowIntensity = cfg.Bind("Rod", "GlowIntensity", 10f,
                new ConfigDescription("Brightness of the rod's bulbs at the peak of a pulse (0 = no glow).",
                new AcceptableValueRange<float>(0f, 200f)));
            // Stored as text so it can be edited by hand. ParseColor accepts it with or without a
            // leading '#'.
            RodGlowColor = cfg.Bind("Rod", "GlowColor", "4DFF9E", "Glow colour of the rod's bulbs as RRGGBB hex.");
            RodHumVolume = cfg.Bind("Rod", "HumVolume", 0.35f,
                new ConfigDescription("Volume of the rod's hum (0 = silent).", new AcceptableValueRange<float>(0f, 1f)));
        }

        /// <summary>
        /// Strips surrounding spaces and every leading '#', then adds exactly one back for Unity's
        /// parser. Both " 4DFF9E" and "##4DFF9E" become "#4DFF9E". Empty, whitespace or unparsable
        /// input returns fallback.
        /// </summary>
        public static Color ParseColor(string hex, Color fallback)
        {
            if (string.IsNullOrWhiteSpace(hex)) return fallback;
            string s = hex.Trim().TrimStart('#');
            return ColorUtility.TryParseHtmlString("#" + s, out var c) ? c : fallback;
        }

        /// <summary>
        /// Needs exactly three comma-separated numbers. "0.1, -0.05,0" gives (0.1, -0.05, 0), while
        /// "1,2" or "1,2,3,4" gives fallback.
        /// </summary>
        public static Vector3 ParseVector(string text, Vector3 fallback)
        {
            if (string.IsNullOrWhiteSpace(text)) return fallback;
            var parts = text.Split(',');
            if (parts.Length != 3) return fallback;
            float[] v = new float[3];
            for (int i = 0; i < 3; i++)
                if (!float.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v[i])) return fallback;
            return new Vector3(v[0], v[1], v[2]);
        }
    }
}
