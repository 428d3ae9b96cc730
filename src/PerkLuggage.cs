using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace PeakRoguelike;

/// Luggage whose drawn cards the scouts pick from; the draw is shared across the room.
public class PerkLuggage : MonoBehaviourPun
{
    Luggage luggage;
    ushort[] rolled;                 // null until the cards are drawn, then the drawn cards (sets the count for everyone)
    int[] pickers;                   // who's choosing from this roll (null until we know)
    readonly System.Collections.Generic.HashSet<int> picked = new();
    int lockedBy;                    // the scout (actor) choosing from this crate, or 0
    System.Action pendingOpen;
    const string RoomPrefix = "prl.lg.";
    bool loaded;

    void Awake() { luggage = GetComponent<Luggage>(); }

    // In a room, scouts who left don't block the crate; offline only the local scout counts.
    static int LocalActor => PhotonNetwork.LocalPlayer?.ActorNumber ?? -1;
    static bool InRoom(int actor) => PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom?.GetPlayer(actor) != null : actor == LocalActor;

    /// True while this scout still has a card to take from the crate.
    public bool CanPick { get { Load(); return FirstCome ? rolled == null || rolled.Length > 0 : pickers == null || (!picked.Any(Kit.IsMe) && (pickers.Any(Kit.IsMe) || !Spent)); } }

    /// True while another scout still in the room has yet to take a card from this crate.
    public bool OthersLeft => !FirstCome && pickers != null && pickers.Any(a => !Kit.IsMe(a) && !picked.Contains(a) && InRoom(a));

    // The crate's draft sits in the room's custom properties, not just in our machine's
    // memory, so late joiners see the same cards and picks.
    string RoomKey => photonView != null && photonView.ViewID != 0 ? RoomPrefix + photonView.ViewID : null;

    void Publish()
    {
        // No key until PUN assigns a view id, since 0 means the view isn't registered yet.
        if (!PhotonNetwork.InRoom || rolled == null || RoomKey is not { } key) return;
        // Format is "drawn|pickers|picked", e.g. cards 3 and 7, pickers 1 and 2, actor 1 done
        // gives "3,7|1,2|1". A null picker list becomes an empty middle part, which Load reads
        // back as pickers not yet known.
        string v = string.Join(",", rolled) + "|" + string.Join(",", pickers ?? System.Array.Empty<int>()) + "|" + string.Join(",", picked);
        try { PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { [key] = v }); }
        catch (System.Exception e) { Plugin.Log.LogWarning("Couldn't share a crate draft: " + e.Message); }
    }

    void Load()
    {
        if (loaded || rolled != null || !PhotonNetwork.InRoom || RoomKey is not { } key) return;
        // Set before parsing, so a malformed value is tried only once rather than on every CanPick
        // call.
        loaded = true;
        if (PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(key, out object v) && v is string s && s.Split('|') is { Length: >= 3 } parts)
            try
            {
                static System.Collections.Generic.IEnumerable<int> Ints(string x) => x.Split(',', System.StringSplitOptions.RemoveEmptyEntries).Select(int.Parse);
                rolled = Ints(parts[0]).Select(i => (ushort)i).ToArray();
                pickers = parts[1].Length == 0 ? null : Ints(parts[1]).ToArray();
                foreach (int a in Ints(parts[2])) picked.Add(a);
            }
            catch { rolled = null; pickers = null; picked.Clear(); return; }
        else return;
        Plugin.Log.LogInfo($"{luggage?.displayName}: draft from the room - {rolled.Length} cards, {picked.Count}/{pickers?.Length ?? 0} picked.");
        if (Spent) RPC_PerkOpen();                  // everyone has already picked
        else if (picked.Any(Kit.IsMe) && !FirstCome) OpenForMe();   // we picked earlier
    }

    /// The run is over - leftover drafts shouldn't linger until this room name is reused.
    internal static void ClearRoom()
    {
        // Only the master client clears drafts, so there is a single writer.
        if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient || PhotonNetwork.CurrentRoom == null) return;
        var removed = new Hashtable();
        foreach (object k in PhotonNetwork.CurrentRoom.CustomProperties.Keys)
            if (k is string s && s.StartsWith(RoomPrefix)) removed[s] = null;      // null removes the key
        if (removed.Count == 0) return;
        try { PhotonNetwork.CurrentRoom.SetCustomProperties(removed); } catch (System.Exception e) { Plugin.Log.LogWarning("Couldn't clear crate drafts: " + e.Message); }
    }

    /// <summary>
    /// An empty picker list also counts as spent, because All is true on an empty sequence.
    /// </summary>
    bool Spent => FirstCome ? rolled != null && rolled.Length == 0                                          // every card is gone
                            : pickers != null && pickers.All(a => picked.Contains(a) || !InRoom(Kit.CurrentActor(a)));      // every picker has picked or left

    internal static bool FirstCome => Tickets.CratesFirstCome;

    /// The crate's cards other than the one in this slot.
    public System.Collections.Generic.HashSet<ushort> CardsBesides(int slot)
    {
        // Before the draw this returns an empty set.
        return rolled != null ? new System.Collections.Generic.HashSet<ushort>(rolled.Where((_, i) => i != slot)) : new();
    }

    /// Tell everyone which card this scout took, so the crate reflects what's left to choose.
    /// If they re-rolled, every scout needs the replacement too or their panel won't match the card spawned.
    public void Taken(int slot, ushort reroll)
    {
        // reroll is widened to int to match RPC_Taken's parameters.
        if (PhotonNetwork.InRoom) photonView.RPC(nameof(RPC_Taken), RpcTarget.All, LocalActor, slot, (int)reroll);
        else RPC_Taken(LocalActor, slot, reroll);
    }

    [PunRPC]
    public void RPC_Taken(int actor, int slot, int reroll)
    {
        // The set ignores a repeated actor, so a duplicate RPC never counts a pick twice. The pick
        // is recorded even when the slot is out of range.
        picked.Add(actor);
        if (rolled != null && slot >= 0 && slot < rolled.Length)
        {
            var list = rolled.ToList();
            // A re-roll swaps the card in place, so the count stays the same. A plain take shifts
            // later slots down: from 4,9,12, taking slot 0 leaves 9,12, and card 12 is now slot 1.
            // Slot numbers therefore only hold against the draw as it stood when the pick was
            // sent.
            if (reroll > 0) list[slot] = (ushort)reroll; else list.RemoveAt(slot);
            rolled = list.ToArray();
        }
        // Only the picker's machine rewrites the room property, so each pick is written once, not
        // once per scout.
        if (actor == LocalActor) Publish();      // one writer per change
        Plugin.Log.LogInfo($"{luggage?.displayName}: actor {actor} picked ({picked.Count}/{pickers?.Length ?? 1})" + (reroll > 0 && Items.TryGet((ushort)reroll, out var ri) ? ", card re-rolled to " + ri.gameObject.name : "") + ".");
        if (Spent) RPC_PerkOpen();                // everyone has picked
        else if (actor == LocalActor && !FirstCome) OpenForMe();   // the crate opens for the scout who picked
    }

    /// Show this crate as opened on this machine only: its state, its open animation and
    /// whatever it activates on opening.
    public void OpenForMe()
    {
        if (luggage == null || luggage.state == Luggage.LuggageState.Opened) return;
        luggage.state = Luggage.LuggageState.Opened;
        if (luggage.anim != null) luggage.anim.Play("Luggage_Open");
        if (luggage.activateOnOpen != null) luggage.activateOnOpen.SetActive(true);
    }

    public bool LockedByOther(out string who)
    {
        who = "";
        if (lockedBy == 0 || !PhotonNetwork.InRoom || lockedBy == LocalActor) return false;
        var p = PhotonNetwork.CurrentRoom.GetPlayer(lockedBy);
        // The holder is gone from the room, so their lock is forgotten here.
        if (p == null) { lockedBy = 0; return false; }          // they left without releasing
        who = string.IsNullOrEmpty(p.NickName) ? "Someone" : p.NickName;
        return true;
    }

    /// Ask the master client to let us open it; it grants the lock to us or to whoever already holds it.
    public void RequestLock(System.Action onGranted)
    {
        // Offline there is nobody to contend with, so the lock is granted at once.
        if (!PhotonNetwork.InRoom) { onGranted(); return; }
        pendingOpen = onGranted;
        photonView.RPC(nameof(RPC_RequestLock), RpcTarget.MasterClient, LocalActor);
    }

    public void ReleaseLock()
    {
        if (!PhotonNetwork.InRoom) { lockedBy = 0; return; }
        photonView.RPC(nameof(RPC_ReleaseLock), RpcTarget.All, LocalActor);
    }

    [PunRPC]
    public void RPC_RequestLock(int actor)      // master client side
    {
        if (!PhotonNetwork.IsMasterClient) return;
        // The same actor asking again is granted again. A refusal still broadcasts the current
        // holder, so the requester learns who holds the lock.
        bool refused = lockedBy != 0 && lockedBy != actor && InRoom(lockedBy);   // a vanished scout lets the lock lapse
        photonView.RPC(nameof(RPC_SetLock), RpcTarget.All, refused ? lockedBy : actor);
    }

    [PunRPC]
    public void RPC_SetLock(int actor)          // reaches the requester too (RpcTarget.All covers the room)
    {
        lockedBy = actor;
        if (pendingOpen == null) return;
        // Cleared before running, so a later SetLock broadcast can't run the same open twice.
        var go = pendingOpen; pendingOpen = null;
        if (actor == LocalActor) go();
        else if (LockedByOther(out var who)) Hud.Toast(who + " is choosing from this crate", ChoiceScreen.Muted);
    }

    [PunRPC]
    public void RPC_ReleaseLock(int actor) { if (lockedBy == actor) lockedBy = 0; }

    /// Replace the crate's cards with a new draw and share it with the other scouts.
    public void Reroll(System.Collections.Generic.List<Item> items)
    {
        rolled = items.Select(i => i.itemID).ToArray();
        // Others only, because this machine already holds the new draw. Ids go as ints to match
        // RPC_Rerolled's parameter.
        if (PhotonNetwork.InRoom) photonView.RPC(nameof(RPC_Rerolled), RpcTarget.Others, rolled.Select(x => (int)x).ToArray());
        Publish();
        Plugin.Log.LogInfo($"{luggage.displayName}: rerolled with a flare - " + string.Join(", ", items.Select(i => i.gameObject.name)) + ".");
    }

    /// Another scout re-drew this crate's cards.
    [PunRPC]
    public void RPC_Rerolled(int[] ids)
    {
        rolled = ids.Select(x => (ushort)x).ToArray();
        Plugin.Log.LogInfo($"{luggage?.displayName}: rerolled by another scout's flare ({rolled.Length} cards).");
    }

    [PunRPC]
    public void RPC_SetRoll(int[] ids, int[] actors)
    {
        // The first roll wins. A second one would reset the cards that earlier picks refer to.
        if (rolled != null)
        {
            Plugin.Log.LogWarning($"{luggage?.displayName}: ignored a second roll of {ids.Length} cards (already had {rolled.Length}).");
            return;
        }
        rolled = ids.Select(x => (ushort)x).ToArray();
        Plugin.Log.LogInfo($"{luggage?.displayName}: received {rolled.Length} cards from another scout.");
        pickers = actors;
    }

    /// The crate is done - it leaves the game's luggage list and shows as open.
    [PunRPC]
    public void RPC_PerkOpen()
    {
        Luggage.ALL_LUGGAGE.Remove(luggage);
        OpenForMe();
    }
}
