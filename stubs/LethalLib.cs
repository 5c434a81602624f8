// Stand-in for LethalLib, the library through which the plug-in registers its scrap and network
// prefabs, which can't be had here. It keeps each registration in a list that the host side reads.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LethalLib.Modules
{
    public static class Items
    {
        public sealed class ScrapItem
        {
            public Item item;
            public int rarity;
            public Levels.LevelTypes spawnLevels;
        }

        public static readonly List<ScrapItem> scrapItems = new List<ScrapItem>();

        /// <summary>Stays null: the stand-in has no asset bundle to load the scan node from.</summary>
        public static GameObject scanNodePrefab;

        public static void RegisterScrap(Item spawnableItem, int rarity, Levels.LevelTypes levelFlags)
        {
            scrapItems.Add(new ScrapItem { item = spawnableItem, rarity = rarity, spawnLevels = levelFlags });
        }
    }

    public static class NetworkPrefabs
    {
        public static readonly List<GameObject> prefabs = new List<GameObject>();

        public static GameObject CreateNetworkPrefab(string name)
        {
            var prefab = new GameObject(name);
            prefabs.Add(prefab);
            return prefab;
        }
    }

    public static class Levels
    {
        [Flags]
        public enum LevelTypes { None = 0, All = -1 }
    }
}
