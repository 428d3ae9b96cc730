// Stand-in for the game's items (global namespace): Item and its instance data, item slots and the
// local Player's inventory, the item database, and the item actions that run when an item is used
// (each RunAction does its plain effect); a thrown item flies and lands on the flat ground. Item data
// (which items exist) is in GameData.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;
using Zorro.Core.Serizalization;

public enum ItemState { Ground, Held, InBackpack }

public enum DataEntryKey { ItemUses, CookedAmount, Fuel, FlareActive, BackpackData, UseRemainingPercentage }

public abstract class DataEntryValue { }
public class FloatItemData : DataEntryValue { public float Value; }
public class IntItemData : DataEntryValue { public int Value; }
public class BoolItemData : DataEntryValue { public bool Value; }
public class OptionableIntItemData : DataEntryValue { public bool HasData; public int Value; }
public class BackpackData : DataEntryValue { public ItemSlot[] itemSlots = Enumerable.Range(0, 4).Select(i => new ItemSlot((byte)i, null)).ToArray(); }

public class ItemInstanceData
{
    public Guid guid;
    public Dictionary<DataEntryKey, DataEntryValue> data = new Dictionary<DataEntryKey, DataEntryValue>();
    public ItemInstanceData(Guid guid) { this.guid = guid; }

    public bool TryGetDataEntry<T>(DataEntryKey key, out T value) where T : DataEntryValue
    {
        value = data.TryGetValue(key, out var v) ? v as T : null;
        return value != null;
    }

    public T RegisterNewEntry<T>(DataEntryKey key) where T : DataEntryValue, new()
    {
        var v = new T();
        data[key] = v;
        return v;
    }
}

public static class ItemInstanceDataHandler
{
    private static readonly Dictionary<Guid, ItemInstanceData> all = new Dictionary<Guid, ItemInstanceData>();
    public static void AddInstanceData(ItemInstanceData data) { if (data != null) all[data.guid] = data; }
    public static bool TryGetInstanceData(Guid guid, out ItemInstanceData data) => all.TryGetValue(guid, out data);
}

public class ItemUIData
{
    public string itemName = "";
    public Texture2D icon;
    public bool canPocket = true, canBackpack = true, canDrop = true;
    public Texture2D GetIcon() => icon;
}

public class Item : MonoBehaviourPun
{
    [Flags] public enum ItemTags { None = 0, Food = 1, Amulet = 512 }

    public static List<Item> ALL_ACTIVE_ITEMS = new List<Item>();

    public ushort itemID;
    public ItemState itemState = ItemState.Ground;
    public ItemTags itemTags;
    public int totalUses = -1;
    public int CarryWeight = 1;
    public float usingTimePrimary = 1f;
    public ItemUIData UIData = new ItemUIData();
    public ItemInstanceData data;
    public Character holderCharacter, trueHolderCharacter, lastThrownCharacter;
    public Action OnConsumed, OnPrimaryFinishedCast;
    public bool consuming, gliderHold;
    public float progress, lastFinishedCast;

    public Vector3 Center() => transform.position;

    private void Awake() => ALL_ACTIVE_ITEMS.Add(this);
    private void OnDestroy() => ALL_ACTIVE_ITEMS.Remove(this);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        if (data == null) { data = new ItemInstanceData(Guid.NewGuid()); ItemInstanceDataHandler.AddInstanceData(data); }
        if (totalUses > 0)
        {
            var uses = GetData<OptionableIntItemData>(DataEntryKey.ItemUses);
            if (!uses.HasData) { uses.HasData = true; uses.Value = totalUses; }
        }
    }

    public T GetData<T>(DataEntryKey key) where T : DataEntryValue, new() => GetData(key, () => new T());
    public T GetData<T>(DataEntryKey key, Func<T> create) where T : DataEntryValue, new()
    {
        if (data == null) { data = new ItemInstanceData(Guid.NewGuid()); ItemInstanceDataHandler.AddInstanceData(data); }
        if (data.TryGetDataEntry(key, out T v)) return v;
        v = create != null ? create() : new T();
        data.data[key] = v;
        return v;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetName() => UIData.itemName;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetItemName(ItemInstanceData data = null) => GetName();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanUsePrimary() => !consuming;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanUseSecondary() => !consuming;

    /// <summary>Picked up from the ground by a scout.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact(Character interactor)
    {
        if (interactor == null || interactor.player == null || itemState != ItemState.Ground) return;
        if (interactor.player.AddItem(itemID, data, out _)) PhotonNetwork.Destroy(gameObject);
    }

    /// <summary>Using the item: its actions run, then it is used up if it is a consumable.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FinishCastPrimary()
    {
        if (!CanUsePrimary()) return;
        lastFinishedCast = Time.time;
        foreach (var a in GetComponents<ItemActionBase>()) if (a.OnCastFinished) a.RunAction();
        // A parasol opens or closes; a constructable item is set up where it is used.
        if (TryGetComponent<Parasol>(out var parasol)) parasol.isOpen = !parasol.isOpen;
        GetComponent<Constructable>()?.FinishConstruction();
        OnPrimaryFinishedCast?.Invoke();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FinishCastSecondary()
    {
        if (!CanUseSecondary()) return;
        foreach (var a in GetComponents<ItemActionBase>()) if (a.OnSecondaryCast) a.RunAction();
    }

    public void SetUseRemainingPercentage(float percentage) => GetData<FloatItemData>(DataEntryKey.UseRemainingPercentage).Value = percentage;

    public bool TryGetFeeder(out Character feeder)
    {
        feeder = holderCharacter;
        return feeder != null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator ConsumeDelayed(bool ignoreActions = false)
    {
        consuming = true;
        if (!ignoreActions) OnConsumed?.Invoke();
        yield return null;
        var holder = holderCharacter;
        if (holder != null)
        {
            GlobalEvents.TriggerItemConsumed(this, holder);
            holder.data.lastConsumedItem = Time.time;
            holder.player?.EmptySlot(holder.refs.items.currentSelectedSlot);
            holder.refs.items.EquipSlot(Optionable<byte>.None);
        }
        PhotonNetwork.Destroy(gameObject);
    }

    [PunRPC]
    public void SetItemInstanceDataRPC(ItemInstanceData instanceData)
    {
        data = instanceData;
        ItemInstanceDataHandler.AddInstanceData(instanceData);
    }

    [PunRPC]
    public void SetKinematicRPC(bool value, Vector3 position, Quaternion rotation)
    {
        transform.position = position;
        transform.rotation = rotation;
        var rb = GetComponent<Rigidbody>();
        if (rb != null) rb.isKinematic = value;
    }

    /// <summary>Thrown by the scout holding it: it leaves their hand and pocket and flies.</summary>
    public void Throw(Character thrower, Vector3 velocity)
    {
        lastThrownCharacter = thrower;
        itemState = ItemState.Ground;
        holderCharacter = null;
        if (thrower != null && thrower.data.currentItem == this)
        {
            // Let go of first, so emptying the hand does not destroy the item in flight.
            thrower.data.currentItem = null;
            thrower.player?.EmptySlot(thrower.refs.items.currentSelectedSlot);
            thrower.refs.items.EquipSlot(Optionable<byte>.None);
        }
        var rb = GetComponent<Rigidbody>();
        if (rb != null) rb.velocity = velocity;
        GlobalEvents.TriggerItemThrown(this);
    }

    /// <summary>A moving item on the ground falls over the flat world and comes to rest on it; a breakable one breaks there.</summary>
    private void FixedUpdate()
    {
        var rb = GetComponent<Rigidbody>();
        if (itemState != ItemState.Ground || rb == null || rb.isKinematic || rb.velocity == Vector3.zero) return;
        rb.velocity += Physics.gravity * Time.fixedDeltaTime;
        var pos = transform.position + rb.velocity * Time.fixedDeltaTime;
        // In this stub the ground is always the flat plane y = 0: a step that would end at or
        // below it sets the item down at y = 0, stops it and breaks it if it has a Breakable. The
        // game's items land on its real terrain instead.
        if (pos.y > 0f) { transform.position = pos; return; }
        transform.position = new Vector3(pos.x, 0f, pos.z);
        rb.velocity = Vector3.zero;
        GetComponent<Breakable>()?.Break();
    }
}

public class ItemSlot
{
    public byte itemSlotID;
    public Item prefab;
    public ItemInstanceData data;
    public Player player;

    public ItemSlot(byte slotID) { itemSlotID = slotID; }
    public ItemSlot(byte slotID, Player player) { itemSlotID = slotID; this.player = player; }

    public bool IsEmpty() => prefab == null;
    public string GetPrefabName() => prefab != null ? prefab.gameObject.name : "";
    public void EmptyOut() { prefab = null; data = null; }
    public void SetItem(Item item, ItemInstanceData instanceData) { prefab = item; data = instanceData; }
    public override string ToString() => $"Slot {itemSlotID}: {(prefab != null ? prefab.name : "empty")}";
}

public class BackpackSlot : ItemSlot
{
    public enum BackpackType { Backpack, Fannypack }
    public BackpackType backpackType;
    public BackpackSlot(byte slotID) : base(slotID) { }
}

public class InventorySyncData : IBinarySerializable
{
    public ItemSlot[] slots;
    public BackpackSlot backpackSlot;
    public ItemSlot tempFullSlot;
    public InventorySyncData() { }
    public InventorySyncData(ItemSlot[] slots, BackpackSlot backpackSlot, ItemSlot tempFullSlot)
    {
        this.slots = slots; this.backpackSlot = backpackSlot; this.tempFullSlot = tempFullSlot;
    }

    public void Serialize(BinarySerializer s)
    {
        s.WriteInt(slots.Length);
        foreach (var slot in slots) Write(s, slot);
        Write(s, backpackSlot);
        Write(s, tempFullSlot);
    }

    private static void Write(BinarySerializer s, ItemSlot slot)
    {
        s.WriteByte(slot?.itemSlotID ?? 0);
        s.WriteUshort(slot != null && !slot.IsEmpty() ? slot.prefab.itemID : ushort.MaxValue);
        s.WriteGuid(slot?.data?.guid ?? Guid.Empty);
    }

    public void Deserialize(BinaryDeserializer d)
    {
        int n = d.ReadInt();
        slots = new ItemSlot[n];
        for (int i = 0; i < n; i++) slots[i] = Read(d, new ItemSlot(0));
        backpackSlot = (BackpackSlot)Read(d, new BackpackSlot(3));
        tempFullSlot = Read(d, new ItemSlot(250));
    }

    private static ItemSlot Read(BinaryDeserializer d, ItemSlot slot)
    {
        slot.itemSlotID = d.ReadByte();
        ushort id = d.ReadUShort();
        var guid = d.ReadGuid();
        if (id != ushort.MaxValue && ItemDatabase.TryGetItem(id, out var prefab))
        {
            slot.prefab = prefab;
            slot.data = ItemInstanceDataHandler.TryGetInstanceData(guid, out var data) ? data : new ItemInstanceData(guid);
        }
        return slot;
    }
}

/// <summary>The local scout's inventory: three pockets, the back slot and the temporary slot.</summary>
public class Player : MonoBehaviourPun
{
    public static Player localPlayer;
    public ItemSlot[] itemSlots = { new ItemSlot(0), new ItemSlot(1), new ItemSlot(2) };
    public BackpackSlot backpackSlot = new BackpackSlot(3);
    public ItemSlot tempFullSlot = new ItemSlot(250);
    public Character character;
    public Action<ItemSlot[]> itemsChangedAction;

    private void Awake()
    {
        foreach (var s in itemSlots.Append(backpackSlot).Append(tempFullSlot)) s.player = this;
        PlayerHandler.Register(this);
    }

    private void OnDestroy()
    {
        PlayerHandler.Unregister(this);
        if (localPlayer == this) localPlayer = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemSlot GetItemSlot(byte slotID)
    {
        if (slotID == 3) return backpackSlot;
        if (slotID == 250) return tempFullSlot;
        return itemSlots.FirstOrDefault(s => s.itemSlotID == slotID);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HasEmptySlot(ushort itemID)
    {
        if (ItemDatabase.TryGetItem(itemID, out var prefab) && prefab is Backpack) return backpackSlot.IsEmpty();
        return itemSlots.Any(s => s.IsEmpty());
    }

    /// <summary>Fills the first empty pocket (or the back slot for a pack).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ushort itemID, ItemInstanceData instanceData, out ItemSlot slot)
    {
        slot = null;
        if (!ItemDatabase.TryGetItem(itemID, out var prefab)) return false;
        if (instanceData == null) { instanceData = new ItemInstanceData(Guid.NewGuid()); ItemInstanceDataHandler.AddInstanceData(instanceData); }
        if (prefab is Backpack pack)
        {
            if (!backpackSlot.IsEmpty()) return false;
            backpackSlot.SetItem(prefab, instanceData);
            backpackSlot.backpackType = pack.backpackType;
            slot = backpackSlot;
        }
        else
        {
            slot = itemSlots.FirstOrDefault(s => s.IsEmpty());
            if (slot == null) return false;
            slot.SetItem(prefab, instanceData);
        }
        itemsChangedAction?.Invoke(itemSlots);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EmptySlot(Optionable<byte> slot, bool fromRPC = false)
    {
        if (slot.IsNone) return;
        GetItemSlot(slot.Value)?.EmptyOut();
        itemsChangedAction?.Invoke(itemSlots);
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SyncInventoryRPC(byte[] data, bool forceSync)
    {
        var sync = IBinarySerializable.GetFromManagedArray<InventorySyncData>(data);
        // This stub copies only the pocket slots from the synced data and ignores forceSync. The
        // back slot and the temporary slot it reads are not applied here, whereas the game also
        // keeps a scout's worn pack in step across clients.
        for (int i = 0; i < Math.Min(sync.slots.Length, itemSlots.Length); i++)
        {
            itemSlots[i].prefab = sync.slots[i].prefab;
            itemSlots[i].data = sync.slots[i].data;
        }
        itemsChangedAction?.Invoke(itemSlots);
    }
}

public static class PlayerHandler
{
    private static readonly List<Player> players = new List<Player>();
    internal static void Register(Player p) { if (!players.Contains(p)) players.Add(p); }
    internal static void Unregister(Player p) => players.Remove(p);
    public static IEnumerable<Player> GetAllPlayers() => players.Where(p => p != null).ToList();
    public static bool TryGetPlayer(int actorNumber, out Player player)
    {
        player = players.FirstOrDefault(p => p != null && p.photonView != null && p.photonView.OwnerActorNr == actorNumber);
        return player != null;
    }
}

public class ItemDatabase : SingletonAsset<ItemDatabase>
{
    public Dictionary<ushort, Item> itemLookup = new Dictionary<ushort, Item>();

    public static bool TryGetItem(ushort itemID, out Item item)
    {
        item = null;
        var db = SingletonAsset<ItemDatabase>.Instance;
        return db != null && db.itemLookup.TryGetValue(itemID, out item);
    }

    /// <summary>Spawns the item on the ground at a point, as the host does.</summary>
    public static void Add(Item item, Vector3 position)
    {
        if (item == null) return;
        PhotonNetwork.InstantiateItemRoom(item.gameObject.name, position, Quaternion.identity);
    }
}

// ----- item actions --------------------------------------------------------------------------

public abstract class ItemActionBase : MonoBehaviour
{
    public bool OnCastFinished = true, OnSecondaryCast, OnConsumed;
    private Item cached;
    public Item item => cached != null ? cached : (cached = GetComponent<Item>());
    public Character character => item != null ? item.holderCharacter : null;
    public virtual void RunAction() { }
}

public abstract class ItemAction : ItemActionBase { }

public class Action_ModifyStatus : ItemAction
{
    public CharacterAfflictions.STATUSTYPE statusType;
    public float changeAmount;
    public bool ifSkeleton;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void RunAction()
    {
        var c = character;
        if (c == null || (ifSkeleton && !c.data.isSkeleton)) return;
        if (changeAmount < 0f) c.refs.afflictions.SubtractStatus(statusType, -changeAmount);
        else c.refs.afflictions.AddStatus(statusType, changeAmount);
    }
}

public class Action_RestoreHunger : ItemAction
{
    public float restorationAmount;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void RunAction() => character?.refs.afflictions.SubtractStatus(CharacterAfflictions.STATUSTYPE.Hunger, restorationAmount);
}

public class Action_GiveExtraStamina : ItemAction
{
    public float amount;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void RunAction() => character?.AddExtraStamina(amount);
}

public class Action_ApplyInfiniteStamina : ItemAction
{
    public float buffTime = 5f, drowsyAmount;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void RunAction() => character?.refs.afflictions.AddAffliction(new Peak.Afflictions.Affliction_InfiniteStamina(buffTime));
}

public class Action_ApplyAffliction : ItemAction
{
    public Peak.Afflictions.Affliction affliction;
    public Peak.Afflictions.Affliction[] extraAfflictions = Array.Empty<Peak.Afflictions.Affliction>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void RunAction()
    {
        var c = character;
        if (c == null) return;
        if (affliction != null) c.refs.afflictions.AddAffliction(Copy(affliction));
        foreach (var extra in extraAfflictions ?? Array.Empty<Peak.Afflictions.Affliction>())
            if (extra != null) c.refs.afflictions.AddAffliction(Copy(extra));
    }

    private static Peak.Afflictions.Affliction Copy(Peak.Afflictions.Affliction a) =>
        (Peak.Afflictions.Affliction)typeof(object).GetMethod("MemberwiseClone", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(a, null);
}

public class Action_ReduceUses : ItemAction
{
    public bool consumeOnFullyUsed;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void RunAction()
    {
        ReduceUsesRPC();
        var uses = item.GetData<OptionableIntItemData>(DataEntryKey.ItemUses);
        if (uses.HasData && uses.Value == 0 && consumeOnFullyUsed) item.StartCoroutine(item.ConsumeDelayed(false));
    }

    /// <summary>Takes one use, on every client; the item's own use consumes it when none are left.</summary>
    [PunRPC]
    public void ReduceUsesRPC()
    {
        var uses = item.GetData<OptionableIntItemData>(DataEntryKey.ItemUses);
        if (!uses.HasData) return;
        uses.Value = Mathf.Max(0, uses.Value - 1);
        if (item.totalUses > 0) item.SetUseRemainingPercentage((float)uses.Value / item.totalUses);
    }
}

public class Action_Consume : ItemAction
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void RunAction() => item.StartCoroutine(item.ConsumeDelayed(false));
}

public class Action_ClearAllStatus : ItemAction
{
    public bool excludeCurse = true;
    public override void RunAction() => character?.refs.afflictions.ClearAllStatus(excludeCurse);
}

public class Action_LightLantern : ItemAction
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void RunAction() { var l = GetComponent<Lantern>(); if (l != null) l.lit = !l.lit; }
}

public class Action_Balloon : ItemAction
{
    public Balloon balloon;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void RunAction()
    {
        var c = character;
        if (c == null) return;
        var mats = c.refs.balloons.balloonColors;
        c.refs.balloons.TieNewBalloon(mats != null && mats.Length > 0 ? 0 : -1);
    }
}

public class Action_RandomMushroomEffect : ItemAction { }
public class Action_LaunchPlayer : ItemAction { }
public class Action_ApplySuperJump : ItemAction { }
public class Action_MoraleBoost : ItemAction { }
public class Action_InflictPoison : ItemAction { }
public class Action_ConsumeAndSpawn : ItemAction { }
public class Action_WarpToRandomPlayer : ItemAction { }
/// <summary>Takes the whole squad to a section of the map (the Scout's Honor: the Void).</summary>
public class Action_WarpToBiome : ItemAction
{
    public Segment segment;

    public override void RunAction()
    {
        var map = MapHandler.Instance;
        if (map == null || (int)segment >= map.segments.Length) return;
        map.GoToSegment(segment);
        var spawn = map.segments[(int)segment].reconnectSpawnPos;
        foreach (var c in Character.AllCharacters.Where(c => c != null && !c.isBot && !c.data.dead).ToList())
            c.WarpPlayerRPC(spawn.position, true);
    }
}
public class Action_WarpRandomly : ItemAction { }
public class Action_AddOrRemoveThorns : ItemAction
{
    public int thornCount;
    // A negative count pulls that many thorns out.
    public override void RunAction() { for (int k = thornCount; k < 0; k++) character?.refs.afflictions.RemoveRandomThornLinq(0); }
}
public class Action_ConstructableScoutCannonScroll : ItemAction { }
public class Actions_Binoculars : ItemAction { }

namespace Peak
{
    public class Action_RaycastSpawnSomething : ItemAction { public float maxDistance = 30f; }
    public class Action_Antizooka : ItemAction { }
    public class Action_HealingGem : ItemAction
    {
        public Peak.Afflictions.Affliction healingAffliction = new Peak.Afflictions.Affliction_HealAll { totalTime = 5f };
        public Peak.Afflictions.Affliction invincibilityAffliction = new Peak.Afflictions.Affliction_Invincibility { totalTime = 3f };
    }
    public class Action_CloneSelectedItem : ItemAction { }
    public class Action_SuperJumpAmulet : ItemAction { public Peak.Afflictions.Affliction affliction; }
    public class ScoutsHonor : MonoBehaviour { }
    public class GloomSafeZone : MonoBehaviour { public float statusProtectionRadius = 5f, visualRadius = 5f; }
}
