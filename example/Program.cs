// The host's part, and no more: loads the plug-in as the loader does, runs the game's two patched
// methods as the game does, runs the rod's frames as the engine does, and prints what the plug-in
// made. Everything printed was computed by src/.
using System;
using System.Globalization;
using System.Linq;
using LethalLib.Modules;
using UnityEngine;
using UnityEngine.Audio;
using WoodenDollScrap;

CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

// 1. The loader puts the plug-in on a GameObject; its Awake runs.
new GameObject("BepInEx_Manager").AddComponent<Plugin>();

// 2. The game: a StartOfRound whose item list is filled before its Awake, then a round's scrap.
var mixer = new AudioMixerGroup { name = "SFX" };
var roundObject = new GameObject("StartOfRound");
roundObject.SetActive(false);
var round = roundObject.AddComponent<StartOfRound>();
round.allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
round.allItemsList.itemsList.Add(VanillaItem("Toy cube", twoHanded: false));
round.allItemsList.itemsList.Add(VanillaItem("Large axle", twoHanded: true));
roundObject.SetActive(true);

var roundManager = new GameObject("RoundManager").AddComponent<RoundManager>();
roundManager.scrapValueMultiplier = 0.75f;
roundManager.SpawnScrapInLevel();

Console.WriteLine();
Console.WriteLine($"Registered with LethalLib (scrap value multiplier {roundManager.scrapValueMultiplier}):");
foreach (Items.ScrapItem scrap in Items.scrapItems)
{
    Item item = scrap.item;
    Mesh mesh = item.spawnPrefab.GetComponent<MeshFilter>().sharedMesh;
    Vector3 size = item.spawnPrefab.GetComponent<BoxCollider>().size;
    Console.WriteLine($"  {item.itemName}: rarity {scrap.rarity}, value {item.minValue}-{item.maxValue}, " +
                      $"weight {item.weight:F4}, two-handed {item.twoHanded}, {mesh.vertexCount} vertices, " +
                      $"collider {size}, sounds from {(item.grabSFX != null ? item.grabSFX.name : "none")}");
}

// 3. The engine: the rod's frames, Start and then Update with the clock running; the last three
// frames with the rod pocketed.
GameObject rod = Items.scrapItems.Select(s => s.item.spawnPrefab).First(p => p.GetComponent<RodPulse>() != null);
RodPulse pulse = rod.GetComponent<RodPulse>();
Console.WriteLine();
Console.WriteLine("The pulsating Rod, frame by frame:");
rod.SendMessage("Start");
for (int frame = 0; frame < 15; frame++)
{
    Time.time = frame * 0.1f;
    pulse.Prop.isPocketed = frame >= 12;
    rod.SendMessage("Update");
    string scales = string.Join(" ", pulse.Bulbs.Select(b => b.localScale.x.ToString("F4")));
    Console.WriteLine($"  t={Time.time:F1}s bulbs {scales}  hum volume {pulse.Hum.volume:F3} pitch {pulse.Hum.pitch:F3} " +
                      $"{(pulse.Hum.isPlaying ? "playing" : "paused")}{(pulse.Prop.isPocketed ? " (pocketed)" : "")}");
}

// A vanilla scrap item as the game ships it: sounds, icon, grab animation, and a spawn prefab
// with an opaque HDRP/Lit material and an AudioSource routed to the game's mixer.
Item VanillaItem(string name, bool twoHanded)
{
    var item = ScriptableObject.CreateInstance<Item>();
    item.itemName = name;
    item.isScrap = true;
    item.twoHanded = twoHanded;
    item.grabAnim = twoHanded ? "HoldLung" : "HoldOneHanded";
    item.grabAnimationTime = twoHanded ? 0.6f : 0.2f;
    item.grabSFX = AudioClip.Create(name + " grab", 4410, 1, 44100, false);
    item.dropSFX = AudioClip.Create(name + " drop", 4410, 1, 44100, false);
    item.pocketSFX = AudioClip.Create(name + " pocket", 4410, 1, 44100, false);
    item.throwSFX = AudioClip.Create(name + " throw", 4410, 1, 44100, false);
    item.itemIcon = new Sprite { name = name + " icon" };
    item.spawnPrefab = new GameObject(name);
    var material = new Material(Shader.Find("HDRP/Lit")) { name = name + " material" };
    material.SetFloat("_SurfaceType", 0f);
    item.spawnPrefab.AddComponent<MeshRenderer>().sharedMaterials = new[] { material };
    item.spawnPrefab.AddComponent<AudioSource>().outputAudioMixerGroup = mixer;
    return item;
}
