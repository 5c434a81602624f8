/*
 * Runs the plug-in through the Host helper and the stubbed engine and loader, and checks what it
 * visibly does. This covers what loading registers and patches, and that a failed load leaves
 * nothing behind; how each doll part's prefab is assembled; and what the round setup borrows from
 * vanilla items, with its fallbacks. It also covers how scrap values are scaled against the round
 * multiplier, how the rod pulses, and how settings edited in the config file reach the items.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using HarmonyLib;
using LethalLib.Modules;
using UnityEngine;
using WoodenDollScrap.Geometry;
using Xunit;

namespace WoodenDollScrap.Tests
{
    public class PluginTests
    {
        /// <summary>
        /// The registration asserts below expect the items in this order.
        /// </summary>
        static readonly string[] Names = PartDefinition.All.Select(d => d.ItemName).ToArray();

        /// <summary>
        /// Only patches owned by Plugin.Guid count, so other Harmony instances don't affect the
        /// result. GetPatchInfo gives null for a method never patched, which is read as 0.
        /// </summary>
        static int OurPatches(MethodBase method, bool postfix)
        {
            HarmonyLib.Patches info = Harmony.GetPatchInfo(method);
            return info == null ? 0 : (postfix ? info.Postfixes : info.Prefixes).Count(p => p.owner == Plugin.Guid);
        }

        static MethodBase StartOfRoundAwake => AccessTools.Method(typeof(StartOfRound), "Awake");
        static MethodBase SpawnScrap => AccessTools.Method(typeof(RoundManager), nameof(RoundManager.SpawnScrapInLevel));

        // ---------------------------------------------------------------- load

        [Fact]
        public void Load_RegistersTheFivePartsAtTheirRaritiesAndPatchesTheGame()
        {
            // Rarities 20, 20, 20, 15 and 10 belong to the parts in Names order. A count of
            // exactly 1 also catches the same patch being applied twice.
            Host.Load();

            Assert.Equal(Names, Items.scrapItems.Select(s => s.item.itemName));
            Assert.Equal(new[] { 20, 20, 20, 15, 10 }, Items.scrapItems.Select(s => s.rarity));
            Assert.All(Items.scrapItems, s => Assert.Equal(Levels.LevelTypes.All, s.spawnLevels));
            Assert.Equal(1, OurPatches(StartOfRoundAwake, postfix: true));
            Assert.Equal(1, OurPatches(SpawnScrap, postfix: false));
        }

        [Fact]
        public void Load_DisabledPartOrNegativeRarityRegistersAtZero()
        {
            // Keys are "<item name> - <setting>" under numbered sections. A disabled part and a
            // negative rarity both register at 0, while all five parts still get entries.
            Host.Load("[1 - Scrap items]\nWooden doll head - Enabled = false\nWooden doll arm - Rarity = -5\n");

            Assert.Equal(new[] { 0, 0, 20, 15, 10 }, Items.scrapItems.Select(s => s.rarity));
            Assert.Equal(5, DollContent.Entries.Count);
        }

        [Fact]
        public void Load_FailureIsLoggedAndLeavesNoItemsOrPatches()
        {
            // A scan node prefab without its ScanNodeProperties makes the first part fail.
            Items.scanNodePrefab = new GameObject("BrokenScanNode");
            string log;
            // Host.Log returns what was logged during the action. The finally puts the static
            // scanNodePrefab back so later tests are unaffected even if Load throws.
            try { log = Host.Log(() => Host.Load()); }
            finally { Items.scanNodePrefab = null; }

            // The stub logger pads the level to seven characters, hence the two spaces after
            // Error. Nothing may survive the failure: no scrap items, no entries and no patches.
            Assert.Contains("[Error  :WoodenDollScrap] WoodenDollScrap failed to load", log);
            Assert.Empty(Items.scrapItems);
            Assert.Empty(DollContent.Entries);
            Assert.Equal(0, OurPatches(StartOfRoundAwake, postfix: true) + OurPatches(SpawnScrap, postfix: false));
        }

        // --------------------------------------------------------------- parts

        [Fact]
        public void Parts_BecomeItemsAndNetworkPrefabs()
        {
            // Scale and the torso's held offsets are read as comma-separated numbers.
            Host.Load("[2 - Model]\nScale = 1.5\nWooden doll torso - Held position offset = 0.1,0.2,0.3\nWooden doll torso - Held rotation offset = 0,90,0\n");

            Item torso = Host.Part("Wooden doll torso").Item;
            Assert.Equal(1.2286f, torso.weight, 4);
            Assert.True(torso.twoHanded && torso.twoHandedAnimation);
            Assert.Equal(new Vector3(0.1f, 0.2f, 0.3f), torso.positionOffset);
            Assert.Equal(new Vector3(0f, 90f, 0f), torso.rotationOffset);
            Assert.False(Host.Part("Wooden doll head").Item.twoHanded);

            // The resting rotation turns this axis of the centred mesh to point down.
            var downAxis = new Func<Vector3, float>[] { s => s.y, s => s.x, s => s.x, s => s.y, s => s.z };
            for (int i = 0; i < 5; i++)
            {
                DollContent.Entry e = DollContent.Entries[i];
                GameObject prefab = e.Prefab;
                Mesh mesh = prefab.GetComponent<MeshFilter>().sharedMesh;
                Assert.Same(prefab, e.Item.spawnPrefab);
                Assert.Contains(prefab, NetworkPrefabs.prefabs);
                Assert.Equal(Math.Max(0f, downAxis[i](mesh.bounds.size) / 2f - 0.035f), e.Item.verticalOffset, 4);
                // There are four submeshes and four material slots, which the round-setup test
                // names wood, steel, boot and face.
                Assert.Equal(4, mesh.subMeshCount);
                Assert.Equal(4, prefab.GetComponent<MeshRenderer>().sharedMaterials.Length);

                // The collider is the mesh bounds with each side at least 0.08. The scan node is
                // the prefab's only ScanNodeProperties and sits at the collider's centre.
                BoxCollider collider = prefab.GetComponent<BoxCollider>();
                Assert.Equal(Vector3.Max(mesh.bounds.size, new Vector3(0.08f, 0.08f, 0.08f)), collider.size);
                Assert.True(prefab.GetComponent<Rigidbody>().isKinematic);
                Assert.NotNull(prefab.GetComponent<AudioSource>());
                Assert.Same(e.Item, prefab.GetComponent<PhysicsProp>().itemProperties);
                ScanNodeProperties scan = Assert.Single(prefab.GetComponentsInChildren<ScanNodeProperties>(true));
                Assert.Equal(e.Def.ItemName, scan.headerText);
                Assert.Equal(collider.center, scan.transform.localPosition);
            }

            RodPulse pulse = Host.Part("The pulsating Rod").Prefab.GetComponent<RodPulse>();
            DollGeometry.Build(DollPart.Rod, out System.Numerics.Vector3 centre);
            // Bulb positions are DollGeometry's bulb points shifted by the rod's centring offset
            // and then scaled by the configured 1.5, converted from System.Numerics to Unity
            // vectors.
            Assert.Equal(DollGeometry.RodBulbs.Select(b => (b + centre) * 1.5f).Select(b => new Vector3(b.X, b.Y, b.Z)),
                         pulse.Bulbs.Select(b => b.localPosition));
            Assert.True(pulse.Hum.loop);
            Assert.Equal(2f, pulse.Hum.clip.length);
            Assert.Same(Host.Part("The pulsating Rod").Prefab.GetComponent<PhysicsProp>(), pulse.Prop);
        }

        // --------------------------------------------------------- round setup

        [Fact]
        public void RoundSetup_PutsMaterialsMixerAndTemplatesOnEveryPartOnce()
        {
            Host.Load();
            // The mug's is the first opaque material; the toy cube is a named template.
            Item glass = Host.Vanilla("Glass jar", twoHanded: false, transparent: true);
            Item mug = Host.Vanilla("Mug", twoHanded: false);
            // The _Marker float tags the mug's material. Finding it on every part material, glow
            // included, shows each one was copied from it.
            mug.spawnPrefab.GetComponent<MeshRenderer>().sharedMaterial.SetFloat("_Marker", 7f);
            Item cube = Host.Vanilla("Toy cube", twoHanded: false);
            Item axle = Host.Vanilla("Large axle", twoHanded: true);
            Host.Round(glass, mug, cube, axle);

            foreach (DollContent.Entry e in DollContent.Entries)
            {
                foreach (MeshRenderer r in e.Prefab.GetComponentsInChildren<MeshRenderer>(true))
                {
                    // Bulb renderers carry only the glow material; the main renderer has the four
                    // named slots in submesh order.
                    string[] expected = r.gameObject.name.StartsWith("Bulb")
                        ? new[] { "PulsatingRodGlow" }
                        : new[] { "WoodenDollWood", "WoodenDollSteel", "WoodenDollBoot", "WoodenDollFace" };
                    Assert.Equal(expected, r.sharedMaterials.Select(m => m.name));
                    Assert.All(r.sharedMaterials, m => Assert.Equal(7f, m.GetFloat("_Marker")));
                }
                Assert.All(e.Prefab.GetComponentsInChildren<AudioSource>(true),
                           s => Assert.Same(glass.spawnPrefab.GetComponent<AudioSource>().outputAudioMixerGroup, s.outputAudioMixerGroup));
                // Two-handed parts borrow sound and icon from the large axle, one-handed ones from
                // the toy cube.
                Item template = e.Def.TwoHanded ? axle : cube;
                Assert.Same(template.grabSFX, e.Item.grabSFX);
                Assert.Same(template.itemIcon, e.Item.itemIcon);
            }

            Item torso = Host.Part("Wooden doll torso").Item, head = Host.Part("Wooden doll head").Item;
            // Two-handed parts also take the axle's grab animation and time, while a one-handed
            // part keeps a null animation and 0.15.
            Assert.Equal(("Large axle hold", 0.6f), (torso.grabAnim, torso.grabAnimationTime));
            Assert.Equal((null, 0.15f), (head.grabAnim, head.grabAnimationTime));

            Material glow = RodPulse.SharedGlow;
            Assert.Equal(RodPulse.GlowColor * RodPulse.GlowIntensity, glow.GetColor("_EmissiveColor"));
            Assert.True(glow.IsKeywordEnabled("_EMISSION"));
            Material[] headMaterials = Host.Part("Wooden doll head").Prefab.GetComponent<MeshRenderer>().sharedMaterials;
            // The grain is 512 square and repeats. The face texture is 1024 × 750 and clamps, so
            // the face patch's edges don't sample the opposite side.
            Texture2D grain = Assert.IsType<Texture2D>(headMaterials[0].GetTexture("_BaseColorMap"));
            Assert.Equal((512, 512, TextureWrapMode.Repeat), (grain.width, grain.height, grain.wrapMode));
            Texture2D face = Assert.IsType<Texture2D>(headMaterials[3].GetTexture("_BaseColorMap"));
            Assert.Equal((1024, 750, TextureWrapMode.Clamp), (face.width, face.height, face.wrapMode));

            // Templates are borrowed once: a later round's items don't replace them.
            Host.Round(Host.Vanilla("Toy cube", twoHanded: false), Host.Vanilla("Large axle", twoHanded: true));
            Assert.Same(cube.grabSFX, head.grabSFX);
        }

        [Fact]
        public void RoundSetup_WithoutVanillaMaterialMakesThemFromTheShader()
        {
            Host.Load();
            Item cube = Host.Vanilla("Toy cube", twoHanded: false);
            // With the only vanilla material unlit, there is no lit material to copy, so the
            // parts' materials are built on HDRP/Lit, opaque with a white base colour. The stub's
            // Shader.Find returns a shader for any name, so the lookup can't fail here.
            cube.spawnPrefab.GetComponent<MeshRenderer>().sharedMaterial.shader = Shader.Find("HDRP/Unlit");
            Host.Round(cube);

            Material wood = Host.Part("Wooden doll arm").Prefab.GetComponent<MeshRenderer>().sharedMaterials[0];
            Assert.Equal("HDRP/Lit", wood.shader.name);
            Assert.Equal(0f, wood.GetFloat("_SurfaceType"));
            Assert.Equal(Color.white, wood.color);
        }

        [Fact]
        public void Templates_FallBackToAnyScrapOfTheSameHandednessThenToAnyScrapWithAnIcon()
        {
            Host.Load();
            // With no toy cube or large axle present, any scrap of the same handedness serves: the
            // mug for the head and the crate for the torso.
            Item mug = Host.Vanilla("Mug", twoHanded: false), crate = Host.Vanilla("Crate", twoHanded: true);
            Host.Round(mug, crate);
            Assert.Same(mug.grabSFX, Host.Part("Wooden doll head").Item.grabSFX);
            Assert.Same(crate.grabSFX, Host.Part("Wooden doll torso").Item.grabSFX);

            Host.Load();
            // After a second load, the only scrap is two-handed and has no grab sound. The
            // one-handed head still takes its icon from it, since the last fallback is any scrap
            // with an icon.
            Item silent = Host.Vanilla("Crate", twoHanded: true);
            silent.grabSFX = null;
            Host.Round(silent);
            Assert.Same(silent.itemIcon, Host.Part("Wooden doll head").Item.itemIcon);
        }

        [Fact]
        public void Templates_NoneAtAllLogsAWarningAndLeavesTheItem()
        {
            Host.Load();
            Item tool = Host.Vanilla("Shovel", twoHanded: false);
            // An item that isn't scrap is never a template. The part keeps a null grab sound and
            // its 0.15 grab time, and a warning names it.
            tool.isScrap = false;
            string log = Host.Log(() => Host.Round(tool));

            Assert.Contains("[Warning:WoodenDollScrap] No vanilla template found for Wooden doll head", log);
            Assert.Null(Host.Part("Wooden doll head").Item.grabSFX);
            Assert.Equal(0.15f, Host.Part("Wooden doll head").Item.grabAnimationTime);
        }

        // --------------------------------------------------------- value scaling

        [Fact]
        public void ValueScaling_PutsEveryValueTimesTheMultiplierInTheConfiguredRange()
        {
            // Each raw range is divided by the round multiplier so that raw value × 0.75 lands in
            // the configured range.
            Host.Load("[1 - Scrap items]\nWooden doll leg - Minimum value = 100\nWooden doll leg - Maximum value = 200\n");
            var manager = new GameObject("RoundManager").AddComponent<RoundManager>();
            manager.scrapValueMultiplier = 0.75f;
            manager.SpawnScrapInLevel();

            foreach (DollContent.Entry e in DollContent.Entries)
            {
                int min = e.Cfg.MinValue.Value, max = e.Cfg.MaxValue.Value;
                // maxValue is exclusive; the top value may reach max + 0.999 before rounding down.
                Assert.InRange(e.Item.minValue * 0.75f, min, min + 0.75f);
                Assert.InRange((e.Item.maxValue - 1) * 0.75f, max, max + 1f);
            }
            // Traced: ceil(100 / 0.75) = ceil(133.3) = 134, and floor((200 + 0.999) / 0.75) + 1 =
            // floor(267.99) + 1 = 268. Scaling back, 134 × 0.75 = 100.5 and 267 × 0.75 = 200.25.
            Assert.Equal((134, 268), (Host.Part("Wooden doll leg").Item.minValue, Host.Part("Wooden doll leg").Item.maxValue));
        }

        [Fact]
        public void SetRawValues_GuardsTheMultiplierAndTheRange()
        {
            // A temporary config file supplies real ConfigEntry objects, and each range binds keys
            // named after its bounds.
            var file = new BepInEx.Configuration.ConfigFile(System.IO.Path.GetTempFileName());
            PartConfig Range(int min, int max) => new PartConfig
            {
                MinValue = file.Bind("s", "min" + min + max, min, ""), MaxValue = file.Bind("s", "max" + min + max, max, ""),
            };
            var item = ScriptableObject.CreateInstance<Item>();
            (int, int) Raw(PartConfig cfg, float multiplier)
            {
                DollContent.SetRawValues(item, cfg, multiplier);
                return (item.minValue, item.maxValue);
            }

            // 14 / 0.4 = 35, and floor(42.999 / 0.4) + 1 = 107 + 1 = 108. A near-zero multiplier
            // gives the same pair as 0.4, so it is raised rather than divided by.
            Assert.Equal((35, 108), Raw(Range(14, 42), 0.4f));
            Assert.Equal((35, 108), Raw(Range(14, 42), 0.0001f));
            // A maximum below the minimum is raised to it, and a zero range becomes (1, 2), so the
            // raw range here is never empty and starts at 1.
            Assert.Equal((50, 51), Raw(Range(50, 10), 1f));
            Assert.Equal((1, 2), Raw(Range(0, 0), 1f));
            // 5 / 2 rounds up to 3 and (5 + 0.999) / 2 down to 2 + 1: the range is kept one wide.
            Assert.Equal((3, 4), Raw(Range(5, 5), 2f));
        }

        // ----------------------------------------------------------- rod pulse

        [Fact]
        public void RodPulse_BeatsTheBulbsAndHumAndPausesWhenPocketed()
        {
            Host.Load();
            Host.Round(Host.Vanilla("Toy cube", twoHanded: false));
            GameObject rod = Host.Part("The pulsating Rod").Prefab;
            RodPulse pulse = rod.GetComponent<RodPulse>();
            Vector3[] rest = pulse.Bulbs.Select(b => b.localScale).ToArray();

            // Start is sent once, and the 60 frames at 0.05 s then cover three seconds of
            // Time.time.
            rod.SendMessage("Start");
            float biggest = 0f;
            for (int frame = 0; frame < 60; frame++)
            {
                Time.time = frame * 0.05f;
                rod.SendMessage("Update");
                for (int i = 0; i < 3; i++)
                {
                    // Each bulb stays within 8% above its resting scale, and at some frame one of
                    // them passes 7%.
                    float swell = pulse.Bulbs[i].localScale.x / rest[i].x;
                    Assert.InRange(swell, 1f, 1.08f);
                    biggest = Math.Max(biggest, swell);
                    Material m = pulse.BulbRenderers[i].sharedMaterial;
                    Assert.NotSame(RodPulse.SharedGlow, m);
                    // Both emission colour names must carry the same value on each bulb's own
                    // material instance.
                    Assert.Equal(m.GetColor("_EmissiveColor"), m.GetColor("_EmissionColor"));
                }
                Assert.True(pulse.Hum.isPlaying);
                // Volume swings between 45% and 100% of HumVolume, and pitch moves at most 4%
                // either way. The 1e-6 slack absorbs float rounding.
                Assert.InRange(pulse.Hum.volume, 0.45f * RodPulse.HumVolume - 1e-6f, RodPulse.HumVolume + 1e-6f);
                Assert.InRange(pulse.Hum.pitch, 0.96f, 1.04f);
            }
            Assert.True(biggest > 1.07f);
            Assert.Equal(3, pulse.BulbRenderers.Select(r => r.sharedMaterial).Distinct().Count());

            // Pocketing the rod pauses the hum and taking it out resumes it; a deactivated prop
            // pauses it too.
            pulse.Prop.isPocketed = true;
            rod.SendMessage("Update");
            Assert.False(pulse.Hum.isPlaying);
            pulse.Prop.isPocketed = false;
            rod.SendMessage("Update");
            Assert.True(pulse.Hum.isPlaying);
            pulse.Prop.deactivated = true;
            rod.SendMessage("Update");
            Assert.False(pulse.Hum.isPlaying);

            Material[] instances = pulse.BulbRenderers.Select(r => r.sharedMaterial).ToArray();
            // Destroying the component must also destroy the three material instances. In the
            // stub, OnDestroy runs at once, and each destroyed material compares equal to null.
            UnityEngine.Object.Destroy(pulse);
            Assert.All(instances, m => Assert.True(m == null));
        }

        // ------------------------------------------------------------- settings

        [Fact]
        public void Settings_EditedInTheFileReachTheItems()
        {
            Host.Load();
            Vector3 size = Host.Part("Wooden doll leg").Prefab.GetComponent<BoxCollider>().size;
            // Host.ConfigPath is the file the stub ConfigFile writes after each Bind, so the
            // default leg weight of 14 appears there.
            string written = System.IO.File.ReadAllText(Host.ConfigPath);
            Assert.Contains("Wooden doll leg - Weight = 14", written);

            // Loading again with edited text carries the changed scale, weight, glow colour and
            // hum volume through.
            Host.Load(written.Replace("Scale = 1", "Scale = 1.5").Replace("Wooden doll leg - Weight = 14", "Wooden doll leg - Weight = 42")
                .Replace("Glow color = 0.35,0.05,1.0", "Glow color = 1,0.5,0").Replace("Hum volume = 0.35", "Hum volume = 0.5"));

            Assert.Equal(size.y * 1.5f, Host.Part("Wooden doll leg").Prefab.GetComponent<BoxCollider>().size.y, 4);
            // 42 gives 1.4, which fits 1 + 42 / 105.
            Assert.Equal(1.4f, Host.Part("Wooden doll leg").Item.weight, 4);
            Assert.Equal(new Color(1f, 0.5f, 0f), RodPulse.GlowColor);
            Assert.Equal(0.5f, RodPulse.HumVolume);
        }

        [Theory]
        [InlineData("")]
        [InlineData("1,2")]
        [InlineData("1,x,3")]
        public void Settings_MalformedVectorsAndColoursFallBack(string text)
        {
            var fallback = new Vector3(7f, 8f, 9f);
            // Each text is malformed (empty, too few components, or one that isn't a number), so
            // both parsers return the given fallback.
            Assert.Equal(fallback, DollConfig.ParseVector(text, fallback));
            Assert.Equal(Color.black, DollConfig.ParseColor(text, Color.black));
        }

        [Fact]
        public void Settings_ParseTheSameUnderEveryCultureAndClampColours()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // de-DE writes decimals with a comma, so parsing by the current culture would misread
            // "0.5" among the comma-separated parts. The finally restores the thread's culture for
            // other tests.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Equal(new Vector3(0.5f, -1f, 2.25f), DollConfig.ParseVector(" 0.5, -1 ,2.25", Vector3.zero));
                // Colour components are clamped to [0, 1], so 2 becomes 1 and −1 becomes 0, and
                // alpha is 1.
                Assert.Equal(new Color(1f, 0f, 0.5f, 1f), DollConfig.ParseColor("2,-1,0.5", Color.white));
            }
            finally { Thread.CurrentThread.CurrentCulture = culture; }
        }
    }
}
