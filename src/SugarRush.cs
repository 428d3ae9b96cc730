using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;

namespace PeakRoguelike;

/// <summary>
/// Sugar Rush: marked drinks are remembered by item instance guid, and the marks are shared through
/// the room's custom properties so other clients know them too. Drinking a marked one gives infinite
/// stamina and invincibility for a while, keeps the backpack's fuel topped up, and ends in a crash:
/// all status cleared, then a little poison.
/// </summary>
internal class SugarRush : MonoBehaviour
{
    private const string RoomKey = "prl.sr";
    /// <summary>
    /// Marks are only ever added. Nothing shown removes one.
    /// </summary>
    private static readonly HashSet<System.Guid> marked = [];
    /// <summary>
    /// A value of 0 means no grant is expected.
    /// </summary>
    private static float expectUntil;
    private static HashSet<System.Guid> expectBefore = [];
    private static SugarRush instance;
    private float endsAt;

    public static bool Active => instance != null;

    /// <summary>Whether this particular drink is marked (never from a name).</summary>
    public static bool IsMarked(Item item) => item != null && IsMarked(item.data) && Trees.Classify(item) == TreeId.SportsDrink;

    /// <summary>Whether this instance's guid is marked.</summary>
    public static bool IsMarked(ItemInstanceData data) => data != null && marked.Count > 0 && marked.Contains(data.guid);

    /// <summary>For the next eight seconds, the first new drink in the pockets gets marked.</summary>
    public static void ExpectGrant()
    {
        // Drinks already carried are excluded, so only one that arrives within 8 s can be marked.
        expectUntil = Time.time + 8f;
        // Snapshot the drinks already carried.
        expectBefore = PocketDrinks().ToHashSet();
    }

    private static IEnumerable<System.Guid> PocketDrinks()
    {
        Player me = Player.localPlayer;
        // With no local player the sequence is empty.
        if (me == null) yield break;
        foreach (ItemSlot s in me.itemSlots)
            if (s != null && !s.IsEmpty() && s.prefab != null && s.data != null && Trees.Classify(s.prefab) == TreeId.SportsDrink) yield return s.data.guid;
    }

    /// <summary>
    /// Marks the first drink that shows up in the pockets while a grant is expected.
    /// </summary>
    internal static void PollExpected()
    {
        if (expectUntil <= 0f) return;
        // An expired window is closed without marking anything.
        if (Time.time > expectUntil) { expectUntil = 0f; return; }
        // The first new, unmarked drink is marked and the window closes, so one grant marks at
        // most one drink.
        foreach (System.Guid g in PocketDrinks())
            if (!expectBefore.Contains(g) && !marked.Contains(g)) { Mark(g); expectUntil = 0f; return; }
    }

    internal static void Mark(System.Guid g)
    {
        // The local set is updated even outside a room.
        marked.Add(g);
        if (!PhotonNetwork.InRoom) return;
        try
        {
            // The whole set is written each time, so the room property always lists every local
            // mark. "N" gives 32 hex digits without hyphens, which matches TryParseExact in
            // LoadFromRoom.
            string csv = string.Join(",", marked.Select(x => x.ToString("N")));
            PhotonNetwork.CurrentRoom.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { [RoomKey] = csv });
        }
        catch (System.Exception e) { Plugin.Log.LogWarning($"Couldn't share the sugar-rush mark: {e.Message}"); }
    }

    internal static void LoadFromRoom()
    {
        if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null) return;
        // Room marks are merged into the local set and none are dropped. Parts that fail to parse
        // are skipped.
        if (PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(RoomKey, out object v) && v is string csv)
            foreach (string part in csv.Split(','))
                if (System.Guid.TryParseExact(part, "N", out System.Guid g)) marked.Add(g);
    }

    public static void Begin(Character me)
    {
        float dur = ModConfig.SugarRushSeconds.Value;
        Relics.GiveInfiniteStamina(me, dur);
        me.refs.afflictions.AddAffliction(new Peak.Afflictions.Affliction_Invincibility { totalTime = dur, isFromMilk = true });
        // A second drink during a rush reuses the running instance. Stamina and invincibility are
        // added again.
        if (instance == null)
        {
            // Not a child of the character, and kept across scene loads.
            var go = new GameObject("PEAK Roguelike - Sugar Rush");
            DontDestroyOnLoad(go);
            instance = go.AddComponent<SugarRush>();
        }
        // The end time restarts from now. With 30 s configured, drinking at 10 s in ends 30 s
        // later.
        instance.endsAt = Time.time + dur;
        Hud.Banner("", "SUGAR RUSH", new Color(1f, 0.6f, 0.9f));
    }

    private void Update()
    {
        var chr = Character.localCharacter;
        // With no local character the rush stops without the crash.
        if (chr == null) { Destroy(gameObject); return; }
        ItemInstanceData bag = chr.player?.backpackSlot?.data;
        // The backpack's fuel is held at 100 or more every frame, including the frame the rush
        // ends.
        if (bag != null && bag.TryGetDataEntry(DataEntryKey.Fuel, out FloatItemData f)) f.Value = Mathf.Max(f.Value, 100f);
        if (Time.time < endsAt) return;
        // The rush ends: wash off all status effects, then crash on top of a clean slate.
        CharacterAfflictions a = chr.refs.afflictions;
        // The clear runs first so the poison added next is not wiped.
        a.ClearAllStatus(true, true);
        Hud.Toast("Sugar crash...", new Color(.85f, .75f, 1f));
        a.AddStatus(CharacterAfflictions.STATUSTYPE.Poison, 1f, false, true, true);
        Destroy(gameObject);
    }

    private void OnDestroy()
    {
        // The static is cleared only if it still points at this instance.
        if (instance == this) instance = null;
    }
}
