/*
 * Stand-in for the game's own classes that the mod reads, calls or patches. It is not the game:
 * each class holds the fields the mod reads (under the names it reads them by reflection) and
 * each patched method exists with that name, marked NoInlining so Harmony's patch really runs.
 * Method bodies do a plain version of the game's step so a run can follow the mod's jobs: carts
 * find the items inside them, StatsManager keeps and saves the purchase and upgrade tables, the
 * shop gathers items, players take damage, heal, die and revive, and the result screen waits out
 * its close-door timer. GameAssets stands in for the game's shipped prefabs (two vanilla carts
 * and a health pack) with plain placeholder art.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;

public enum InputKey { Use }

public static class SemiFunc
{
    public enum itemType { drone, orb, cart, item_upgrade, player_upgrade, power_crystal, grenade, melee, healthPack, gun, tracker, mine, pocket_cart, tool }
    public enum Rarity { Common, Uncommon, Rare, UltraRare }

    public static bool IsMultiplayer() => PhotonNetwork.InRoom;
    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;
    public static bool RunIsLevel() => RunManager.instance != null && RunManager.instance.levels.Contains(RunManager.instance.levelCurrent);
    public static bool RunIsShop() => RunManager.instance != null && RunManager.instance.levelCurrent != null && RunManager.instance.levelCurrent == RunManager.instance.levelShop;
    public static bool InputDown(InputKey key) => Input.GetKeyDown(key == InputKey.Use ? KeyCode.E : KeyCode.None);
    public static string DollarGetString(int value) => value.ToString("#,0", CultureInfo.InvariantCulture);

    /// <summary>No camera is rendered; the canvas point is the world point's x and y.</summary>
    public static Vector3 UIWorldToCanvasPosition(Vector3 worldPosition) => new Vector3(worldPosition.x, worldPosition.y, 0f);

    public static List<PlayerAvatar> PlayerGetAll() => GameDirector.instance != null ? GameDirector.instance.PlayerList : new List<PlayerAvatar>();

    public static PlayerAvatar PlayerAvatarGetFromPhotonID(int photonID) =>
        PlayerGetAll().FirstOrDefault(p => p != null && p.photonView != null && p.photonView.ViewID == photonID);
}

public class Level : ScriptableObject { }

public class Value : ScriptableObject
{
    public float valueMin;
    public float valueMax;
}

public class Item : ScriptableObject
{
    public string itemName;
    public string itemNameLocalized;
    public string description;
    public bool disabled;
    public Value value;
    public SemiFunc.itemType itemType;
}

public class Sound
{
    public int playCount;
    /// <summary>
    /// Play makes no sound in this stub and only counts calls; the game's Sound plays its clip at
    /// the given position.
    /// </summary>
    public void Play(Vector3 position) => playCount++;
}

public class SpringShake
{
    public float amount;
    public float time;
    public void Set(float amount, float time) { this.amount = amount; this.time = time; }
}

public class CameraShake
{
    public float lastStrength;
    /// <summary>
    /// ShakeDistance moves no camera here and only keeps the last strength; the game shakes the
    /// camera by the distance from the position.
    /// </summary>
    public void ShakeDistance(float strength, float distanceMin, float distanceMax, Vector3 position, float time) => lastStrength = strength;
}

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public enum ChangeLevelType { Normal, RunLevel, Tutorial, LobbyMenu, MainMenu, Shop, Recording }

    public Level levelCurrent;
    public Level levelShop;
    public Level levelLobby;
    public List<Level> levels = new List<Level>();
    public int levelsCompleted;
    public bool restarting;
    public float cosmeticWorldObjectCooldown = 1f;
    public int gameDirectorStarts;

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeLevel(bool _completedLevel, bool _levelFailed, ChangeLevelType _changeLevelType = ChangeLevelType.Normal)
    {
        if (_levelFailed)
        {
            levelCurrent = levelLobby;
        }
        else if (_completedLevel && SemiFunc.RunIsLevel())
        {
            levelsCompleted++;
            levelCurrent = levelShop;
        }
        else if (levels.Count > 0)
        {
            levelCurrent = levels[levelsCompleted % levels.Count];
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GameDirectorStart() => gameDirectorStarts++;
}

public class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance;
    public List<SemiFunc.Rarity> cosmeticWorldObjectsExtracted = new List<SemiFunc.Rarity>();
    private void Awake() => instance = this;
}

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();
    public CameraShake CameraImpact = new CameraShake();
    private void Awake() => instance = this;
}

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    /// <summary>Where save files go; a host may point it elsewhere.</summary>
    public static string saveFolder = Path.Combine(Directory.GetCurrentDirectory(), "saves");

    public Dictionary<string, Item> itemDictionary = new Dictionary<string, Item>();
    public Dictionary<string, int> itemsPurchased = new Dictionary<string, int>();
    public Dictionary<string, int> itemsPurchasedTotal = new Dictionary<string, int>();
    public Dictionary<string, string> playerNames = new Dictionary<string, string>();
    public Dictionary<string, int> playerUpgradeStamina = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeStrength = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeRange = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeSpeed = new Dictionary<string, int>();
    private string saveFileCurrent;

    private void Awake() => instance = this;

    private Dictionary<string, Dictionary<string, int>> Tables() => new Dictionary<string, Dictionary<string, int>>
    {
        { "itemsPurchased", itemsPurchased }, { "itemsPurchasedTotal", itemsPurchasedTotal },
        { "playerUpgradeStamina", playerUpgradeStamina }, { "playerUpgradeStrength", playerUpgradeStrength },
        { "playerUpgradeRange", playerUpgradeRange }, { "playerUpgradeSpeed", playerUpgradeSpeed },
    };

    public static string SavePath(string fileName) => Path.Combine(saveFolder, fileName + ".es3");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadItemsFromFolder()
    {
        foreach (string path in GameAssets.ItemPaths)
        {
            Item item = Resources.Load<GameObject>(path)?.GetComponent<ItemAttributes>()?.item;
            if (item != null) itemDictionary[item.name] = item;
        }
        REPOLib.Modules.Items.ItemsLoaded(itemDictionary);
    }

    public void SaveGame(string fileName)
    {
        List<string> lines = new List<string>();
        foreach (var table in Tables())
            foreach (var kv in table.Value) lines.Add(table.Key + "\t" + kv.Key + "\t" + kv.Value.ToString(CultureInfo.InvariantCulture));
        foreach (var kv in playerNames) lines.Add("playerNames\t" + kv.Key + "\t" + kv.Value);
        Directory.CreateDirectory(saveFolder);
        File.WriteAllLines(SavePath(fileName), lines);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadGame(string fileName)
    {
        saveFileCurrent = fileName;
        var tables = Tables();
        foreach (var table in tables.Values) table.Clear();
        playerNames.Clear();
        if (!File.Exists(SavePath(fileName))) return;
        foreach (string line in File.ReadAllLines(SavePath(fileName)))
        {
            string[] parts = line.Split('\t');
            if (parts.Length != 3) continue;
            if (parts[0] == "playerNames") playerNames[parts[1]] = parts[2];
            else if (tables.TryGetValue(parts[0], out var table)) table[parts[1]] = int.Parse(parts[2], CultureInfo.InvariantCulture);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayersAddAll()
    {
        foreach (PlayerAvatar player in SemiFunc.PlayerGetAll())
        {
            playerNames[player.steamID] = player.playerName;
            foreach (var table in new[] { playerUpgradeStamina, playerUpgradeStrength, playerUpgradeRange, playerUpgradeSpeed })
                if (!table.ContainsKey(player.steamID)) table[player.steamID] = 0;
        }
    }
}

public class ItemManager : MonoBehaviour
{
    public static ItemManager instance;
    public List<Item> purchasedItems = new List<Item>();
    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetPurchasedItems()
    {
        purchasedItems.Clear();
        foreach (var kv in StatsManager.instance.itemsPurchased)
            if (StatsManager.instance.itemDictionary.TryGetValue(kv.Key, out Item item))
                for (int i = 0; i < kv.Value; i++) purchasedItems.Add(item);
    }
}

public class ShopManager : MonoBehaviour
{
    public static ShopManager instance;
    public List<Item> potentialItems = new List<Item>();
    public List<Item> potentialItemHealthPacks = new List<Item>();
    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetAllItemsFromStatsManager()
    {
        potentialItems.Clear();
        potentialItemHealthPacks.Clear();
        foreach (Item item in StatsManager.instance.itemDictionary.Values)
        {
            if (item.disabled) continue;
            if (item.itemType == SemiFunc.itemType.healthPack) potentialItemHealthPacks.Add(item);
            else potentialItems.Add(item);
        }
    }
}

public class PunManager : MonoBehaviour
{
    public static PunManager instance;
    private ShopManager shopManager;
    /// <summary>The names the shop's item volumes were filled with.</summary>
    public List<string> shopVolumeNames = new List<string>();

    private void Awake()
    {
        instance = this;
        shopManager = ShopManager.instance;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShopPopulateItemVolumes()
    {
        shopVolumeNames.Clear();
        foreach (Item item in shopManager.potentialItems.Concat(shopManager.potentialItemHealthPacks)) shopVolumeNames.Add(item.itemName);
    }
}

public class ItemAttributes : MonoBehaviour
{
    public Item item;
    public int value;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() => GetValue();

    /// <summary>The shop price in thousands, from the middle of the item's value range.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetValue()
    {
        if (item?.value != null) value = Mathf.RoundToInt((item.value.valueMin + item.value.valueMax) * 0.5f / 1000f);
    }
}

public class ItemToggle : MonoBehaviour
{
    public int playerTogglePhotonID;
}

public class ItemHealthPack : MonoBehaviour
{
    public int healAmount = 25;
    public ItemToggle itemToggle;
    public bool used;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        if (itemToggle == null) itemToggle = GetComponent<ItemToggle>();
    }

    /// <summary>Heals the player who used the pack.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UsedRPC()
    {
        used = true;
        PlayerAvatar user = SemiFunc.PlayerAvatarGetFromPhotonID(itemToggle.playerTogglePhotonID);
        if (user != null) user.playerHealth.HealOther(healAmount, true);
    }
}

public class PhysGrabber : MonoBehaviour
{
    public float grabStrength = 1f;
    public float grabRange = 4f;
    public float throwStrength = 1f;
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public float MoveSpeed = 1f;
    public float JumpForce = 17f;
    public int JumpExtra;
    public bool sprinting;
    public float EnergyStart = 40f;
    public float EnergyCurrent = 40f;
    public float sprintRechargeAmount = 2f;
    public float sprintRechargeTime = 1f;
    private float _sprintRechargeTimer;

    private void Awake() => instance = this;

    /// <summary>Sprinting drains energy; sprintRechargeTime after it stops, energy refills by sprintRechargeAmount per second.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (sprinting)
        {
            EnergyCurrent = Mathf.Max(0f, EnergyCurrent - 10f * Time.deltaTime);
            _sprintRechargeTimer = sprintRechargeTime;
        }
        else if (_sprintRechargeTimer > 0f)
        {
            _sprintRechargeTimer -= Time.deltaTime;
        }
        else
        {
            EnergyCurrent = Mathf.Min(EnergyStart, EnergyCurrent + sprintRechargeAmount * Time.deltaTime);
        }
    }
}

public class PlayerHealth : MonoBehaviour
{
    public int health = 100;
    public int maxHealth = 100;

    public void HealOther(int healAmount, bool effect)
    {
        if (health <= 0) return;
        health = Mathf.Min(maxHealth, health + healAmount);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hurt(int damage, bool savingGrace)
    {
        if (health <= 0 || damage <= 0) return;
        health = Mathf.Max(0, health - damage);
        if (health == 0) GetComponent<PlayerAvatar>()?.PlayerDeath();
    }
}

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public string playerName = "Player";
    public string steamID = "0";
    public bool isDisabled;
    public PhotonView photonView;
    public PlayerHealth playerHealth;
    public PhysGrabber physGrabber;

    /// <summary>Joins the game director's player list; the avatar this machine owns is the local one.</summary>
    private void Awake()
    {
        if (photonView == null) photonView = GetComponent<PhotonView>();
        if (playerHealth == null) playerHealth = GetComponent<PlayerHealth>();
        if (physGrabber == null) physGrabber = GetComponent<PhysGrabber>();
        if (photonView == null || photonView.IsMine) instance = this;
        if (GameDirector.instance != null) GameDirector.instance.PlayerList.Add(this);
    }

    public void PlayerDeath() => isDisabled = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReviveRPC()
    {
        isDisabled = false;
        if (playerHealth != null) playerHealth.health = Mathf.Max(1, playerHealth.health);
    }
}

public class ExtractionPoint : MonoBehaviour
{
    public enum State { Idle, Active, Success, Surplus, Complete }
    public State currentState;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StateSet(State newState) => currentState = newState;
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
    private void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateDone() => Generated = true;
}

public class HUD : MonoBehaviour
{
    public static HUD instance;
    public bool hidden;
    public GameObject hideParent;
    private void Awake() => instance = this;
}

public class HaulUI : MonoBehaviour
{
    public static HaulUI instance;
    private void Awake() => instance = this;
}

public class WorldSpaceUIParent : MonoBehaviour
{
    public static WorldSpaceUIParent instance;
    public GameObject valueLostPrefab;
    private void Awake() => instance = this;
}

public class TruckScreenText : MonoBehaviour
{
    public static TruckScreenText instance;
    private void Awake() => instance = this;
}

public class AudioManager : MonoBehaviour
{
    public static AudioManager instance;
    public AudioMixerGroup SoundMasterGroup;
    private void Awake() => instance = this;
}

public class AssetManager : MonoBehaviour
{
    public static AssetManager instance;
    public GameObject prefabTeleportEffect;
    public GameObject physImpactEffect;
    public GameObject surplusValuableSmall;
    private void Awake() => instance = this;
}

public class SurplusValuable : MonoBehaviour
{
    public ParticleSystem coinParticles;
}

public class ValuableDiscoverGraphic : MonoBehaviour
{
    public enum State { Discover, Reminder, Bad }
}

public class ValuableDiscover : MonoBehaviour
{
    public static ValuableDiscover instance;
    public List<ValuableDiscoverGraphic.State> shown = new List<ValuableDiscoverGraphic.State>();
    private void Awake() => instance = this;
    /// <summary>
    /// New draws no discover graphic here and only records the state it was asked for, unlike the
    /// game, which shows the graphic on the target.
    /// </summary>
    public void New(PhysGrabObject target, ValuableDiscoverGraphic.State state, GameObject customTarget) => shown.Add(state);
}

public class ResultScreenUI : MonoBehaviour
{
    public static ResultScreenUI instance;
    public enum State { CloseDoor, Coins }
    public State state;
    public float stateTimer;
    public SpringShake shakeX = new SpringShake();
    public SpringShake shakeY = new SpringShake();
    public SpringShake shakeRotation = new SpringShake();
    public Sound soundArmMoveShort = new Sound();
    public Sound soundTokenTwirl = new Sound();
    public Sound soundBoxImpactCommon = new Sound();
    public Sound soundTruckDoorCloseStop = new Sound();
    public Sound soundTokenFlickCommon = new Sound();
    public Sound soundTokenFlickUncommon = new Sound();
    public Sound soundTokenFlickRare = new Sound();
    public Sound soundTokenFlickUltraRare = new Sound();
    public ParticleSystem tokenTrailParticle;
    public TextMeshProUGUI skipText;

    private void Awake() => instance = this;

    private void Update()
    {
        if (state == State.CloseDoor) StateCloseDoor();
    }

    /// <summary>Waits out stateTimer with the door closed, then moves on to the coin animation.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void StateCloseDoor()
    {
        if (stateTimer > 0f)
        {
            stateTimer -= Time.deltaTime;
            return;
        }
        state = State.Coins;
    }
}

public class ValuableObject : MonoBehaviour
{
    public float dollarValueOriginal;
    public float dollarValueCurrent;
    public bool dollarValueSet;
    public Value valuePreset;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        if (dollarValueSet || valuePreset == null) return;
        dollarValueOriginal = dollarValueCurrent = Mathf.Round(Mathf.Lerp(valuePreset.valueMin, valuePreset.valueMax, UnityEngine.Random.value));
        dollarValueSet = true;
    }
}

public class PhysGrabObject : MonoBehaviour
{
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    public bool grabbed;
    public float massOriginal = 1f;
    public bool isPlayer;
    public bool isEnemy;
    public Vector3 centerPoint => transform.position;
}

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public bool inCart;
    public bool isCart;
    public int impactsHandled;
    private PhysGrabObject physGrabObject;

    private void Awake() => physGrabObject = GetComponent<PhysGrabObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ImpactLight(float force, Vector3 contactPoint) => impactsHandled++;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ImpactMedium(float force, Vector3 contactPoint) => impactsHandled++;
}

public class CartValueScreen : MonoBehaviour
{
    public TextMeshProUGUI displayText;
}

public class PhysGrabCart : MonoBehaviour
{
    public List<PhysGrabObject> itemsInCart = new List<PhysGrabObject>();
    public Transform inCart;
    public MeshRenderer cartMesh;
    public CartValueScreen valueScreen;
    public MeshRenderer[] grabMesh;
    public int currentState;
    private PhysGrabObject _self;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => _self = GetComponent<PhysGrabObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StateSwitchRPC(int state) => currentState = state;

    /// <summary>
    /// Stands in for the cart's trigger volume: an object whose position lies in the box around
    /// inCart (half-width 0.6, height -0.6 to 1.0, in inCart's space) rides in the cart.
    /// </summary>
    private void Update()
    {
        itemsInCart.Clear();
        if (inCart == null) return;
        foreach (PhysGrabObject obj in Object.FindAll<PhysGrabObject>())
        {
            if (obj == _self) continue;
            Vector3 local = inCart.InverseTransformPoint(obj.transform.position);
            bool inside = Mathf.Abs(local.x) <= 0.6f && Mathf.Abs(local.z) <= 0.6f && local.y >= -0.6f && local.y <= 1f;
            if (inside) itemsInCart.Add(obj);
            PhysGrabObjectImpactDetector detector = obj.GetComponent<PhysGrabObjectImpactDetector>();
            if (detector != null) detector.inCart = inside;
        }
    }
}

/// <summary>
/// Stands in for the game's shipped prefabs: the medium and small vanilla carts and a small
/// health pack, built on first load with placeholder art (a grey cart texture with an orange-red
/// rim band, a blue value screen).
/// </summary>
public static class GameAssets
{
    public static readonly string[] ItemPaths = { "Items/Item Cart Medium", "Items/Item Cart Small", "Items/Item Health Pack Small" };

    internal static Object Load(string path)
    {
        switch (path)
        {
            case "Items/Item Cart Medium": return BuildCart("Item Cart Medium", "C.A.R.T.", 15000f);
            case "Items/Item Cart Small": return BuildCart("Item Cart Small", "Pocket C.A.R.T.", 10000f);
            case "Items/Item Health Pack Small": return BuildHealthPack();
            default: return null;
        }
    }

    private static Item NewItem(string name, string itemName, SemiFunc.itemType type, float value)
    {
        Value v = ScriptableObject.CreateInstance<Value>();
        v.valueMin = v.valueMax = value;
        Item item = ScriptableObject.CreateInstance<Item>();
        item.name = name;
        item.itemName = itemName;
        item.itemType = type;
        item.value = v;
        return item;
    }

    private static GameObject Child(GameObject parent, string name)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    private static MeshRenderer Mesh(GameObject go, string meshName, Texture2D texture, Color color)
    {
        Material mat = new Material(Shader.Find("Standard"));
        mat.mainTexture = texture;
        mat.SetColor("_Color", color);
        go.AddComponent<MeshFilter>().sharedMesh = new UnityEngine.Mesh { name = meshName };
        MeshRenderer r = go.AddComponent<MeshRenderer>();
        r.sharedMaterial = mat;
        return r;
    }

    private static GameObject BuildCart(string name, string itemName, float value)
    {
        GameObject root = GameObject.CreateAsset(name);
        root.AddComponent<PhotonView>();
        root.AddComponent<PhysGrabObject>().massOriginal = 8f;
        root.AddComponent<PhysGrabObjectImpactDetector>().isCart = true;

        Texture2D tex = new Texture2D(64, 64) { name = "cart_albedo" };
        Color32[] px = new Color32[64 * 64];
        for (int i = 0; i < px.Length; i++) px[i] = i / 64 >= 56 ? new Color32(220, 70, 30, 255) : new Color32(120, 120, 120, 255);
        tex.SetPixels32(px);
        tex.Apply();

        PhysGrabCart cart = root.AddComponent<PhysGrabCart>();
        GameObject inCart = Child(root, "In Cart");
        inCart.transform.localPosition = new Vector3(0f, 0.5f, 0f);
        cart.inCart = inCart.transform;
        cart.cartMesh = Mesh(Child(root, "Cart Mesh"), "cart", tex, Color.white);
        cart.grabMesh = new[] { Mesh(Child(root, "Handle"), "handle", null, Color.black) };
        GameObject screen = Child(root, "Value Screen");
        cart.valueScreen = screen.AddComponent<CartValueScreen>();
        cart.valueScreen.displayText = Child(screen, "Display Text").AddComponent<TextMeshProUGUI>();
        Mesh(Child(screen, "Screen Background"), "screen plane", null, new Color(0.2f, 0.3f, 0.6f));

        root.AddComponent<ItemAttributes>().item = NewItem(name, itemName, SemiFunc.itemType.cart, value);
        return root;
    }

    private static GameObject BuildHealthPack()
    {
        GameObject root = GameObject.CreateAsset("Item Health Pack Small");
        root.AddComponent<PhotonView>();
        root.AddComponent<PhysGrabObject>();
        root.AddComponent<ItemToggle>();
        root.AddComponent<ItemHealthPack>().healAmount = 25;
        root.AddComponent<ItemAttributes>().item = NewItem("Item Health Pack Small", "Small Health Pack (25)", SemiFunc.itemType.healthPack, 2000f);
        return root;
    }
}
