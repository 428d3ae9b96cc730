/*
 * Turns backpacks and fanny packs into extra inventory pockets that last for the run. One hidden,
 * persistent component polls every half second. It publishes the local pocket count as a Photon
 * player property. On the master client it resizes every player's itemSlots array to the published
 * counts and sends the new inventory to the other clients. It also offers to absorb a worn pack,
 * or drops the absorbed packs when the player dies. The pack counts and declined pack ids are
 * static run state, saved and restored through KitData. Late each frame, it clones HUD boxes to
 * match the observed player's slot count, and HandleKeys extends scrolling and number keys to the
 * extra slots, whose ids skip 3.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Zorro.Core.Serizalization;
using Hashtable = ExitGames.Client.Photon.Hashtable;
using Optionable = Zorro.Core.Optionable<byte>;

namespace PeakRoguelike;

/// <summary>
/// Backpacks (and fanny packs) as extra pockets instead of a single back slot. Strapping one on is a decision, not
/// a pickup: a card asks Strap on / Keep it as a pack. Strapping one on raises the pocket count for the rest of the
/// run; dying drops every absorbed pack where you fall and gives the pockets back.
/// </summary>
internal class Storage : MonoBehaviour
{
    /// <summary>
    /// Set by Install. Static callers reach Publish through it and skip that step when it is null.
    /// </summary>
    static Storage? instance;

    /// <summary>
    /// The last pocket count sent as a player property. A value of -1 makes the next Publish send
    /// even an unchanged count, which Reset and Restore rely on.
    /// </summary>
    int published = -1;
    /// <summary>
    /// Run totals that Pockets is derived from. Absorb increments them and LoseAll zeroes them.
    /// </summary>
    static int backpacks, fannypacks;

    const string PocketsKey = "prl.pk"; // Photon player property: our visible pocket count

    /// <summary>
    /// The game's pocket count, and also how many array indices keep their own index as slot id.
    /// </summary>
    const int Vanilla = 3;
    /// <summary>
    /// A remote player is resized only this many seconds after the host first sees them. For
    /// example, first seen at t=10 means the first resize comes at t≥12.
    /// </summary>
    const float SettleSeconds = 2f;
    /// <summary>
    /// Time.time before which Update does nothing, which throttles the work to twice a second.
    /// </summary>
    float nextScan;
    /// <summary>
    /// Whether the character was dead at the previous scan, so LoseAll fires once on the
    /// alive-to-dead transition rather than on every scan while dead.
    /// </summary>
    bool wasDead;

    // A pack approved from the ground is worn first; the next scan absorbs it without asking again.
    static float approvedUntil;
    /// <summary>
    /// OfferFromGround sets this with a deadline 6 seconds ahead. A worn pack of another type still
    /// gets a card.
    /// </summary>
    static BackpackSlot.BackpackType approvedType;

    /// <summary>
    /// The GUIManager the extra boxes belong to. A different instance makes SyncHud start its lists
    /// over, and an exception in LateUpdate nulls it to force that.
    /// </summary>
    GUIManager? hudFor;
    /// <summary>
    /// The hand slot and pocket 1 resting positions, recorded once per GUIManager. FollowRow shifts
    /// the hand slot by how far pocket 1 has drifted from its rest.
    /// </summary>
    GUIManager? tempFor;
    Vector3 tempRest;
    Vector3 firstRest;
    bool tempKnown;
    /// <summary>
    /// Limits the sprite-name dump in SetKey to once per process.
    /// </summary>
    static bool loggedSprites;

    // The HUD's own three pocket boxes, and the ones added for extra pockets.
    InventoryItemUI[] vanillaBoxes = [];
    /// <summary>
    /// Parallel to extraBoxes and keyLabels: index k of each belongs to pocket Vanilla + k.
    /// </summary>
    readonly List<RectTransform> wrappers = new();
    readonly List<InventoryItemUI> extraBoxes = new();
    readonly List<TMP_Text?> keyLabels = new();

    /// <summary>
    /// Ids of packs the player chose to keep as packs, so they are never offered again. They are
    /// stored in KitData as "N"-format strings.
    /// </summary>
    static readonly HashSet<Guid> declined = [];

    // When the host first saw each remote player, so a fresh joiner is left alone for a moment.
    static readonly Dictionary<int, float> firstSeen = new();

    /// <summary>
    /// Key for extra pocket k is PocketKeys[k]. The eight keys cover pockets 4 to 11, which matches
    /// the cap in Max.
    /// </summary>
    static readonly Key[] PocketKeys =
    {
        Key.Digit5, Key.Digit6, Key.Digit7, Key.Digit8, Key.Digit9, Key.Digit0, Key.Minus, Key.Equals
    };

    /// <summary>
    /// Must run once before anything is polled. DontDestroyOnLoad keeps the object across scene
    /// loads, and the hide flags keep it out of the hierarchy and scene saves.
    /// </summary>
    internal static void Install()
    {
        var go = new GameObject("PEAK Roguelike - Storage");
        DontDestroyOnLoad(go);
        go.hideFlags = HideFlags.HideAndDontSave;
        instance = go.AddComponent<Storage>();
    }

    /// <summary>
    /// Starts a new run at vanilla size. Clearing published makes the next Update send 3 again even
    /// if 3 was the last value sent.
    /// </summary>
    internal static void Reset()
    {
        backpacks = fannypacks = 0;
        declined.Clear();
        if (instance != null)
            instance.published = -1;
    }

    /// <summary>
    /// Appends to k.DeclinedPacks rather than replacing its contents.
    /// </summary>
    internal static void Capture(KitData k)
    {
        k.Backpacks = backpacks;
        k.Fannypacks = fannypacks;
        k.DeclinedPacks.AddRange(declined.Select(g => g.ToString("N")));
    }

    /// <summary>
    /// Negative counts become 0, and strings that are not valid "N" guids are skipped. It publishes
    /// at once instead of waiting for the next poll.
    /// </summary>
    internal static void Restore(KitData k)
    {
        backpacks = Mathf.Max(0, k.Backpacks);
        fannypacks = Mathf.Max(0, k.Fannypacks);
        declined.Clear();
        foreach (string s in k.DeclinedPacks)
        {
            if (Guid.TryParseExact(s, "N", out var g))
                declined.Add(g);
        }

        if (instance != null)
        {
            instance.published = -1;
            instance.Publish();
        }
    }

    /// <summary>
    /// The configured cap clamped to 3..11, where 11 is 3 vanilla pockets plus one per entry in
    /// PocketKeys.
    /// </summary>
    internal static int Max => Mathf.Clamp(ModConfig.MaxPockets.Value, Vanilla, 11);

    /// <summary>
    /// For example, with 2 pockets per backpack, 1 per fanny pack, 2 backpacks and 1 fanny pack: 3
    /// + 4 + 1 = 8, then clamped to Max. With Storage off it is 3.
    /// </summary>
    internal static int Pockets => ModConfig.Storage.Value
        ? Mathf.Clamp(Vanilla
            + backpacks * ModConfig.BackpackPockets.Value
            + fannypacks * ModConfig.FannypackPockets.Value, Vanilla, Max)
        : Vanilla;

    /// <summary>
    /// A remote player's published count, clamped by this client's own Max. A missing owner, a
    /// missing key or a non-int value gives 3.
    /// </summary>
    static int PocketsOf(Photon.Realtime.Player? owner)
    {
        if (!ModConfig.Storage.Value || owner == null)
            return Vanilla;

        if (owner.CustomProperties.TryGetValue(PocketsKey, out object prop) && prop is int pockets)
            return Mathf.Clamp(pockets, Vanilla, Max);

        return Vanilla;
    }

    // Slot id for an array index: 0-2 keep their index, 3+ skip id 3, which is the vanilla backpack slot.
    internal static byte IdOf(int index) => (byte)(index < Vanilla ? index : index + 1);

    /// <summary>
    /// nextScan is advanced before the try, so a throwing step is retried half a second later
    /// rather than every frame. Publish runs before the host resize so this client's property is
    /// current.
    /// </summary>
    void Update()
    {
        if (Time.time < nextScan)
            return;
        nextScan = Time.time + 0.5f;

        try
        {
            Publish();
            if (PhotonNetwork.IsMasterClient)
                HostResize();
            LocalScan();
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Storage: " + e.Message);
        }
    }

    /// <summary>
    /// Skipped outside a room and while Kit.Holding is set. Otherwise it sends only when the count
    /// differs from the last one sent.
    /// </summary>
    void Publish()
    {
        if (!PhotonNetwork.InRoom || PhotonNetwork.LocalPlayer == null || Kit.Holding)
            return;

        int pockets = Pockets;
        if (pockets == published)
            return;

        published = pockets;
        PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable { [PocketsKey] = pockets });
    }

    // --- host side: grow or shrink a character's inventory ---

    static void HostResize()
    {
        // All players; host sizes its own copy of every array and sends the result on
        foreach (Player player in PlayerHandler.GetAllPlayers())
        {
            // Players whose view or slot array is not there yet are retried on a later poll.
            if (player == null || player.photonView == null || player.itemSlots == null) continue;
            var owner = player.photonView.Owner;

            int want;
            // The host's own character uses the local Pockets directly instead of reading its own
            // property.
            if (player.photonView.IsMine)
            {
                if (Kit.Holding)
                    continue;
                want = Pockets;
            }
            else
            {
                // With Storage on, a remote player who has never published is left alone. With it
                // off, everyone is brought back to 3, because PocketsOf returns Vanilla.
                if (owner == null || (ModConfig.Storage.Value && !owner.CustomProperties.ContainsKey(PocketsKey)))
                    continue;

                int viewID = player.photonView.ViewID;
                // The first sighting stamps the current time. The entry is keyed by view id.
                if (!firstSeen.TryGetValue(viewID, out float seen))
                    firstSeen[viewID] = seen = Time.time;
                if (Time.time - seen < SettleSeconds)
                    continue;

                want = PocketsOf(owner);
            }

            // Only a mismatch triggers work. The host resizes its own copy first, which drops
            // items from cut slots, then serializes slots, backpack and temp slot for the other
            // clients.
            if (player.itemSlots.Length != want)
            {
                Resize(player, want, true);
                byte[] sync = IBinarySerializable.ToManagedArray(
                    new InventorySyncData(player.itemSlots, player.backpackSlot, player.tempFullSlot));
                player.photonView.RPC("SyncInventoryRPC", RpcTarget.Others, sync, false);
                Plugin.Log.LogInfo($"Storage: {player.photonView.Owner?.NickName} now has {want} pockets.");
            }
        }
    }

    /// <summary>
    /// Existing slot objects keep their positions. New ones get ids from IdOf, so growing from 3 to
    /// 5 adds ids 4 and 5. Only when host is true are items in cut slots spawned as room items:
    /// placed 1 above the owner, given their instance data, made non-kinematic and stacked 0.5
    /// apart.
    /// </summary>
    internal static void Resize(Player p, int n, bool host)
    {
        ItemSlot[] old = p.itemSlots;
        if (old.Length == n)
            return;

        var slots = new ItemSlot[n];
        for (int i = 0; i < n; i++)
            slots[i] = i < old.Length ? old[i] : new ItemSlot(IdOf(i), p);

        Character? character = null;
        // The character getter may throw, which is treated as no character. Drops then fall back
        // to the player's transform.
        try
        {
            character = p.character;
        }
        catch
        {
        }

        if (host)
        {
            // What was in pockets that no longer exist goes on the ground above the owner.
            Vector3 at = (character != null ? character.Center : p.transform.position) + Vector3.up;
            for (int i = n; i < old.Length; i++)
            {
                if (old[i] == null || old[i].IsEmpty())
                    continue;

                var view = PhotonNetwork.InstantiateItemRoom(old[i].GetPrefabName(), at, Quaternion.identity, true)
                    .GetComponent<PhotonView>();
                view.RPC("SetItemInstanceDataRPC", RpcTarget.All, old[i].data);
                view.RPC("SetKinematicRPC", RpcTarget.All, false, view.transform.position, view.transform.rotation);
                at += Vector3.up * 0.5f;
            }
        }

        // The array is swapped only after the drops, which read their data from old.
        p.itemSlots = slots;

        if (character != null)
        {
            var items = character.refs.items;
            // If the local player held a slot id the new array no longer has, the selection is
            // cleared.
            if (character.IsLocal && items.currentSelectedSlot.IsSome)
            {
                byte id = items.currentSelectedSlot.Value;
                // The backpack slot (3) and the temporary slot (250) are not in the array.
                if (id != 3 && id != 250 && p.GetItemSlot(id) == null)
                    items.EquipSlot(Optionable.None);
            }

            try
            {
                // Weight is recomputed for the changed slots, and any failure here is ignored.
                character.refs.afflictions.UpdateWeight();
            }
            catch
            {
            }
        }

        // Listeners get the new array. The HUD refresh happens only when this player is the one
        // being watched.
        p.itemsChangedAction?.Invoke(slots);
        if (GUIManager.instance != null && Character.observedCharacter != null && Character.observedCharacter.player == p)
            GUIManager.instance.UpdateItems();
    }

    // --- local side: offer worn packs, drop them on death ---

    void LocalScan()
    {
        Character character = Character.localCharacter;
        Player p = Player.localPlayer;
        // Resetting wasDead here means being dead when Kit.Holding clears counts as a fresh death.
        // The Kit.Grace check below catches that case.
        if (character == null || p == null || Kit.Holding)
        {
            wasDead = false;
            return;
        }

        // Runs once per transition to dead. While Kit.Grace is set, the packs are kept.
        if (character.data.dead && !wasDead)
        {
            if (Kit.Grace)
                Plugin.Log.LogInfo("Storage: arrived back dead - a crash is not a death, the packs stay.");
            else
                LoseAll(character);
        }
        wasDead = character.data.dead;

        // No offers while another choice screen is up, or while dead or passed out.
        if (!ModConfig.Storage.Value || ChoiceScreen.IsOpen || character.data.dead || character.data.passedOut)
            return;

        BackpackSlot slot = p.backpackSlot;
        if (slot == null || slot.IsEmpty() || slot.prefab == null)
            return;

        // The guid identifies this exact pack. A pack without data is treated as Guid.Empty.
        Guid guid = slot.data?.guid ?? Guid.Empty;
        bool fanny = slot.backpackType == BackpackSlot.BackpackType.Fannypack;
        int add = PocketsFor(slot.backpackType);
        if (add <= 0)
            return;

        // A pack approved on the ground within the last 6 seconds, and of the same type, is
        // absorbed without a second card. The window is consumed.
        if (Time.time < approvedUntil && slot.backpackType == approvedType)
        {
            approvedUntil = 0f;
            Absorb(p, slot, guid, fanny);
            return;
        }

        // Declined packs and a full pocket count get no card, so the pack stays worn as an
        // ordinary backpack.
        if (declined.Contains(guid) || Pockets >= Max)
            return;

        // The card stays valid only while this same pack is still worn. Strap on absorbs it and
        // Keep records its guid as declined.
        ShowCard(slot.prefab, fanny, add,
            () => !slot.IsEmpty() && (slot.data?.guid ?? Guid.Empty) == guid,
            () => Absorb(p, slot, guid, fanny),
            () => declined.Add(guid));
    }

    /// <summary>
    /// Configured pockets per pack type. Any other type gives 0, and callers ignore it.
    /// </summary>
    static int PocketsFor(BackpackSlot.BackpackType type) => type switch
    {
        BackpackSlot.BackpackType.Backpack => ModConfig.BackpackPockets.Value,
        BackpackSlot.BackpackType.Fannypack => ModConfig.FannypackPockets.Value,
        _ => 0
    };

    /// <summary>
    /// Returns true when a card was shown. It acts only for the local character with an empty
    /// backpack slot.
    /// </summary>
    internal static bool OfferFromGround(Backpack pack, Character who)
    {
        if (!ModConfig.Storage.Value || who == null || !who.IsLocal || ChoiceScreen.IsOpen || pack == null)
            return false;

        int add = PocketsFor(pack.backpackType);
        Player p = who.player;
        if (add <= 0 || p == null || p.backpackSlot == null || !p.backpackSlot.IsEmpty())
            return false;

        bool fanny = pack.backpackType == BackpackSlot.BackpackType.Fannypack;
        // At Max it shows a locked card whose actions do nothing, so the pack is left on the
        // ground.
        if (Pockets >= Max)
        {
            ShowCard(pack, fanny, add,
                () => pack != null && pack.itemState == ItemState.Ground,
                () => { },
                () => { },
                true);
            return true;
        }

        Guid guid = pack.data?.guid ?? Guid.Empty;
        // A pack without a guid cannot be remembered as declined, so it is always offered.
        if (guid != Guid.Empty && declined.Contains(guid))
            return false;

        ShowCard(pack, fanny, add,
            () => pack != null && pack.itemState == ItemState.Ground,
            () =>
            {
                // The type and deadline are set before Wear so the next LocalScan finds them and
                // absorbs silently.
                approvedType = pack.backpackType;
                approvedUntil = Time.time + 6f;
                pack.Wear(who);
            },
            () =>
            {
                if (guid != Guid.Empty)
                    declined.Add(guid);
                // Keeping it as a pack opens the pack's own wheel for its slots.
                if (pack != null && GUIManager.instance != null)
                    GUIManager.instance.OpenBackpackWheel(BackpackReference.GetFromBackpackItem(pack), pack.slotCount, pack.backpackType);
            });
        return true;
    }

    /// <summary>
    /// The gain is capped at Max. For example, Pockets 9, add 4, Max 11 gives to = 11, gain = 2 and
    /// the tag "+2 Pockets", while a gain of 1 drops the "s". The full flag locks the card and
    /// swaps the button texts.
    /// </summary>
    static void ShowCard(Item prefab, bool fanny, int add, Func<bool> stillValid, Action onConfirm, Action onBack, bool full = false)
    {
        string name = fanny ? "Fanny Pack" : "Backpack";
        int from = Pockets;
        int to = Mathf.Min(Max, from + add);
        int gain = to - from;
        string plural = gain == 1 ? "" : "s";

        ChoiceScreen.Show(new ScreenSpec
        {
            Title = fanny ? "FANNY PACK FOUND" : "BACKPACK FOUND",
            Subtitle = "More pockets",
            Confirm = full ? "POCKETS FULL" : "STRAP ON",
            BackHint = full ? "Leave it" : "Keep it as a pack",
            Locked = full,
            Cards = new List<CardSpec>
            {
                new CardSpec
                {
                    Style = CardStyle.Perk,
                    Theme = PerkTheme.Mountaineer,
                    Title = name,
                    Tag = $"+{gain} Pocket{plural}",
                    TagColor = ChoiceScreen.ThemeGlow(PerkTheme.Mountaineer),
                    Body = $"The {name.ToLowerInvariant()} becomes part of your gear: {gain} more pocket{plural} for the rest of the run.\nDie and you lose every pack - they drop where you fall.",
                    Footer = $"Pockets {from} → {to}",
                    Icon = Items.Icon(prefab)
                }
            },
            StillValid = stillValid,
            OnConfirm = _ => onConfirm(),
            OnBack = onBack,
            OnCancelled = () => { }
        });
    }

    /// <summary>
    /// It re-checks that the same pack is still worn, since the card may resolve later. The
    /// contents spawn 0.8 ahead and 0.5 up, each 0.4 above the last. Then it unequips slot 3 if
    /// held, deletes the pack, counts it and publishes.
    /// </summary>
    static void Absorb(Player p, BackpackSlot slot, Guid guid, bool fanny)
    {
        Character character = Character.localCharacter;
        if (character == null || slot.IsEmpty() || (slot.data?.guid ?? Guid.Empty) != guid)
            return;

        // The pack's contents come out in front of us.
        Vector3 at = character.Center + character.data.lookDirection_Flat * 0.8f + Vector3.up * 0.5f;
        if (slot.data != null && slot.data.TryGetDataEntry(DataEntryKey.BackpackData, out BackpackData bd))
        {
            foreach (ItemSlot s in bd.itemSlots)
            {
                if (s == null || s.IsEmpty())
                    continue;
                // Only the host spawns room items, so it keeps their uses and fuel as the resize
                // drop does; a scout asks the host for the item by name.
                if (!PhotonNetwork.IsMasterClient)
                    Net.SpawnItem(s.GetPrefabName(), at);
                else
                {
                    var view = PhotonNetwork.InstantiateItemRoom(s.GetPrefabName(), at, Quaternion.identity, true)
                        .GetComponent<PhotonView>();
                    view.RPC("SetItemInstanceDataRPC", RpcTarget.All, s.data);
                    view.RPC("SetKinematicRPC", RpcTarget.All, false, view.transform.position, view.transform.rotation);
                }
                at += Vector3.up * 0.4f;
            }
        }

        // Slot 3 is the backpack slot, so holding it while the pack is deleted would leave the
        // selection on an empty slot.
        var items = character.refs.items;
        if (items.currentSelectedSlot.IsSome && items.currentSelectedSlot.Value == 3)
            items.EquipSlot(Optionable.None);
        items.DeleteMyBackpack();

        if (fanny)
            fannypacks++;
        else
            backpacks++;

        instance?.Publish();
        Plugin.Log.LogInfo($"Storage: absorbed a {(fanny ? "fanny pack" : "backpack")} - {Pockets} pockets.");
    }

    /// <summary>
    /// Spawns one Backpack or Fannypack item per absorbed pack through Net.SpawnItem, starting 1.2
    /// above centre. Each is 0.5 higher with up to 0.5 of random jitter. Zeroing and publishing
    /// then lets the host shrink the array, and Resize drops the items from the cut pockets.
    /// </summary>
    static void LoseAll(Character me)
    {
        if (backpacks + fannypacks == 0)
            return;

        Vector3 at = me.Center + Vector3.up * 1.2f;
        for (int i = 0; i < backpacks; i++)
        {
            Net.SpawnItem("Backpack", at + UnityEngine.Random.insideUnitSphere * 0.5f);
            at += Vector3.up * 0.5f;
        }
        for (int i = 0; i < fannypacks; i++)
        {
            Net.SpawnItem("Fannypack", at + UnityEngine.Random.insideUnitSphere * 0.5f);
            at += Vector3.up * 0.5f;
        }

        Plugin.Log.LogInfo($"Storage: died - dropped {backpacks} backpack(s) and {fannypacks} fanny pack(s).");
        backpacks = fannypacks = 0;
        instance?.Publish();
    }

    // --- HUD: one box per extra pocket ---

    void LateUpdate()
    {
        GUIManager gui = GUIManager.instance;
        // The vanilla HUD must have at least its three pocket boxes before anything is touched.
        if (gui == null || gui.items == null || gui.items.Length < Vanilla)
            return;

        try
        {
            SyncHud(gui);
            FollowRow(gui);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Storage HUD: " + e.Message);
            // Nulling hudFor makes the next frame rebuild the lists from gui.items.
            hudFor = null;
        }
    }

    // The hand slot sits relative to the pocket row; when the row re-centres for extra boxes, it moves along.
    void FollowRow(GUIManager gui)
    {
        InventoryItemUI temp = gui.temporaryItem;
        if (temp == null || vanillaBoxes.Length == 0 || vanillaBoxes[0] == null)
            return;

        RectTransform rect = temp.rectTransform;
        Transform parent = rect.parent;
        if (parent == null)
            return;

        // A new GUIManager means the recorded rest positions no longer apply.
        if (tempFor != gui)
        {
            tempFor = gui;
            tempKnown = false;
        }

        Vector3 first = parent.InverseTransformPoint(vanillaBoxes[0].transform.position);
        if (!tempKnown)
        {
            // Rest positions are recorded only while no extra boxes exist, because extra boxes
            // re-centre the row. Otherwise it waits.
            if (extraBoxes.Count != 0)
                return;

            tempRest = rect.localPosition;
            firstRest = first;
            tempKnown = true;
            Plugin.Log.LogInfo($"Storage HUD: hand slot rests at {tempRest}, pocket 1 at {firstRest}.");
            return;
        }

        // Only the x drift is copied. For example, pocket 1 resting at x = -100 and now at -160
        // moves the hand slot 60 left of its rest.
        rect.localPosition = tempRest + new Vector3(first.x - firstRest.x, 0f, 0f);
    }

    void SyncHud(GUIManager gui)
    {
        // Starts over when the GUI changed or the template box was destroyed. The first three of
        // gui.items are taken as the vanilla boxes.
        if (hudFor != gui || vanillaBoxes.Length < Vanilla || vanillaBoxes[0] == null)
        {
            hudFor = gui;
            vanillaBoxes = gui.items.Take(Vanilla).ToArray();
            wrappers.Clear();
            extraBoxes.Clear();
            keyLabels.Clear();
        }

        Character observed = Character.observedCharacter;
        // Box count follows the observed character, so spectating shows that player's pocket
        // count.
        int slots = observed != null && observed.player != null && observed.player.itemSlots != null
            ? observed.player.itemSlots.Length
            : Vanilla;
        int extra = Mathf.Max(0, slots - Vanilla);
        if (extraBoxes.Count == extra)
            return;

        InventoryItemUI template = vanillaBoxes[0];
        var row = (RectTransform)template.transform.parent;
        // If the back slot sits in the same row, new boxes are inserted just before it.
        Transform? back = gui.backpack != null && gui.backpack.transform.parent == row ? gui.backpack.transform : null;

        if (extraBoxes.Count == 0)
            Plugin.Log.LogInfo("Storage HUD: row '" + row.name + "' laid out by "
                + (row.GetComponent<LayoutGroup>()?.GetType().Name ?? "nothing (!)")
                + ", back slot " + (back != null ? "in the row" : "elsewhere") + ".");

        // Uses the template's starting size when it has one, otherwise its current size.
        Vector2 size = template.startingSizeDelta.sqrMagnitude > 1f ? template.startingSizeDelta : template.rectTransform.sizeDelta;

        while (extraBoxes.Count < extra)
        {
            int index = Vanilla + extraBoxes.Count;
            byte id = IdOf(index);

            var wrapperObject = new GameObject($"PEAK Roguelike - Pocket {index + 1}", typeof(RectTransform));
            var wrapper = (RectTransform)wrapperObject.transform;
            wrapper.SetParent(row, false);
            wrapper.sizeDelta = size;

            var layout = wrapperObject.AddComponent<LayoutElement>();
            layout.minWidth = layout.preferredWidth = size.x;
            layout.minHeight = layout.preferredHeight = size.y;

            // Without a back slot in the row, each new box goes after the third vanilla box plus
            // those already added.
            wrapper.SetSiblingIndex(back != null
                ? back.GetSiblingIndex()
                : vanillaBoxes[2].transform.GetSiblingIndex() + 1 + extraBoxes.Count);

            // Inactive padding so the box's sibling index matches its slot id.
            for (int i = 0; i < id; i++)
            {
                var pad = new GameObject("pad", typeof(RectTransform));
                pad.transform.SetParent(wrapper, false);
                pad.SetActive(false);
            }

            // The clone is added after the pads, so its sibling index equals its id. For example,
            // index 3 has id 4, so 4 pads come first and the box sits at sibling index 4.
            var box = Instantiate(template.gameObject, wrapper, false).GetComponent<InventoryItemUI>();
            box.name = $"Pocket {index + 1}";

            RectTransform boxRect = box.rectTransform;
            boxRect.anchorMin = boxRect.anchorMax = boxRect.pivot = new Vector2(0.5f, 0.5f);
            boxRect.anchoredPosition = Vector2.zero;
            boxRect.sizeDelta = size;
            box.Clear();

            wrappers.Add(wrapper);
            extraBoxes.Add(box);

            var label = FindKeyLabel(box);
            keyLabels.Add(label);
            // Only the first eight extra pockets get a key hint.
            if (label != null && index - Vanilla < PocketKeys.Length)
                SetKey(label, PocketKeys[index - Vanilla]);
        }

        // Shrinking removes from the end. Destroying the wrapper also removes its box and pads.
        while (extraBoxes.Count > extra)
        {
            int last = extraBoxes.Count - 1;
            if (wrappers[last] != null)
                Destroy(wrappers[last].gameObject);
            wrappers.RemoveAt(last);
            extraBoxes.RemoveAt(last);
            if (last < keyLabels.Count)
                keyLabels.RemoveAt(last);
        }

        // Vanilla boxes followed by extras, so index i of gui.items lines up with index i of
        // itemSlots when the game fills them.
        gui.items = vanillaBoxes.Concat(extraBoxes).ToArray();
        gui.UpdateItems();
        LayoutRebuilder.MarkLayoutForRebuild(row);
    }

    // The key hint inside a cloned box; whatever drives it is switched off so it keeps the key we give it.
    static TMP_Text? FindKeyLabel(InventoryItemUI box)
    {
        // Picks the first text other than the item name whose object name contains "InputIcon" or
        // whose text holds a sprite tag.
        TMP_Text label = box.GetComponentsInChildren<TMP_Text>(true).FirstOrDefault(x =>
            x != box.nameText
            && (x.name.IndexOf("InputIcon", StringComparison.OrdinalIgnoreCase) >= 0 || (x.text ?? "").Contains("<sprite")));
        if (label == null)
            return null;

        foreach (var behaviour in label.GetComponents<MonoBehaviour>())
        {
            // Graphic and LayoutElement stay on so the label still renders and lays out.
            if (behaviour != label && behaviour is not Graphic && behaviour is not LayoutElement)
                behaviour.enabled = false;
        }

        return label;
    }

    static void SetKey(TMP_Text label, Key key)
    {
        // Digits 1 to 9 come from the offset from Digit1, so Digit7 gives "7". Zero, minus and
        // equals use their own words.
        string glyph = key switch
        {
            Key.Minus => "minus",
            Key.Equals => "equals",
            Key.Digit0 => "0",
            _ => ((int)key - (int)Key.Digit1 + 1).ToString()
        };
        // The fallback text used when no sprite name matches.
        string plain = key switch
        {
            Key.Minus => "-",
            Key.Equals => "=",
            _ => glyph
        };

        // Searches the label's own sprite sheet, or the TMP default, together with its fallback
        // sheets.
        TMP_SpriteAsset sheet = label.spriteAsset != null ? label.spriteAsset : TMP_Settings.defaultSpriteAsset;
        var names = new List<string>();
        if (sheet != null)
        {
            foreach (var sprite in sheet.spriteCharacterTable)
            {
                if (!string.IsNullOrEmpty(sprite.name))
                    names.Add(sprite.name);
            }

            if (sheet.fallbackSpriteAssets != null)
            {
                foreach (var fallback in sheet.fallbackSpriteAssets)
                {
                    if (fallback == null)
                        continue;
                    foreach (var sprite in fallback.spriteCharacterTable)
                    {
                        if (!string.IsNullOrEmpty(sprite.name))
                            names.Add(sprite.name);
                    }
                }
            }
        }

        if (!loggedSprites)
        {
            loggedSprites = true;
            Plugin.Log.LogInfo("Storage HUD: key icon '" + label.text + "' from sheet '" + (sheet != null ? sheet.name : null)
                + "': " + string.Join(", ", names.Take(120)));
        }

        // Word glyphs match as substrings, with "equal" and "dash" as alternates. A digit must
        // stand apart, so "alpha7" and "key_7" match, while "17", "numpad7" and "f7" do not.
        string? match = names.FirstOrDefault(n =>
        {
            string lower = n.ToLowerInvariant();
            if (glyph.Length > 1)
                return lower.Contains(glyph)
                    || (glyph == "equals" && lower.Contains("equal"))
                    || (glyph == "minus" && lower.Contains("dash"));

            return Regex.IsMatch(lower, "(^|[^0-9a-z]|alpha|digit|key|num)(" + glyph + ")([^0-9a-z]|key|$)")
                && !lower.Contains("numpad") && !lower.Contains("f" + glyph);
        });

        // The tint attribute makes the sprite take the label's text colour.
        label.text = match != null ? "<sprite name=\"" + match + "\" tint=1>" : plain;
        Plugin.Log.LogInfo("Storage HUD: key " + plain + " -> " + (match != null ? "sprite '" + match + "'" : "plain text") + ".");
    }

    // --- input: scroll through and number-key the extra pockets ---

    internal static void HandleKeys(CharacterItems items, Character c)
    {
        // Does nothing until there are more than three pockets.
        int count = c.player.itemSlots.Length;
        if (count <= Vanilla || c.input.itemSwitchBlocked)
            return;

        // No switching while an item is in use, within 0.1 s of a finished cast, or while not
        // fully conscious, climbing or stuck.
        if ((c.data.currentItem != null
                && (c.data.currentItem.progress > 0f || c.data.currentItem.lastFinishedCast + 0.1f > Time.time))
            || !c.data.fullyConscious || !c.CanDoInput() || items.lockedFromSwitching
            || c.data.isClimbing || c.data.isRopeClimbing || c.data.currentStickyItem != null)
            return;

        bool forward = c.input.selectSlotForwardWasPressed;
        bool backward = c.input.selectSlotBackwardWasPressed;
        if (forward || backward)
        {
            // The scroll flags are cleared here once this method has acted on them.
            c.input.selectSlotForwardWasPressed = c.input.selectSlotBackwardWasPressed = false;

            // Every pocket in order, then the backpack slot.
            var order = new List<byte>();
            for (int i = 0; i < count; i++)
                order.Add(IdOf(i));
            order.Add(3);

            // For example, with 5 pockets the order is 0,1,2,4,5,3. From 5, forward gives 3 (the
            // backpack) and the next step wraps to 0. With nothing selected, forward gives 0 and
            // backward gives 3.
            int at = items.lastSelectedSlot.IsSome ? order.IndexOf(items.lastSelectedSlot.Value) : -1;
            int next = forward
                ? (at < 0 ? 0 : (at + 1) % order.Count)
                : (at < 0 ? order.Count - 1 : (at - 1 + order.Count) % order.Count);
            Equip(items, order[next]);
            return;
        }

        Keyboard keyboard = Keyboard.current;
        if (keyboard == null)
            return;

        // Key k selects pocket Vanilla + k. Pressing the key of the pocket already held unequips
        // it.
        for (int i = Vanilla; i < count && i - Vanilla < PocketKeys.Length; i++)
        {
            if (!keyboard[PocketKeys[i - Vanilla]].wasPressedThisFrame)
                continue;

            byte id = IdOf(i);
            if (items.currentSelectedSlot.IsSome && items.currentSelectedSlot.Value == id)
                Equip(items, null);
            else
                Equip(items, id);
            return;
        }
    }

    /// <summary>
    /// Stamps the switch time and bumps the recent-switch count along with equipping, where null
    /// means empty hands.
    /// </summary>
    static void Equip(CharacterItems items, byte? id)
    {
        items.lastSwitched = Time.time;
        items.timesSwitchedRecently++;
        items.EquipSlot(id.HasValue ? Optionable.Some(id.Value) : Optionable.None);
    }

    public Storage()
    {
    }
}
