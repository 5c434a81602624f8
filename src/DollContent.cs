/*
 * Builds the doll parts at plugin load and finishes them once the game's item list exists.
 * Register generates the textures and hum clip, then builds a mesh, an Item and a network prefab
 * for each PartDefinition. It registers each item as scrap through LethalLib and keeps it in
 * Entries. The material fields are still null while the prefabs are built, so OnStartOfRoundAwake
 * later copies a vanilla HDRP/Lit material, fills the slots, routes audio to a vanilla mixer group
 * and borrows sounds and icons. ApplyValueMultiplier reruns SetRawValues over Entries before each
 * scrap spawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using UnityEngine;
using UnityEngine.Rendering;
using WoodenDollScrap.Geometry;

namespace WoodenDollScrap
{
    internal static class DollContent
    {
        /// <summary>
        /// Ties a part's definition, bound settings, Item asset and prefab together so that later
        /// passes can revisit each part.
        /// </summary>
        internal sealed class Entry
        {
            public PartDefinition Def;
            public PartConfig Cfg;
            public Item Item;
            public GameObject Prefab;
        }

        /// <summary>
        /// Filled by Register in PartDefinition.All order; every later pass iterates this list.
        /// </summary>
        public static readonly List<Entry> Entries = new List<Entry>();

        private static Texture2D woodTexture;
        private static Texture2D faceTexture;
        /// <summary>
        /// Created once by EnsureMaterials and null until the first StartOfRound.Awake, which is
        /// why CreatePrefab and AddRodEffects first assign empty slots.
        /// </summary>
        private static Material faceMaterial;
        private static Material woodMaterial;
        private static Material steelMaterial;
        private static Material bootMaterial;
        private static Material glowMaterial;
        private static AudioClip humClip;
        /// <summary>
        /// Set only after templates were applied from a non-null item list, so a StartOfRound
        /// without one retries on the next Awake.
        /// </summary>
        private static bool templatesApplied;

        private const int PropsLayer = 6;
        private const int ScanNodeLayer = 22;
        private const int WoodSize = 512;

        /// <summary>Called from Plugin.Awake: registers items, NetworkPrefabs and scrap spawning.</summary>
        public static void Register(DollConfig config)
        {
            // Generated once; the same byte array is passed to FaceTexture.GenerateRgba along with
            // its width.
            var woodBytes = WoodTexture.GenerateRgba(WoodSize, 1337);
            woodTexture = MakeTexture("WoodenDollWood", WoodSize, WoodSize, woodBytes, TextureWrapMode.Repeat);
            faceTexture = MakeTexture("WoodenDollFace", FaceTexture.Width, FaceTexture.Height,
                FaceTexture.GenerateRgba(woodBytes, WoodSize), TextureWrapMode.Clamp);
            humClip = BuildHumClip();
            // RodPulse's static settings are set before any prefab exists; a malformed colour
            // string keeps RodPulse's current colour.
            RodPulse.GlowIntensity = config.RodGlowIntensity.Value;
            RodPulse.GlowColor = DollConfig.ParseColor(config.RodGlowColor.Value, RodPulse.GlowColor);
            RodPulse.HumVolume = config.RodHumVolume.Value;

            foreach (PartDefinition def in PartDefinition.All)
            {
                var cfg = config.Parts[def.Part];
                float scale = config.Scale.Value;

                // centre comes back in unscaled units; only the rod uses it, to place its bulbs.
                MeshData data = DollGeometry.Build(def.Part, out System.Numerics.Vector3 centre);
                data.Scale(scale);

                Item item = CreateItem(def, cfg, data);
                GameObject prefab = CreatePrefab(def, item, data);
                // Must follow CreatePrefab, since AddRodEffects adds children and a RodPulse to
                // that prefab and looks up its grabbable component.
                if (def.Part == DollPart.Rod)
                    AddRodEffects(prefab, centre, scale);
                item.spawnPrefab = prefab;

                Entries.Add(new Entry { Def = def, Cfg = cfg, Item = item, Prefab = prefab });

                // A disabled part is still registered, with weight 0, and a negative configured
                // rarity is also raised to 0.
                int rarity = cfg.Enabled.Value ? Mathf.Max(0, cfg.Rarity.Value) : 0;
                Items.RegisterScrap(item, rarity, LethalLib.Modules.Levels.LevelTypes.All);
                Plugin.Log.LogInfo($"Registered {def.ItemName} (rarity {rarity}, value {cfg.MinValue.Value}-{cfg.MaxValue.Value}).");
            }
        }

        private static Item CreateItem(PartDefinition def, PartConfig cfg, MeshData data)
        {
            Item item = ScriptableObject.CreateInstance<Item>();
            item.name = def.PrefabName + "Item";
            item.itemName = def.ItemName;
            item.isScrap = true;
            // Starts at multiplier 0.4, the low end of the range quoted in the value setting;
            // SpawnScrapPrefix recomputes the range with the round's real multiplier before scrap
            // spawns.
            SetRawValues(item, cfg, multiplier: 0.4f);
            // Example: 24 lb gives 1 + 24/105 ≈ 1.229, and a negative setting counts as 0 lb,
            // giving 1.
            item.weight = 1f + Mathf.Max(0f, cfg.WeightLb.Value) / 105f;
            item.twoHanded = def.TwoHanded;
            item.twoHandedAnimation = def.TwoHanded;
            item.canBeGrabbedBeforeGameStart = true;
            item.itemSpawnsOnGround = true;
            item.isConductiveMetal = false;
            item.requiresBattery = false;
            item.allowDroppingAheadOfPlayer = true;
            item.toolTips = new string[0];
            item.spawnPositionTypes = new List<ItemGroup>();
            item.restingRotation = def.RestingRotation;
            item.positionOffset = DollConfig.ParseVector(cfg.HeldPositionOffset.Value, Vector3.zero);
            item.rotationOffset = DollConfig.ParseVector(cfg.HeldRotationOffset.Value, Vector3.zero);
            // For two-handed parts this is replaced by the template's time in ApplyTemplate.
            item.grabAnimationTime = def.TwoHanded ? 0.3f : 0.15f;

            // Raise the resting item so its lowest point sits on the floor.
            Vector3 r = def.RestingRotation;
            float lowest = data.LowestPointAfterRotation(new System.Numerics.Vector3(r.x, r.y, r.z));
            // Works out to the depth of the lowest point minus 3.5 cm, never below 0. Example: a
            // lowest point at -0.10 m gives 0.065, and one at -0.02 m gives 0.
            item.verticalOffset = Mathf.Max(0f, -lowest - 0.04f + 0.005f);
            item.floorYOffset = 0;
            return item;
        }

        private static GameObject CreatePrefab(PartDefinition def, Item item, MeshData data)
        {
            // Created through LethalLib's NetworkPrefabs so it can be spawned over the network;
            // every other component is added below.
            GameObject prefab = NetworkPrefabs.CreateNetworkPrefab(def.PrefabName);
            prefab.layer = PropsLayer;
            TrySetTag(prefab, "PhysicsProp");

            Mesh mesh = ToUnityMesh(def.PrefabName + "Mesh", data);

            prefab.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = prefab.AddComponent<MeshRenderer>();
            // Slot order must match the submesh order from ToUnityMesh: 0 wood, 1 steel, 2 boot, 3
            // face. The materials are still null here, and OnStartOfRoundAwake fills them.
            renderer.sharedMaterials = new[] { woodMaterial, steelMaterial, bootMaterial, faceMaterial };

            BoxCollider collider = prefab.AddComponent<BoxCollider>();
            collider.center = mesh.bounds.center;
            // Each axis is at least 8 cm, so a 0.02 x 0.3 x 0.02 mesh gets a 0.08 x 0.3 x 0.08
            // box.
            collider.size = Vector3.Max(mesh.bounds.size, new Vector3(0.08f, 0.08f, 0.08f));

            Rigidbody rigidbody = prefab.AddComponent<Rigidbody>();
            // Kinematic and without gravity, so Unity's physics engine never moves the prop on its
            // own.
            rigidbody.isKinematic = true;
            rigidbody.useGravity = false;

            // Fully positional, with linear fall-off from 1 m down to silence at 25 m.
            var source = prefab.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 1f;
            source.maxDistance = 25f;

            var physicsProp = prefab.AddComponent<PhysicsProp>();
            physicsProp.itemProperties = item;
            physicsProp.grabbable = true;
            physicsProp.grabbableToEnemies = true;
            physicsProp.mainObjectRenderer = renderer;

            // Centred on the collider, which sits at the centre of the mesh bounds.
            AddScanNode(prefab, def.ItemName, collider.center);
            return prefab;
        }

        private static void AddScanNode(GameObject prefab, string header, Vector3 centre)
        {
            // Clone LethalLib's scan node prefab when it is available; otherwise build a minimal equivalent.
            GameObject node;
            // When LethalLib's node is missing, the fallback builds its own trigger box on the
            // scan-node layer and adds a ScanNodeProperties, so the GetComponent below finds one
            // in that case.
            if (Items.scanNodePrefab != null)
            {
                node = GameObject.Instantiate(Items.scanNodePrefab, prefab.transform);
            }
            else
            {
                node = new GameObject("ScanNode", typeof(BoxCollider), typeof(ScanNodeProperties));
                node.transform.SetParent(prefab.transform, false);
                node.layer = ScanNodeLayer;
                var collider = node.GetComponent<BoxCollider>();
                collider.isTrigger = true;
                collider.size = Vector3.one * 0.5f;
            }
            // Renamed because Instantiate appends "(Clone)"; the position is local because the
            // node is parented to the prefab.
            node.name = "ScanNode";
            node.transform.localPosition = centre;

            var scan = node.GetComponent<ScanNodeProperties>();
            scan.headerText = header;
            scan.subText = "Value: ";
            scan.nodeType = 2;
            scan.minRange = 1;
            scan.maxRange = 13;
            scan.requiresLineOfSight = true;
            scan.creatureScanID = -1;
        }

        private static void TrySetTag(GameObject go, string tag)
        {
            // Unity throws when the tag is not defined; the failure is logged and the prefab keeps
            // its default tag.
            try { go.tag = tag; }
            catch (Exception e) { Plugin.Log.LogWarning($"Could not set tag {tag}: {e.Message}"); }
        }

        /// <summary>Adds the pulse bulbs and the constant hum to the rod prefab.</summary>
        private static void AddRodEffects(GameObject prefab, System.Numerics.Vector3 centreOffset, float scale)
        {
            MeshData data = DollGeometry.BuildRodBulb();
            data.Scale(scale);
            Mesh mesh = ToUnityMesh("PulsatingRodBulb", data);

            var bulbs = new Transform[DollGeometry.RodBulbs.Length];
            var bulbRenderers = new Renderer[bulbs.Length];
            for (int i = 0; i < bulbs.Length; i++)
            {
                // The offset is added before scaling, so both the bulb table and centre are in
                // unscaled units. Example: bulb (0, 0.10, 0) plus centre (0, -0.05, 0) at scale
                // 1.2 lands at (0, 0.06, 0).
                System.Numerics.Vector3 at = (DollGeometry.RodBulbs[i] + centreOffset) * scale;
                var go = new GameObject("Bulb" + i);
                go.layer = PropsLayer;
                go.transform.SetParent(prefab.transform, false);
                go.transform.localPosition = new Vector3(at.X, at.Y, at.Z);
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                var r = go.AddComponent<MeshRenderer>();
                // glowMaterial is still null here. OnStartOfRoundAwake recognises these renderers
                // by the "Bulb" name prefix and gives them the glow material, so the names must
                // keep that prefix.
                r.sharedMaterials = new[] { glowMaterial };
                bulbs[i] = go.transform;
                bulbRenderers[i] = r;
            }

            // The hum lives on a separate child, so its loop settings stay apart from the
            // AudioSource that CreatePrefab put on the root.
            var humObject = new GameObject("Hum");
            humObject.transform.SetParent(prefab.transform, false);
            AudioSource source = humObject.AddComponent<AudioSource>();
            source.clip = humClip;
            source.loop = true;
            source.playOnAwake = false;
            source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 0.5f;
            source.maxDistance = 10f;
            // With Doppler off, the tone's pitch stays steady while its carrier moves; the sound
            // fades linearly to silence at 10 m.
            source.dopplerLevel = 0f;

            var pulse = prefab.AddComponent<RodPulse>();
            pulse.Bulbs = bulbs;
            pulse.BulbRenderers = bulbRenderers;
            pulse.Hum = source;
            // Looked up after CreatePrefab added its components to the root, so this finds the
            // item's grabbable component there.
            pulse.Prop = prefab.GetComponent<GrabbableObject>();
        }

        private static AudioClip BuildHumClip()
        {
            const int rate = 44100;
            // Two seconds at 44.1 kHz is 88200 mono samples.
            const int samples = rate * 2;
            float[] pcm = new float[samples];
            for (int i = 0; i < samples; i++)
            {
                // A 70 Hz tone with its lower octave, upper octave and twelfth; loops
                // seamlessly because every partial completes a whole number of cycles in 2 s.
                double t = i / (double)rate;
                // Over 2 s the partials run 140, 70, 280 and 420 whole cycles, so sample 88200
                // would equal sample 0. The amplitudes sum to 0.62, so the signal stays within
                // ±0.62.
                pcm[i] = (float)(0.30 * Math.Sin(2 * Math.PI * 70.0 * t) +
                                 0.18 * Math.Sin(2 * Math.PI * 35.0 * t) +
                                 0.10 * Math.Sin(2 * Math.PI * 140.0 * t + 0.7) +
                                 0.04 * Math.Sin(2 * Math.PI * 210.0 * t + 1.9));
            }
            // Non-streamed with one channel; SetData fills the whole buffer from offset 0.
            var clip = AudioClip.Create("PulsatingRodHum", samples, 1, rate, false);
            clip.SetData(pcm, 0);
            return clip;
        }

        private static Mesh ToUnityMesh(string name, MeshData d)
        {
            var mesh = new Mesh { name = name };
            // Above 65000 vertices the 16-bit index format, which stops at 65535, is too small, so
            // 32-bit indices are used.
            if (d.Positions.Count > 65000)
                mesh.indexFormat = IndexFormat.UInt32;
            mesh.SetVertices(d.Positions.Select(p => new Vector3(p.X, p.Y, p.Z)).ToList());
            mesh.SetNormals(d.Normals.Select(n => new Vector3(n.X, n.Y, n.Z)).ToList());
            mesh.SetUVs(0, d.Uvs.Select(t => new Vector2(t.X, t.Y)).ToList());
            // Expects d.Triangles to hold four index lists; submesh i is drawn with material slot
            // i.
            mesh.subMeshCount = 4;
            for (int i = 0; i < 4; i++)
                mesh.SetTriangles(d.Triangles[i], i);
            // CreatePrefab reads these recomputed bounds to size the collider and place the scan
            // node.
            mesh.RecalculateBounds();
            mesh.RecalculateTangents();
            return mesh;
        }

        private static Texture2D MakeTexture(string name, int width, int height, byte[] raw, TextureWrapMode wrap)
        {
            // Expects raw to hold width × height × 4 bytes in RGBA order; a shorter array throws
            // IndexOutOfRangeException in the loop.
            var texture = new Texture2D(width, height, TextureFormat.RGBA32, mipChain: true)
            {
                name = name,
                wrapMode = wrap,
                filterMode = FilterMode.Trilinear,
                anisoLevel = 4,
            };
            var pixels = new Color32[width * height];
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = new Color32(raw[i * 4], raw[i * 4 + 1], raw[i * 4 + 2], raw[i * 4 + 3]);
            texture.SetPixels32(pixels, 0);
            // Mipmaps are generated from the pixels, and the texture stays readable on the CPU.
            texture.Apply(updateMipmaps: true, makeNoLongerReadable: false);
            return texture;
        }

        /// <summary>Sets the item's raw value range so that, once scaled by the scrap value
        /// multiplier, the value lands in the configured range.</summary>
        public static void SetRawValues(Item item, PartConfig cfg, float multiplier)
        {
            // Guards the divisions below against a zero or near-zero multiplier by falling back to
            // 0.4.
            if (multiplier <= 0.0001f)
                multiplier = 0.4f;
            int low = Mathf.Max(1, cfg.MinValue.Value);
            int high = Mathf.Max(low, cfg.MaxValue.Value);
            // Dividing by the multiplier undoes the game's later scaling. Example with 14–42 and
            // 0.4: minValue = ceil(35) = 35 and maxValue = floor(42.999/0.4) + 1 = 108, so raw
            // values 35–107 times 0.4 land on 14–42.8.
            item.minValue = Mathf.CeilToInt(low / multiplier);
            // maxValue is exclusive; +0.999 widens the band by ~1 credit for float noise.
            item.maxValue = Mathf.FloorToInt((high + 0.999f) / multiplier) + 1;
            // Keeps at least one valid raw value in the exclusive range.
            if (item.maxValue <= item.minValue)
                item.maxValue = item.minValue + 1;
        }

        /// <summary>
        /// Run from the SpawnScrapInLevel prefix, so the ranges follow each round's multiplier.
        /// With 1.0 and 14–42 the raw range is 14 to 43, exclusive.
        /// </summary>
        public static void ApplyValueMultiplier(float multiplier)
        {
            foreach (var entry in Entries)
                SetRawValues(entry.Item, entry.Cfg, multiplier);
        }

        public static void OnStartOfRoundAwake(StartOfRound round)
        {
            // Materials are built on the first call; later calls reuse them but still reassign
            // every slot.
            EnsureMaterials(round);
            foreach (var entry in Entries)
            {
                foreach (MeshRenderer r in entry.Prefab.GetComponentsInChildren<MeshRenderer>(true))
                {
                    // Skips any renderer on a scan node object, so that renderer keeps its own
                    // material.
                    if (r.GetComponent<ScanNodeProperties>() != null) continue;
                    bool bulb = r.gameObject.name.StartsWith("Bulb");
                    r.sharedMaterials = bulb
                        ? new[] { glowMaterial }
                        : new[] { woodMaterial, steelMaterial, bootMaterial, faceMaterial };
                }
            }
            // Runs on every StartOfRound.Awake, unlike the one-time template step below.
            ApplyMixerGroup(round);

            if (templatesApplied)
                return;
            List<Item> all = round?.allItemsList?.itemsList;
            if (all == null)
                return;
            foreach (var entry in Entries)
                ApplyTemplate(entry, all);
            templatesApplied = true;
        }

        /// <summary>
        /// Tried in order; a name counts only if that vanilla item's handedness matches the part's.
        /// </summary>
        private static readonly string[] OneHandTemplates = { "Toy cube", "Hairdryer", "Magnifying glass", "Rubber Ducky", "Whoopie cushion" };
        private static readonly string[] TwoHandTemplates = { "Toy robot", "Cash register", "V-type engine", "Large axle", "Bottles" };

        /// <summary>Borrows a vanilla scrap item's sounds, icon and grab animation.</summary>
        private static void ApplyTemplate(Entry entry, List<Item> all)
        {
            // Fallback chain: the first preferred name with matching handedness, then any scrap
            // item with matching handedness, a grab sound and an icon, then any scrap item with an
            // icon.
            string[] preferred = entry.Def.TwoHanded ? TwoHandTemplates : OneHandTemplates;
            Item template = null;
            foreach (string name in preferred)
            {
                template = all.FirstOrDefault(i => i != null && i.itemName == name && i.twoHanded == entry.Def.TwoHanded);
                if (template != null) break;
            }
            if (template == null)
                template = all.FirstOrDefault(i => i != null && i.isScrap && i.twoHanded == entry.Def.TwoHanded
                                                   && i.grabSFX != null && i.itemIcon != null);
            if (template == null)
                template = all.FirstOrDefault(i => i != null && i.isScrap && i.itemIcon != null);
            // With no match, the part keeps null sounds and icon; templatesApplied is still set
            // afterwards, so this part is not retried.
            if (template == null)
            {
                Plugin.Log.LogWarning($"No vanilla template found for {entry.Def.ItemName}; it will have no sounds or icon.");
                return;
            }

            Item item = entry.Item;
            item.grabSFX = template.grabSFX;
            item.dropSFX = template.dropSFX;
            item.pocketSFX = template.pocketSFX;
            item.throwSFX = template.throwSFX;
            item.itemIcon = template.itemIcon;
            // Only two-handed parts take the grab animation and its time, replacing the 0.3 s set
            // in CreateItem; one-handed parts keep 0.15 s.
            if (entry.Def.TwoHanded)
            {
                if (!string.IsNullOrEmpty(template.grabAnim))
                    item.grabAnim = template.grabAnim;
                item.grabAnimationTime = template.grabAnimationTime;
            }
            Plugin.Log.LogInfo($"{entry.Def.ItemName}: sounds and icon from '{template.itemName}'.");
        }

        private static void EnsureMaterials(StartOfRound round)
        {
            // Checks three of the five materials, all of which are assigned in this method.
            if (woodMaterial != null && glowMaterial != null && faceMaterial != null)
                return;
            Material source = FindVanillaLitMaterial(round);
            // Used only when no vanilla material is found; MakeMaterial falls back further if this
            // shader is absent.
            Shader lit = Shader.Find("HDRP/Lit");

            // The wood grain lives in the colour map, so the tint stays white.
            woodMaterial = MakeMaterial(source, lit, "WoodenDollWood");
            woodMaterial.color = Color.white;
            // Each value is written under both the HDRP name and the built-in name, such as
            // _BaseColor/_BaseColorMap and color/_MainTex. The helpers skip names the shader
            // lacks, so the same code works on any fallback shader.
            SetIfPresent(woodMaterial, "_BaseColor", Color.white);
            SetTexIfPresent(woodMaterial, "_BaseColorMap", woodTexture);
            SetTexIfPresent(woodMaterial, "_MainTex", woodTexture);
            SetFloatIfPresent(woodMaterial, "_Smoothness", 0.48f);
            SetFloatIfPresent(woodMaterial, "_Metallic", 0f);

            steelMaterial = MakeMaterial(source, lit, "WoodenDollSteel");
            var steel = new Color(0.16f, 0.16f, 0.17f, 1f);
            steelMaterial.color = steel;
            SetIfPresent(steelMaterial, "_BaseColor", steel);
            SetTexIfPresent(steelMaterial, "_BaseColorMap", Texture2D.whiteTexture);
            SetTexIfPresent(steelMaterial, "_MainTex", Texture2D.whiteTexture);
            SetFloatIfPresent(steelMaterial, "_Smoothness", 0.62f);
            SetFloatIfPresent(steelMaterial, "_Metallic", 0.9f);

            // Face texture on an untinted white base.
            faceMaterial = MakeMaterial(source, lit, "WoodenDollFace");
            faceMaterial.color = Color.white;
            SetIfPresent(faceMaterial, "_BaseColor", Color.white);
            SetTexIfPresent(faceMaterial, "_BaseColorMap", faceTexture);
            SetTexIfPresent(faceMaterial, "_MainTex", faceTexture);
            SetFloatIfPresent(faceMaterial, "_Smoothness", 0.48f);
            SetFloatIfPresent(faceMaterial, "_Metallic", 0f);

            bootMaterial = MakeMaterial(source, lit, "WoodenDollBoot");
            var boot = new Color(0.30f, 0.17f, 0.11f, 1f);
            bootMaterial.color = boot;
            SetIfPresent(bootMaterial, "_BaseColor", boot);
            SetTexIfPresent(bootMaterial, "_BaseColorMap", Texture2D.whiteTexture);
            SetTexIfPresent(bootMaterial, "_MainTex", Texture2D.whiteTexture);
            SetFloatIfPresent(bootMaterial, "_Smoothness", 0.40f);
            SetFloatIfPresent(bootMaterial, "_Metallic", 0f);

            // Self-lit glass for the rod's bulbs, shared with RodPulse.
            glowMaterial = MakeMaterial(source, lit, "PulsatingRodGlow");
            // The glass base is the glow colour at 35 %: the default (0.35, 0.05, 1.0) gives
            // (0.1225, 0.0175, 0.35), with alpha then reset to 1.
            var glass = RodPulse.GlowColor * 0.35f;
            glass.a = 1f;
            glowMaterial.color = glass;
            SetIfPresent(glowMaterial, "_BaseColor", glass);
            SetTexIfPresent(glowMaterial, "_BaseColorMap", Texture2D.whiteTexture);
            SetTexIfPresent(glowMaterial, "_MainTex", Texture2D.whiteTexture);
            SetFloatIfPresent(glowMaterial, "_Smoothness", 0.85f);
            SetFloatIfPresent(glowMaterial, "_Metallic", 0f);
            // Emission is the colour times GlowIntensity as read in Register, written under both
            // the HDRP and built-in names.
            var emission = RodPulse.GlowColor * RodPulse.GlowIntensity;
            SetIfPresent(glowMaterial, "_EmissiveColor", emission);
            SetIfPresent(glowMaterial, "_EmissionColor", emission);
            glowMaterial.EnableKeyword("_EMISSION");
            RodPulse.SharedGlow = glowMaterial;

            Plugin.Log.LogInfo($"Materials use shader '{woodMaterial.shader.name}'" +
                               (source != null ? $" (copied from '{source.name}')." : "."));
        }

        private static Material MakeMaterial(Material source, Shader lit, string name)
        {
            Material m;
            if (source != null)
            {
                m = new Material(source);
                // Strip the source material's own maps and emission; only its shader setup carries over.
                SetTexIfPresent(m, "_NormalMap", null);
                SetTexIfPresent(m, "_MaskMap", null);
                SetTexIfPresent(m, "_DetailMap", null);
                SetTexIfPresent(m, "_EmissiveColorMap", null);
                SetIfPresent(m, "_EmissiveColor", Color.black);
                m.DisableKeyword("_NORMALMAP");
                m.DisableKeyword("_NORMALMAP_TANGENT_SPACE");
                m.DisableKeyword("_MASKMAP");
                m.DisableKeyword("_DETAIL_MAP");
                m.DisableKeyword("_EMISSIVE_COLOR_MAP");
            }
            else if (lit != null)
            {
                m = new Material(lit);
            }
            else
            {
                // Last resort: the built-in Standard shader, else Unity's error shader.
                m = new Material(Shader.Find("Standard") ?? Shader.Find("Hidden/InternalErrorShader"));
            }
            m.name = name;
            return m;
        }

        /// <summary>The first opaque HDRP/Lit material found on a vanilla item prefab, or null.</summary>
        private static Material FindVanillaLitMaterial(StartOfRound round)
        {
            List<Item> all = round?.allItemsList?.itemsList;
            if (all == null)
                return null;
            // Returns the first match in item-list order and then renderer order, so which vanilla
            // material is copied depends on that order.
            foreach (Item item in all)
            {
                if (item == null || item.spawnPrefab == null) continue;
                foreach (MeshRenderer r in item.spawnPrefab.GetComponentsInChildren<MeshRenderer>(true))
                    foreach (Material material in r.sharedMaterials)
                    {
                        if (material == null || material.shader == null) continue;
                        if (material.shader.name != "HDRP/Lit") continue;
                        if (material.HasProperty("_SurfaceType") && material.GetFloat("_SurfaceType") > 0.5f)
                            continue; // skip transparent surfaces
                        return material;
                    }
            }
            return null;
        }

        /// <summary>Routes the prefabs' AudioSources to the mixer group used by the first
        /// vanilla item prefab that has one.</summary>
        private static void ApplyMixerGroup(StartOfRound round)
        {
            List<Item> all = round?.allItemsList?.itemsList;
            if (all == null)
                return;
            UnityEngine.Audio.AudioMixerGroup group = null;
            foreach (Item item in all)
            {
                // Only the root AudioSource of each vanilla prefab is checked, and the first one
                // with a mixer group wins.
                var source = item != null && item.spawnPrefab != null
                    ? item.spawnPrefab.GetComponent<AudioSource>() : null;
                if (source != null && source.outputAudioMixerGroup != null)
                {
                    group = source.outputAudioMixerGroup;
                    break;
                }
            }
            if (group == null)
                return;
            // Covers every AudioSource under the prefab, including the rod's Hum child.
            foreach (var entry in Entries)
                foreach (AudioSource source in entry.Prefab.GetComponentsInChildren<AudioSource>(true))
                    source.outputAudioMixerGroup = group;
        }

        /// <summary>
        /// These three helpers write a property only when the shader declares it, so one setup
        /// works on HDRP/Lit, Standard or the error shader.
        /// </summary>
        private static void SetIfPresent(Material m, string prop, Color c)
        {
            if (m.HasProperty(prop)) m.SetColor(prop, c);
        }

        private static void SetFloatIfPresent(Material m, string prop, float f)
        {
            if (m.HasProperty(prop)) m.SetFloat(prop, f);
        }

        private static void SetTexIfPresent(Material m, string prop, Texture t)
        {
            if (m.HasProperty(prop)) m.SetTexture(prop, t);
        }
    }
}
