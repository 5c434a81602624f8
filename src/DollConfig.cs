/*
 * Binds the mod's BepInEx settings and turns the text-valued ones into Unity values. The
 * constructor creates one PartConfig for each entry of PartDefinition.All, with keys prefixed by
 * the part's item name. It also binds the global scale and the rod's glow and hum settings, and
 * DollContent.Register later reads all of these by part. Vector and colour settings are stored as
 * "x,y,z" strings, and ParseVector and ParseColor return the caller's fallback instead of throwing
 * when the text is bad.
 */
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;
using WoodenDollScrap.Geometry;

namespace WoodenDollScrap
{
    /// <summary>
    /// Holds the bound entries for one doll part. Values are read through .Value when the part is
    /// registered, and the value range is read again before every scrap spawn.
    /// </summary>
    internal sealed class PartConfig
    {
        public ConfigEntry<bool> Enabled;
        public ConfigEntry<int> MinValue;
        public ConfigEntry<int> MaxValue;
        public ConfigEntry<int> Rarity;
        public ConfigEntry<float> WeightLb;
        public ConfigEntry<string> HeldPositionOffset;
        public ConfigEntry<string> HeldRotationOffset;
    }

    internal sealed class DollConfig
    {
        public const string SectionItems = "1 - Scrap items";
        public const string SectionModel = "2 - Model";
        public const string SectionRod = "3 - Pulsating Rod effects";

        public ConfigEntry<float> Scale;
        /// <summary>
        /// Keyed by DollPart and filled in the constructor for every part in PartDefinition.All, so
        /// DollContent.Register finds an entry for each defined part.
        /// </summary>
        public readonly Dictionary<DollPart, PartConfig> Parts = new Dictionary<DollPart, PartConfig>();

        public ConfigEntry<string> RodGlowColor;
        public ConfigEntry<float> RodGlowIntensity;
        public ConfigEntry<float> RodHumVolume;

        public DollConfig(ConfigFile file)
        {
            // AcceptableValueRange makes BepInEx clamp out-of-range values, so Scale always lies
            // between 0.4 and 1.8.
            Scale = file.Bind(SectionModel, "Scale", 1f,
                new ConfigDescription("Overall size of every doll part. 1.0 gives the modelled ~45 cm doll; the game's natural scan-disc and pocket rules still apply at that size.",
                    new AcceptableValueRange<float>(0.4f, 1.8f)));

            foreach (PartDefinition def in PartDefinition.All)
            {
                // The key prefix is the displayed item name, so renaming a part's ItemName starts
                // a fresh set of keys and leaves the user's old values unread.
                string p = def.ItemName;
                // The value entries carry no range; SetRawValues raises the minimum to at least 1
                // and the maximum to at least the minimum.
                var cfg = new PartConfig
                {
                    Enabled = file.Bind(SectionItems, p + " - Enabled", true,
                        "Whether this part can spawn as scrap."),
                    MinValue = file.Bind(SectionItems, p + " - Minimum value", 14,
                        "Lower end of the sell value range, before the quota's scrap multiplier (clamped 0.4-1.4). Solo/Special Delivery quota budgets: 140 / 200 / 260 / 320."),
                    MaxValue = file.Bind(SectionItems, p + " - Maximum value", 42,
                        "Upper end of the sell value range, before the quota's scrap multiplier. The Pulsating Rod is worth ~12x this part's value in Lethal Security, so keep it out of value races; a bottle braining an enemy is its best use."),
                    Rarity = file.Bind(SectionItems, p + " - Rarity", def.DefaultRarity,
                        "Spawn weight on every moon (LethalLib converts this 0-100 weight into the per-quota-day probability the game uses). Higher = more common."),
                    WeightLb = file.Bind(SectionItems, p + " - Weight", def.DefaultWeightLb,
                        "Carried weight in pounds (+5 lb with two items held, x1.5 while sprinting)."),
                    HeldPositionOffset = file.Bind(SectionModel, p + " - Held position offset", "0,0,0",
                        "Extra hand position offset in item-local metres, as \"x,y,z\"."),
                    HeldRotationOffset = file.Bind(SectionModel, p + " - Held rotation offset", "0,0,0",
                        "Extra hand rotation offset in degrees, as \"x,y,z\"."),
                };
                Parts[def.Part] = cfg;
            }

            // Parsed by ParseColor in DollContent.Register; a malformed string keeps RodPulse's
            // existing colour.
            RodGlowColor = file.Bind(SectionRod, "Glow color", "0.35,0.05,1.0",
                "Pulse/glow colour as \"r,g,b\" linear 0..1 (the pulse drives both the emissive bulbs and their light).");
            RodGlowIntensity = file.Bind(SectionRod, "Glow intensity", 1f,
                new ConfigDescription("Pulse brightness multiplier. On LCs the crown light is a server-synchronised minimap token light (the Serpent's-mask / survival-drone path), so mod lights there track the whole lamp's own on/off and colour.",
                    new AcceptableValueRange<float>(0.1f, 1f)));
            RodHumVolume = file.Bind(SectionRod, "Hum volume", 0.35f,
                new ConfigDescription("Maximum volume of the constant tone while carried (heard by others, matching other items' grab sounds).",
                    new AcceptableValueRange<float>(0f, 1f)));
        }

        /// <summary>Parses "r,g,b"; falls back on a malformed entry.</summary>
        public static Color ParseColor(string text, Color fallback)
        {
            // Each channel is clamped to 0..1 and alpha is forced to 1, so "2,-1,0.5" becomes (1,
            // 0, 0.5, 1).
            if (TryParseVector(text, out Vector3 v))
                return new Color(Mathf.Clamp01(v.x), Mathf.Clamp01(v.y), Mathf.Clamp01(v.z), 1f);
            return fallback;
        }

        /// <summary>Parses a comma-separated float list into a vector; falls back on a malformed entry.</summary>
        public static Vector3 ParseVector(string text, Vector3 fallback)
        {
            return TryParseVector(text, out Vector3 v) ? v : fallback;
        }

        /// <summary>
        /// Succeeds only on exactly three comma-separated numbers parsed with the invariant
        /// culture, so decimals must use a dot. For example, "0.35, 0.05,1.0" gives (0.35, 0.05,
        /// 1.0), while "1,2" or "1,2,x" fail. NumberStyles.Float also accepts a sign, an exponent
        /// and surrounding spaces.
        /// </summary>
        private static bool TryParseVector(string text, out Vector3 result)
        {
            // Set first because an out parameter must be assigned on every return path; callers
            // ignore it when the method returns false.
            result = Vector3.zero;
            if (string.IsNullOrWhiteSpace(text))
                return false;
            string[] parts = text.Split(',');
            if (parts.Length != 3)
                return false;
            for (int i = 0; i < 3; i++)
            {
                if (!float.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float f))
                    return false;
                switch (i)
                {
                    case 0: result.x = f; break;
                    case 1: result.y = f; break;
                    default: result.z = f; break;
                }
            }
            return true;
        }
    }
}
