// Stand-in for the game's own types (its main assembly), which can't be had here; in the global
// namespace, as in the game. Only the fields the plug-in sets or reads. The two methods that
// Harmony patches are not inlined, so that a caller compiled earlier still goes through the patch.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Item : ScriptableObject
{
    public string itemName;
    public bool isScrap;
    public int minValue;
    public int maxValue;
    public float weight = 1f;
    public bool twoHanded;
    public bool twoHandedAnimation;
    public bool canBeGrabbedBeforeGameStart;
    public bool itemSpawnsOnGround;
    public bool isConductiveMetal;
    public bool requiresBattery;
    public bool allowDroppingAheadOfPlayer;
    public string[] toolTips;
    public List<ItemGroup> spawnPositionTypes;
    public Vector3 restingRotation;
    public Vector3 positionOffset;
    public Vector3 rotationOffset;
    public string grabAnim;
    public float grabAnimationTime;
    public float verticalOffset;
    public int floorYOffset;
    public GameObject spawnPrefab;
    public AudioClip grabSFX;
    public AudioClip dropSFX;
    public AudioClip pocketSFX;
    public AudioClip throwSFX;
    public Sprite itemIcon;
}

public class ItemGroup : ScriptableObject { }

public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new List<Item>();
}

public class GrabbableObject : MonoBehaviour
{
    public Item itemProperties;
    public bool grabbable;
    public bool grabbableToEnemies;
    public MeshRenderer mainObjectRenderer;
    public bool isPocketed;
    public bool deactivated;
}

public class PhysicsProp : GrabbableObject { }

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText;
    public string subText;
    public int nodeType;
    public int minRange;
    public int maxRange;
    public bool requiresLineOfSight;
    public int creatureScanID;
}

public class StartOfRound : MonoBehaviour
{
    public AllItemsList allItemsList;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }
}

public class RoundManager : MonoBehaviour
{
    public float scrapValueMultiplier = 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnScrapInLevel() { }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour { }
}
