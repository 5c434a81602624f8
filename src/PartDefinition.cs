/*
 * Lists the five doll parts with their defaults, and PartDefinition.All drives both the config
 * keys in DollConfig and the items built in DollContent.Register, in this order. Each entry's
 * ItemName is the in-game name and the config key prefix. PrefabName names the prefab, Item and
 * meshes, and TwoHanded picks the template list and grab time.
 */
using UnityEngine;
using WoodenDollScrap.Geometry;

namespace WoodenDollScrap
{
    internal sealed class PartDefinition
    {
        public DollPart Part;
        public string ItemName;
        public string PrefabName;
        public bool TwoHanded;
        public Vector3 RestingRotation;
        public float DefaultWeightLb;
        public int DefaultRarity;

        /// <summary>
        /// Only the torso is two-handed. RestingRotation also feeds the floor-offset calculation in
        /// CreateItem, so changing it moves where the item rests.
        /// </summary>
        public static readonly PartDefinition[] All =
        {
            new PartDefinition
            {
                Part = DollPart.Head, ItemName = "Wooden doll head", PrefabName = "WoodenDollHead",
                TwoHanded = false, RestingRotation = new Vector3(0f, 0f, 0f), DefaultWeightLb = 8f, DefaultRarity = 20,
            },
            new PartDefinition
            {
                Part = DollPart.Arm, ItemName = "Wooden doll arm", PrefabName = "WoodenDollArm",
                TwoHanded = false, RestingRotation = new Vector3(0f, 0f, 90f), DefaultWeightLb = 10f, DefaultRarity = 20,
            },
            new PartDefinition
            {
                Part = DollPart.Leg, ItemName = "Wooden doll leg", PrefabName = "WoodenDollLeg",
                TwoHanded = false, RestingRotation = new Vector3(0f, 0f, 90f), DefaultWeightLb = 14f, DefaultRarity = 20,
            },
            new PartDefinition
            {
                Part = DollPart.Torso, ItemName = "Wooden doll torso", PrefabName = "WoodenDollTorso",
                TwoHanded = true, RestingRotation = new Vector3(0f, 0f, 0f), DefaultWeightLb = 24f, DefaultRarity = 15,
            },
            new PartDefinition
            {
                Part = DollPart.Rod, ItemName = "The pulsating Rod", PrefabName = "PulsatingRod",
                TwoHanded = false, RestingRotation = new Vector3(90f, 0f, 0f), DefaultWeightLb = 12f, DefaultRarity = 10,
            },
        };
    }
}
