// Stand-in for the game's world (global namespace): the map and its segments and biomes, day and
// night, campfires that light (a lit one saves the run), crates (luggage) that open and spawn from
// their loot pool, the revive statue, amulet statues, fog, and the game's small helpers and services.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

/// <summary>
/// Keeps the map's segments and which one the squad is on, a clock that turns the earth and sets
/// the sky colours, campfires, and crates that spawn items drawn from loot pools. Lighting a
/// campfire calls Quicksave.SaveNow, which reads RunManager's run id, and moves
/// MapHandler.currentSegment forward past that fire's segment. Opening a crate runs from
/// Interact_CastFinished through an RPC to SpawnItems, which only the master client carries out,
/// with items weighted by LootData.GetRandomItems. Most services are reached through static
/// instance fields that Awake sets, so they exist only after their objects have woken.
/// </summary>
public enum Segment : byte { Beach, Tropics, Alpine, Caldera, TheKiln, Peak, TheVoid }

public class Biome : MonoBehaviour
{
    public enum BiomeType { Shore, Tropics, Alpine, Volcano, Caldera, KilnIntro, Mesa, Roots, Gloom }
    public BiomeType biomeType;
}

[Serializable]
public class MapSegment
{
    public Biome.BiomeType biome;
    public GameObject segmentParent;
    public GameObject segmentCampfire;
    public Transform reconnectSpawnPos;
}

public class MapHandler : Singleton<MapHandler>
{
    public MapSegment[] segments = Array.Empty<MapSegment>();
    public int currentSegment;

    public static bool Exists => Instance != null;
    public static Segment CurrentSegmentNumber => Exists ? (Segment)(byte)Instance.currentSegment : Segment.Beach;
    public static MapSegment CurrentMapSegment => Instance.segments[Mathf.Clamp(Instance.currentSegment, 0, Instance.segments.Length - 1)];
    public Biome.BiomeType GetCurrentBiome() => segments.Length == 0 ? Biome.BiomeType.Shore : CurrentMapSegment.biome;
    public bool BiomeIsPresent(Biome.BiomeType biome) => segments.Any(s => s.biome == biome);

    /// <summary>The squad moves on to the next segment (lighting the campfire at its top).</summary>
    public void GoToSegment(Segment segment)
    {
        currentSegment = Mathf.Clamp((int)segment, 0, Math.Max(0, segments.Length - 1));
    }
}

public class MountainProgressHandler : Singleton<MountainProgressHandler>
{
    public float peakRadius = 20f;
    private bool summited;

    /// <summary>A scout who reaches the peak ends the run as a win, on the results screen.</summary>
    private void Update()
    {
        if (summited || !Character.AllCharacters.Any(c => !c.isBot && !c.data.dead && IsAtPeak(c.Center))) return;
        summited = true;
        EndScreen.Show(won: true);
    }

    public bool IsAtPeak(Vector3 position)
    {
        var peak = FindFirstObjectByType<PeakSequence>();
        return peak != null && Vector3.Distance(peak.transform.position, position) < peakRadius;
    }
}

public class PeakSequence : MonoBehaviour { }

public class DayNightManager : MonoBehaviourPun
{
    public static DayNightManager instance;
    public float timeOfDay = 9f, dayStart = 6f, dayEnd = 18f, dayLengthInMinutes = 20f, dayNightRatio = 1f, rotDir = 1f;
    public int dayCount = 1;
    public float isDay = 1f;
    public Light sun, moon;
    public Transform earth;
    public Vector3 highNoonRotation = new Vector3(90f, 0f, 0f);
    public AnimationCurve angleOffsetZ = AnimationCurve.Linear(0f, 0f, 1f, 0f);
    public UnityEngine.Rendering.LensFlareComponentSRP lensFlare;
    public float specialDaySunBlend, specialDaySkyBlend;
    public Color specialSunColor = Color.white, specialTopColor = Color.white, specialMidColor = Color.white, specialBottomColor = Color.white;

    private void Awake()
    {
        instance = this;
        // The level's own ambient light.
        Shader.SetGlobalFloat("_AmbienceStrength", 1f);
    }
    private void OnDestroy() { if (instance == this) instance = null; }

    public string TimeOfDayString()
    {
        int h = Mathf.FloorToInt(timeOfDay), m = Mathf.FloorToInt((timeOfDay - h) * 60f);
        return $"{h:00}:{m:00}";
    }

    public void setTimeOfDay(float time) => timeOfDay = Mathf.Repeat(time, 24f);

    [PunRPC]
    public void RPCA_SyncTime(int day, float time)
    {
        dayCount = day;
        setTimeOfDay(time);
    }

    private void Update()
    {
        float hoursPerSecond = 24f / Mathf.Max(0.01f, dayLengthInMinutes * 60f);
        timeOfDay += Time.deltaTime * hoursPerSecond;
        if (timeOfDay >= 24f) { timeOfDay -= 24f; dayCount++; }
        UpdateCycle();
    }

    /// <summary>Day or night: the earth turns with the hour, carrying the sun and the moon (each at a
    /// fixed local rotation under it), and the sky takes the hour's colours.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCycle()
    {
        bool day = timeOfDay >= dayStart && timeOfDay < dayEnd;
        isDay = day ? 1f : 0f;
        // The day's arc runs from dayStart (sun on the horizon) through noon to dayEnd; the night's
        // hours run it back, dayNightRatio times as fast, so the moon crosses the sky by night.
        float t = timeOfDay / 24f, start = dayStart / 24f, end = dayEnd / 24f;
        if (t > end) t = end - (t - end) * dayNightRatio;
        else if (t < start) t = start + (start - t) * dayNightRatio;
        if (earth != null)
            earth.rotation = Quaternion.Euler(highNoonRotation + new Vector3(0f, 0f, angleOffsetZ.Evaluate(timeOfDay / 24f))) *
                             Quaternion.Euler((t * rotDir - 0.5f) * 360f, 0f, 0f);
        if (sun != null)
        {
            sun.enabled = day;
            sun.intensity = day ? 1f : 0f;
            sun.color = Color.Lerp(Color.white, specialSunColor, specialDaySunBlend);
        }
        if (moon != null)
        {
            moon.enabled = !day;
            moon.intensity = day ? 0f : 0.4f;
        }
        Shader.SetGlobalColor("SkyTopColor", Color.Lerp(day ? DayTop : NightTop, specialTopColor, specialDaySkyBlend));
        Shader.SetGlobalColor("SkyMidColor", Color.Lerp(day ? DayMid : NightMid, specialMidColor, specialDaySkyBlend));
        Shader.SetGlobalColor("SkyBottomColor", Color.Lerp(day ? DayBottom : NightBottom, specialBottomColor, specialDaySkyBlend));
    }

    private static readonly Color DayTop = new Color(0.25f, 0.45f, 0.85f), DayMid = new Color(0.55f, 0.7f, 0.9f),
        DayBottom = new Color(0.8f, 0.85f, 0.9f), NightTop = new Color(0.02f, 0.03f, 0.08f),
        NightMid = new Color(0.05f, 0.06f, 0.12f), NightBottom = new Color(0.08f, 0.08f, 0.14f);
}

public class Campfire : MonoBehaviourPun
{
    public enum FireState { Off, Lit, Spent }
    public FireState state;
    public string nameOverride;
    public float moraleBoostRadius = 9.375f;
    public SFX_Instance[] moraleBoost = Array.Empty<SFX_Instance>();
    public Item currentlyCookingItem;
    public bool Lit => state == FireState.Lit;

    /// <summary>Lit by a scout (every scout gets its morale boost nearby).</summary>
    [PunRPC]
    public void Light_Rpc()
    {
        if (state != FireState.Off) return;
        state = FireState.Lit;
        // A lit campfire saves the run.
        Quicksave.SaveNow();
        var map = MapHandler.Instance;
        if (map != null)
            for (int i = 0; i < map.segments.Length; i++)
                if (map.segments[i].segmentCampfire != null && transform.IsChildOf(map.segments[i].segmentCampfire.transform) && i + 1 < map.segments.Length)
                    map.currentSegment = Mathf.Max(map.currentSegment, i + 1);
    }

    /// <summary>A scout starts the cast at the fire: the food in hand goes over it.</summary>
    public void Interact(Character interactor) => currentlyCookingItem = interactor?.data.currentItem;

    /// <summary>Holding food over the fire cooks it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact_CastFinished(Character interactor)
    {
        if (state == FireState.Off) { photonView.RPC(nameof(Light_Rpc), RpcTarget.All); return; }
        var cooking = currentlyCookingItem;
        var cooker = cooking != null ? cooking.GetComponent<ItemCooking>() : null;
        if (cooker != null) cooker.photonView.RPC("SyncCookingStateRPC", RpcTarget.All, ItemCooking.NetworkedCooking.Cook);
    }
}

[Flags]
public enum SpawnPool
{
    None = 0, BeachItems = 1, JungleItems = 2, TundraItems = 4, CalderaItems = 8,
    LuggageBeach = 1 << 10, LuggageJungle = 1 << 11, LuggageTundra = 1 << 12, LuggageCaldera = 1 << 13, LuggageClimber = 1 << 14,
    RespawnChest = 1 << 20, LuggageMesa = 1 << 24, LuggageRoots = 1 << 26, LuggageAlpine = 1 << 28, LuggageAncient = 1 << 29,
}

public class LootData : MonoBehaviour
{
    public Rarity Rarity = Rarity.Common;
    public SpawnPool spawnLocations;
    public int weight = 10;

    /// <summary>Draws items from a pool, weighted by each item's loot weight.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static List<ushort> GetRandomItems(SpawnPool spawnPool, int count, bool canRepeat = false)
    {
        var pool = new Dictionary<ushort, int>();
        var db = ItemDatabase.Instance;
        if (db != null)
            foreach (var pair in db.itemLookup)
            {
                var loot = pair.Value != null ? pair.Value.GetComponent<LootData>() : null;
                if (loot != null && (loot.spawnLocations & spawnPool) != 0) pool[pair.Key] = loot.weight;
            }
        ValidateSpawnPoolDictionary(pool);
        var result = new List<ushort>();
        for (int n = 0; n < count && pool.Count > 0; n++)
        {
            int total = pool.Values.Sum(), roll = UnityEngine.Random.Range(0, total);
            foreach (var pair in pool)
            {
                roll -= pair.Value;
                if (roll >= 0) continue;
                result.Add(pair.Key);
                if (!canRepeat) pool.Remove(pair.Key);
                break;
            }
        }
        return result;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ValidateSpawnPoolDictionary(Dictionary<ushort, int> spawnPoolDictionary)
    {
        foreach (var key in spawnPoolDictionary.Keys.ToList())
            if (spawnPoolDictionary[key] <= 0) spawnPoolDictionary.Remove(key);
    }
}

public enum Rarity { Common, Uncommon, Rare, Epic, Legendary, Mythic, Ultra }

[Serializable] public class SpawnEntry { public GameObject prefab; }
[Serializable] public class SpawnList { public List<SpawnEntry> items = new List<SpawnEntry>(); }
[Serializable] public class WeightedSpawnSpots { public List<Transform> spawnSpots = new List<Transform>(); }
public class SpawnTracker { public bool HasSpawnHistory; }

public class Spawner : MonoBehaviourPun
{
    public enum SpawnMode { None, Global, SingleItem }
    public enum SpawnPointMode { Default, Weighted }
    public SpawnMode spawnMode = SpawnMode.Global;
    public SpawnPointMode spawnPointMode;
    public SpawnPool spawnPool;
    public List<Transform> spawnSpots = new List<Transform>();
    public List<WeightedSpawnSpots> weightedSpawnSpots = new List<WeightedSpawnSpots>();
    public GameObject spawnedObjectPrefab, fallbackSpawn;
    public SpawnList spawns = new SpawnList();
    private SpawnTracker tracker;

    public List<Transform> GetSpawnSpots() =>
        spawnPointMode == SpawnPointMode.Default ? spawnSpots : weightedSpawnSpots.FirstOrDefault()?.spawnSpots ?? new List<Transform>();

    /// <summary>What this spawner would put out: prefabs drawn from its pool.</summary>
    public List<GameObject> GetObjectsToSpawn(int spawnCount, bool canRepeat)
    {
        if (spawnMode == SpawnMode.SingleItem && spawnedObjectPrefab != null) return Enumerable.Repeat(spawnedObjectPrefab, spawnCount).ToList();
        return LootData.GetRandomItems(spawnPool, spawnCount, canRepeat)
            .Select(id => ItemDatabase.TryGetItem(id, out var item) ? item.gameObject : fallbackSpawn)
            .Where(o => o != null).ToList();
    }

    /// <summary>Spawns one item per spot, as the host.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual List<PhotonView> SpawnItems(List<Transform> spawnSpots)
    {
        var views = new List<PhotonView>();
        if (!PhotonNetwork.IsMasterClient) return views;
        var objects = GetObjectsToSpawn(spawnSpots.Count, true);
        for (int i = 0; i < Math.Min(objects.Count, spawnSpots.Count); i++)
        {
            var go = PhotonNetwork.InstantiateItemRoom(objects[i].name, spawnSpots[i].position, spawnSpots[i].rotation);
            if (go != null) views.Add(go.GetComponent<PhotonView>());
        }
        (tracker ??= new SpawnTracker()).HasSpawnHistory = true;
        return views;
    }

    public bool HasSpawnTracking(out SpawnTracker spawnTracker)
    {
        spawnTracker = tracker;
        return tracker != null;
    }
}

public class Luggage : Spawner
{
    public enum LuggageState { CLOSED = 0, Closed = 0, OPENING = 1, Opened = 2 }
    public static List<Luggage> ALL_LUGGAGE = new List<Luggage>();
    public string displayName = "Luggage";
    public LuggageState state;
    public GameObject activateOnOpen;
    public Animator anim;
    public float openTime = 0.5f;
    /// <summary>A cursed crate (Ancient Luggage) curses whoever opens it.</summary>
    public float curse;
    public bool IsOpen => state != LuggageState.CLOSED;
    public Vector3 Center() => transform.position;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() { if (!ALL_LUGGAGE.Contains(this)) ALL_LUGGAGE.Add(this); }
    private void OnDestroy() => ALL_LUGGAGE.Remove(this);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetName() => displayName;

    /// <summary>A scout starts opening the crate (the cast that ends in Interact_CastFinished).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact(Character interactor) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact_CastFinished(Character interactor)
    {
        if (state != LuggageState.CLOSED) return;
        if (curse > 0f && interactor != null) interactor.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Curse, curse);
        photonView.RPC(nameof(OpenLuggageRPC), RpcTarget.All, true);
        GlobalEvents.TriggerLuggageOpened(this, interactor);
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenLuggageRPC(bool spawnItems)
    {
        if (state != LuggageState.CLOSED) return;
        state = LuggageState.OPENING;
        anim?.Play("Luggage_Open");
        ALL_LUGGAGE.Remove(this);
        if (spawnItems && PhotonNetwork.IsMasterClient) SpawnItems(GetSpawnSpots());
        if (activateOnOpen != null) activateOnOpen.SetActive(true);
        state = LuggageState.Opened;
    }
}

public class RespawnChest : Luggage
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override List<PhotonView> SpawnItems(List<Transform> spawnSpots)
    {
        if (Ascents.canReviveDead && Character.PlayerIsDeadOrDown())
            foreach (var c in Character.AllCharacters.Where(c => c.data.dead || c.data.passedOut))
                c.photonView.RPC("RPCA_ReviveAtPosition", RpcTarget.All, transform.position + Vector3.up, true);
        return base.SpawnItems(spawnSpots);
    }
}

public class PropSpawner_AmuletStatues : MonoBehaviour { }

public class FakeItem : MonoBehaviour
{
    public Item realItemPrefab;
    public string itemName = "";

    /// <summary>Picked up off its statue: the scout gets the real item, and the piece is gone from the statue.</summary>
    public void Interact(Character interactor)
    {
        if (realItemPrefab == null || interactor?.player == null || !interactor.player.AddItem(realItemPrefab.itemID, null, out _)) return;
        gameObject.SetActive(false);
    }
}

public class SingleItemSpawner : MonoBehaviour { public GameObject prefab; }

public class FogSphere : MonoBehaviour
{
    public float ENABLE = 1f, currentSize = 500f;
    public Vector3 fogPoint;
}

public class BreakableBridge : MonoBehaviour
{
    public GameObject breakParticles;
    public SFX_Instance[] breakSfx = Array.Empty<SFX_Instance>();
    public float climbingScreenShake = 1f, startShakeAmount = 1f, startShakeDistance = 20f;
}

public class Breakable : MonoBehaviourPun
{
    public bool alreadyBroke;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Break()
    {
        if (alreadyBroke) return;
        alreadyBroke = true;
        PhotonNetwork.Destroy(gameObject);
    }
}

public class ClimbModifierSurface : MonoBehaviour
{
    public bool applyStatus, applyPetrify;
    public CharacterAfflictions.STATUSTYPE statusType;
}

public class CollisionModifier : MonoBehaviour
{
    public bool applyEffects, applyPetrify;
    public CharacterAfflictions.STATUSTYPE statusType;
}

public class TrackNetworkedObject : MonoBehaviour { }

public class Animator : Behaviour
{
    /// <summary>Stand-in's own record: the states this animator was told to play.</summary>
    public readonly List<string> Played = new List<string>();
    /// <summary>
    /// Play only adds the state name to Played in this stub, unlike Unity, where it starts that
    /// state on the animator's controller.
    /// </summary>
    public void Play(string stateName) => Played.Add(stateName);
    /// <summary>
    /// SetBool and SetTrigger do nothing in this stub, unlike Unity, where they set the named
    /// parameter on the controller.
    /// </summary>
    public void SetBool(string name, bool value) { }
    public void SetTrigger(string name) { }
}

/// <summary>
/// connectedBody is a plain field declared on this class here, whereas in Unity it is a property
/// that comes from Joint, and setting it attaches the joint to that Rigidbody.
/// </summary>
public class ConfigurableJoint : Joint { public Rigidbody connectedBody; }

public static class HelperFunctions
{
    public enum LayerType { AllPhysical, TerrainMap, AllPhysicalExceptCharacter }
    public static LayerMask terrainMapMask = LayerMask.GetMask("Terrain", "Map");
    public static LayerMask AllPhysicalExceptCharacter = LayerMask.GetMask("Default", "Terrain", "Map");
    public static LayerMask allPhysical = LayerMask.GetMask("Default", "Terrain", "Map", "Character");

    public static float FlatDistance(Vector3 a, Vector3 b) { a.y = 0f; b.y = 0f; return Vector3.Distance(a, b); }

    public static RaycastHit LineCheck(Vector3 from, Vector3 to, LayerType layerType, float radius = 0f, QueryTriggerInteraction triggerInteraction = QueryTriggerInteraction.Ignore)
    {
        int mask = layerType == LayerType.TerrainMap ? terrainMapMask : allPhysical;
        Physics.Linecast(from, to, out var hit, mask);
        return hit;
    }
}

public class GameUtils : MonoBehaviourPun
{
    public static GameUtils instance;
    public bool m_inAirport;
    private void Awake() => instance = this;

    /// <summary>Spawns an item for a scout and puts it in their hands (or pockets).</summary>
    public void InstantiateAndGrab(Item item, Character character, int cookedAmount = 0)
    {
        if (item == null || character == null) return;
        photonView.RPC(nameof(InstantiateAndGrabRPC), RpcTarget.MasterClient, item.gameObject.name, character.photonView, cookedAmount);
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InstantiateAndGrabRPC(string itemPrefabName, PhotonView characterView, int cookedAmount)
    {
        var character = characterView != null ? characterView.GetComponent<Character>() : null;
        if (character == null) return;
        var go = PhotonNetwork.InstantiateItemRoom(itemPrefabName, character.Center, Quaternion.identity);
        var item = go != null ? go.GetComponent<Item>() : null;
        if (item == null) return;
        if (cookedAmount > 0) item.GetData<IntItemData>(DataEntryKey.CookedAmount).Value = cookedAmount;
        item.Interact(character);
    }
}

public class GamefeelHandler : MonoBehaviour
{
    public static GamefeelHandler instance;
    public float shake;
    private void Awake() => instance = this;
    public void AddPerlinShake(float amount, float duration, float scale) => shake += amount;
    public void AddPerlinShakeProximity(Vector3 position, float amount, float duration, float scale, float range)
    {
        var me = Character.localCharacter;
        if (me != null && Vector3.Distance(me.Center, position) < range) shake += amount;
    }
}

public class RunManager : MonoBehaviour
{
    public static RunManager Instance;
    public Guid RunId = Guid.NewGuid();
    public float runStarted;
    public float TimeSinceRunStarted => Time.time - runStarted;
    private void Awake() { Instance = this; runStarted = Time.time; }
}

public static class Ascents
{
    public static int currentAscent;
    public static bool canReviveDead = true;
}

public class Quicksave : MonoBehaviour
{
    public static string SavedRunId;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SaveNow() => SavedRunId = RunManager.Instance != null ? RunManager.Instance.RunId.ToString() : SavedRunId;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void DestroySaveData() => SavedRunId = null;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void PopulateMapAndPlayerStates() { }
}

public class CharacterSpawner : MonoBehaviourPun
{
    [PunRPC] [MethodImpl(MethodImplOptions.NoInlining)] public void RPC_NewPlayerSpawn() { }
    [PunRPC] [MethodImpl(MethodImplOptions.NoInlining)] public void RPC_ReconnectingPlayerSpawn() { }
    [PunRPC] [MethodImpl(MethodImplOptions.NoInlining)] public void RPC_MiniRunPlayerSpawn() { }
}

public class LoadingScreen : MonoBehaviour { }

public class LoadingScreenHandler : RetrievableResourceSingleton<LoadingScreenHandler>
{
    public static bool loading;
    public LoadingScreen loadingScreenPrefabPlane;
}

/// <summary>Today's level: the levels take turns, one a day.</summary>
public class NextLevelService
{
    public int NextLevelIndexOrFallback =>
        (int)(DateTime.UtcNow.Date - DateTime.UnixEpoch).TotalDays % UnityEngine.SceneManagement.SceneManager.BuildOrder.Count(s => s.StartsWith("Level_"));
}

public static class GameHandler
{
    private static readonly Dictionary<Type, object> services = new Dictionary<Type, object>();
    public static T GetService<T>() where T : class, new()
    {
        if (!services.TryGetValue(typeof(T), out var s)) services[typeof(T)] = s = new T();
        return (T)s;
    }
}

public class Matchmaking
{
    public string LobbyId = "";
    public readonly Dictionary<string, Dictionary<string, string>> lobbies = new Dictionary<string, Dictionary<string, string>>();
    public bool TryGetLobbyData(string lobby, string key, out string value)
    {
        value = null;
        return lobbies.TryGetValue(lobby, out var d) && d.TryGetValue(key, out value);
    }
}

public static class NetCode
{
    public static Matchmaking Matchmaking = new Matchmaking();
}

public static class UIInputHandler
{
    public static GameObject selected;
    public static void SetSelectedObject(GameObject go) => selected = go;
}

public class MainCamera : MonoBehaviour
{
    public static MainCamera instance;
    private void Awake() => instance = this;
}

public class BadgeData : ScriptableObject { public Texture icon; public ACHIEVEMENTTYPE linkedAchievement; }
public class BadgeManager : MonoBehaviour { public BadgeData[] badgeData = Array.Empty<BadgeData>(); }
public enum ACHIEVEMENTTYPE { }

namespace Peak.Network
{
    public static class NetworkingUtilities
    {
        public static bool HasAuthority(Component c)
        {
            var pv = c != null ? c.GetComponentInParent<PhotonView>() : null;
            return pv == null || pv.IsMine;
        }
    }
}
