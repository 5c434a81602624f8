using System;
using System.IO;
using System.Reflection;
using HarmonyLib;
using LethalLib.Modules;
using UnityEngine;
using WoodenDollScrap;
using Xunit;

// The tests share static state: the plug-in's entries and materials, LethalLib's lists, the patches.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WoodenDollScrap.Tests
{
    /// <summary>The host's part, as the example does it: the loader, the game and the engine.</summary>
    internal static class Host
    {
        public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", Plugin.Guid + ".cfg");

        /// <summary>Clears what an earlier load left, writes the settings file, and loads the plug-in.</summary>
        public static void Load(string settings = "")
        {
            new Harmony("tests").UnpatchAll(Plugin.Guid);
            DollContent.Entries.Clear();
            Items.scrapItems.Clear();
            NetworkPrefabs.prefabs.Clear();
            foreach (FieldInfo f in typeof(DollContent).GetFields(BindingFlags.NonPublic | BindingFlags.Static))
                if (!f.IsInitOnly && !f.IsLiteral) f.SetValue(null, f.FieldType.IsValueType ? Activator.CreateInstance(f.FieldType) : null);
            RodPulse.SharedGlow = null;
            Time.time = 0f;

            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.WriteAllText(ConfigPath, settings);
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        }

        public static DollContent.Entry Part(string itemName) => DollContent.Entries.Find(e => e.Def.ItemName == itemName);

        /// <summary>The game's StartOfRound, its item list filled before its Awake runs.</summary>
        public static StartOfRound Round(params Item[] vanilla)
        {
            var go = new GameObject("StartOfRound");
            go.SetActive(false);
            var round = go.AddComponent<StartOfRound>();
            round.allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
            round.allItemsList.itemsList.AddRange(vanilla);
            go.SetActive(true);
            return round;
        }

        /// <summary>A vanilla scrap item with sounds, icon and a spawn prefab whose material is HDRP/Lit.</summary>
        public static Item Vanilla(string name, bool twoHanded, bool transparent = false)
        {
            var item = ScriptableObject.CreateInstance<Item>();
            item.itemName = name;
            item.isScrap = true;
            item.twoHanded = twoHanded;
            item.grabAnim = name + " hold";
            item.grabAnimationTime = 0.6f;
            item.grabSFX = AudioClip.Create(name + " grab", 10, 1, 44100, false);
            item.dropSFX = AudioClip.Create(name + " drop", 10, 1, 44100, false);
            item.itemIcon = new Sprite { name = name };
            item.spawnPrefab = new GameObject(name);
            var material = new Material(Shader.Find("HDRP/Lit")) { name = name + " material" };
            material.SetFloat("_SurfaceType", transparent ? 1f : 0f);
            item.spawnPrefab.AddComponent<MeshRenderer>().sharedMaterials = new[] { material };
            item.spawnPrefab.AddComponent<AudioSource>().outputAudioMixerGroup = new UnityEngine.Audio.AudioMixerGroup { name = name };
            return item;
        }

        /// <summary>What the plug-in logs while the action runs.</summary>
        public static string Log(Action action)
        {
            TextWriter console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try { action(); }
            finally { Console.SetOut(console); }
            return log.ToString();
        }
    }
}
