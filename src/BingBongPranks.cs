/*
 * Runs the random pranks a player's own client plays on itself and on other modded players, along
 * with the replies that pair up the two sides of each swap. Tick is polled with a reference to the
 * next due time. It builds a pool of pranks whose preconditions hold now and plays one at random
 * through Play. Item, place and status swaps send a numbered message through Net.Bing, and the
 * other client handles it in Receive. The static hidden record ties Hide to TickHidden, which
 * later returns the item or drops it where the player was last alive.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Peak.Afflictions;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;
using Object = UnityEngine.Object;

namespace PeakRoguelike;

internal static class BingBongPranks
{
    /// <summary>
    /// DevPlay parses names into these values with Enum.TryParse, so renaming a member breaks the
    /// matching DevNames entry and any caller passing that string.
    /// </summary>
    private enum Prank { SwapItem, LevelUp, Nap, SwapPlace, SwapStatus, Hide, Pandora, Teleport, LightsOut, Gift }
    /// <summary>
    /// These are the prank names meant for DevPlay. None of them reads the list of other players,
    /// which DevPlay always passes in empty.
    /// </summary>
    internal static readonly string[] DevNames = { "Nap", "LevelUp", "Hide", "Pandora", "Teleport", "LightsOut", "Gift" };

    /// <summary>
    /// Records enough about one hidden item to rebuild it later: its prefab name, which TickHidden
    /// looks up in Items.Database, the level and branch ItemLevels reported, and the Time.time at
    /// which it may come back.
    /// </summary>
    private sealed class Hidden { public string Prefab = ""; public int Level; public int Branch; public float Until; }

    /// <summary>
    /// Every distance in this file is scaled by this value. Configured ranges are multiplied by it,
    /// and the blink log divides by it before printing a number labelled m.
    /// </summary>
    private const float M = 0.625f;
    /// <summary>
    /// When this is null, nothing is hidden. Hide is only offered while it is null, so at most one
    /// item is out at a time.
    /// </summary>
    private static Hidden hidden;
    /// <summary>
    /// Updated on each TickHidden call while the player is alive, so that after death it still
    /// holds the last living position.
    /// </summary>
    private static Vector3 lastAlive;
    /// <summary>
    /// Stays true only while PandoraRoll adds its chaos affliction. The finally block clears it
    /// even if AddAffliction throws.
    /// </summary>
    internal static bool Rolling { get; private set; }

    /// Steady = awake, not climbing and not being carried.
    private static bool Steady(Character c) =>
        !c.data.dead && !c.data.passedOut && c.data.fullyConscious && !c.data.isClimbingAnything
        && !c.data.isCarried && !BloodTornado.Carrying(c);

    /// <summary>
    /// Every prank that passes its checks goes into the pool once, so each is equally likely. With
    /// one other modded player and no carried offers, for example, Nap, Pandora, LightsOut and
    /// SwapStatus each have a 1 in 4 chance before the optional ones are added.
    /// </summary>
    internal static void Tick(Character me, ref float next)
    {
        // When the local player is unsteady or another mode blocks pranks, the next check is
        // pushed only 5 seconds out instead of a full random interval.
        if (!Steady(me) || Sanctuary.LocalSafe || BloodMoon.Active || ChoiceScreen.IsOpen)
        { next = Time.time + 5f; return; }

        // Only steady, alive players who have the mod are counted, since every swap relies on the
        // other client running Receive.
        List<Character> others = Squad.Alive().Where(o => o != me && Modless.HasMod(o) && Steady(o)).ToList();

        List<Prank> pool = new() { Prank.Nap, Prank.Pandora, Prank.LightsOut };
        if (Offers.Carried().Count > 0) pool.Add(Prank.LevelUp);
        if (hidden == null && Hideable().Any()) pool.Add(Prank.Hide);
        if (BlinkSpot(me) != null) pool.Add(Prank.Teleport);
        if (GiftPool().Count > 0) pool.Add(Prank.Gift);
        if (others.Count > 0)
        {
            pool.Add(Prank.SwapStatus);           // always something to swap with
            // SwapItem needs an item on at least one side. Take returns an empty string when the
            // local player has nothing, and Give ignores it.
            if (Pocketed(Player.localPlayer).Any() || others.Any(o => Pocketed(o.player).Any()))
                pool.Add(Prank.SwapItem);
            // Both ends must be grounded, so neither player is warped out of mid-air.
            if (me.data.isGrounded && others.Any(o => o.data.isGrounded)) pool.Add(Prank.SwapPlace);
        }

        // The next due time is set before Play runs. DevPrank passes a throwaway variable, so its
        // test pranks leave the real schedule alone.
        next = Time.time + UnityEngine.Random.Range(ModConfig.BingBongMinSeconds.Value, ModConfig.BingBongMaxSeconds.Value);
        Play(me, pool[UnityEngine.Random.Range(0, pool.Count)], others);
    }

    internal static void DevPrank()
    {
        Character me = Character.localCharacter; if (me == null) return;
        // This goes through the same Steady and mode checks as a normal tick, so it can do nothing
        // beyond setting the ignored time.
        float ignored = 0; Tick(me, ref ignored);
    }

    internal static void DevPlay(string name)
    {
        Character me = Character.localCharacter;
        if (me == null || !Enum.TryParse(name, out Prank p)) return;
        // Each precondition Tick would have checked before adding the prank is repeated here, so a
        // forced prank gets a toast instead of picking from an empty list.
        if (p == Prank.LevelUp && Offers.Carried().Count == 0) { Hud.Toast("Nothing to level up", ChoiceScreen.Muted); return; }
        if (p == Prank.Hide && (hidden != null || !Hideable().Any())) { Hud.Toast("Nothing to hide (or one is hidden)", ChoiceScreen.Muted); return; }
        if (p == Prank.Teleport && BlinkSpot(me) == null) { Hud.Toast("No flat ground nearby", ChoiceScreen.Muted); return; }
        if (p == Prank.Gift && GiftPool().Count == 0) { Hud.Toast("No crate pool here", ChoiceScreen.Muted); return; }
        Play(me, p, new());
    }

    /// Plays one prank on this player; the swaps reach the other side through Net.Bing.
    private static void Play(Character me, Prank p, List<Character> others)
    {
        // Each case either finishes locally or starts a numbered message, and Receive must
        // understand that number: 0 trades items, 2 sends a position and 3 sends statuses.
        Plugin.Log.LogInfo($"Bing Bong: {p}.");
        switch (p)
        {
            case Prank.Nap:
                me.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Drowsy, 0.15f);
                me.Fall(6f);
                Hud.Banner("BING BONG", "Nap time", ChoiceScreen.Cream); break;

            case Prank.LevelUp:
                List<Offer> held = Offers.Carried();
                Offer o = held[UnityEngine.Random.Range(0, held.Count)];
                int br = o.Branch;
                // A fork offer has several paths, so one path's branch is picked at random. Other
                // kinds keep the offer's own branch.
                if (o.Kind == OfferKind.Fork) { LevelDef[] paths = Offers.Paths(o.Tree, o.Level); br = paths[UnityEngine.Random.Range(0, paths.Length)].Branch; }
                Offers.ApplyCarried(o, br);
                Hud.Banner("BING BONG", $"{o.Tree.Name} level {o.Level}", Trees.Gold); break;

            case Prank.SwapItem:
                // If the local player has something to give, any other player can be the target.
                // If not, only players holding something count, so at least one side brings an
                // item.
                List<Character> hasItem = Pocketed(Player.localPlayer).Any() ? others : others.Where(c => Pocketed(c.player).Any()).ToList();
                Character target = hasItem[UnityEngine.Random.Range(0, hasItem.Count)];
                // The item is removed here first, and its prefab name travels as kind 0. The
                // target's reply, kind 1, carries back whatever it took.
                string given = Take(Player.localPlayer, me);
                Net.Bing(target.photonView.Owner.ActorNumber, 0, given);
                break;

            case Prank.SwapPlace:
                List<Character> ground = others.Where(c => c.data.isGrounded).ToList();
                Character spot = ground[UnityEngine.Random.Range(0, ground.Count)];
                // Both positions are read before either warp is sent, so each player lands where
                // the other stood at this moment.
                Vector3 mine = me.Center, theirs = spot.Center;
                Net.Bing(spot.photonView.Owner.ActorNumber, 2, mine);       // they go to me,
                me.photonView.RPC(nameof(Character.WarpPlayerRPC), RpcTarget.All, theirs, true); // I go to them
                Hud.Banner("BING BONG", $"Swapped places with {spot.characterName}", ChoiceScreen.Cream); break;

            case Prank.SwapStatus:
                Character swap = others[UnityEngine.Random.Range(0, others.Count)];
                // The array is cloned so the payload is a snapshot that doesn't change as local
                // statuses move on.
                Net.Bing(swap.photonView.Owner.ActorNumber, 3, (float[])me.refs.afflictions.currentStatuses.Clone());
                break;

            case Prank.Hide: // never your Bingus
                Hide(me); break;

            case Prank.Pandora:
                PandoraRoll(me);
                Hud.Banner("BING BONG", "Lunch time", ChoiceScreen.Cream); break;

            case Prank.Teleport:
                // A new random spot is searched for here, not the one found while building the
                // pool, and nothing happens if this search fails.
                if (BlinkSpot(me) is Vector3 spotT)
                {
                    me.photonView.RPC(nameof(Character.WarpPlayerRPC), RpcTarget.All, spotT, true);
                    Hud.Banner("BING BONG", "Over here!", ChoiceScreen.Cream);
                    Plugin.Log.LogInfo($"Bing Bong: blinked {Vector3.Distance(me.Center, spotT) / M:0}m to {spotT}.");
                } break;

            case Prank.LightsOut:
                // Darkness lasts at least 5 seconds, whatever the configured value.
                LightsOut.Begin(Mathf.Max(5f, ModConfig.BingBongDarkSeconds.Value));
                Hud.Banner("BING BONG", "Lights out", ChoiceScreen.Cream); break;

            case Prank.Gift:
                Gift(me); break;
        }
    }

    /// Pocketed loot that can be hidden - never Bingus itself.
    private static IEnumerable<ItemSlot> Hideable() =>
        Pocketed(Player.localPlayer).Where(s => CurioRelics.KindOf(s.prefab) != Curio.BingBong);

    /// <summary>
    /// Clears the item out of the inventory and stores only its description, so nothing exists in
    /// the world while it is hidden.
    /// </summary>
    private static void Hide(Character me)
    {
        Player p = Player.localPlayer;
        List<ItemSlot> pocketed = Hideable().ToList();
        if (p == null || pocketed.Count == 0) return;
        ItemSlot slot = pocketed[UnityEngine.Random.Range(0, pocketed.Count)];
        (int level, int branch) = ItemLevels.Current(slot);
        string prefab = slot.prefab.gameObject.name;
        string name = Items.DisplayName(slot.prefab);
        // If TakeOne fails, the whole slot is emptied. If that slot was selected, the hand is
        // cleared too, so the player isn't left holding an empty slot.
        if (!Stacks.TakeOne(p, slot.itemSlotID))
        {
            Optionable<byte> selected = me.refs.items.currentSelectedSlot;
            bool wasEquipped = selected.IsSome && selected.Value == slot.itemSlotID;
            p.EmptySlot(Optionable<byte>.Some(slot.itemSlotID), true);
            if (wasEquipped) me.refs.items.EquipSlot(Optionable<byte>.None);
        }
        // Both bounds are clamped. With HideMin 0 and HideMax 20, for example, a is 1 and b is 20.
        // A maximum below the minimum collapses to the minimum.
        float a = Mathf.Max(1f, ModConfig.BingBongHideMin.Value);
        float b = Mathf.Max(a, ModConfig.BingBongHideMax.Value);
        hidden = new Hidden { Prefab = prefab, Level = level, Branch = branch, Until = Time.time + UnityEngine.Random.Range(a, b) };
        Hud.Banner("BING BONG", "Hide and seek", ChoiceScreen.Cream);
        Plugin.Log.LogInfo($"Bing Bong: hid {name} (level {level}) for {hidden.Until - Time.time:0}s.");
    }

    /// Comes back in hand after a while - or, if you died, next to your body, so dying
    /// with Bingus still gives you something to run for.
    internal static void TickHidden(Character me)
    {
        if (hidden == null) return;
        // The position is refreshed on every tick while alive, so the drop point is at most one
        // tick stale.
        if (!me.data.dead) lastAlive = me.Center;
        if (me.data.dead)
        {
            Net.SpawnItem(hidden.Prefab, lastAlive + Vector3.up * 0.5f);
            Plugin.Log.LogInfo($"Bing Bong: you died - {hidden.Prefab} dropped where you fell.");
            hidden = null;
            return;
        }
        // The item waits while the player is passed out or not fully conscious, and the record is
        // kept so a later tick can try again.
        if (Time.time < hidden.Until || !me.data.fullyConscious || me.data.passedOut) return;
        Item item = Items.Database.FirstOrDefault(i => i != null && i.gameObject.name == hidden.Prefab);
        if (item != null)
        {
            // The level is registered with ItemLevels before the item is created, so the new copy
            // takes the hidden item's level and branch.
            if (hidden.Level > 0) ItemLevels.Expect(item, hidden.Level, hidden.Branch);
            GameUtils.instance.InstantiateAndGrab(item, me);
            Hud.Banner("BING BONG", "Found it!", ChoiceScreen.Cream);
            Plugin.Log.LogInfo($"Bing Bong: {hidden.Prefab} came back.");
        }
        // The record is cleared even if the prefab wasn't found, so an unknown name can't block
        // Hide forever.
        hidden = null;
    }

    /// <summary>
    /// Clears the pending item with nothing returned or dropped.
    /// </summary>
    internal static void Reset() => hidden = null;

    /// Pandora's own roll, with the lunchbox's chaos values where it has them.
    private static void PandoraRoll(Character me)
    {
        // The first lunchbox in the item database supplies the chaos parameters. If there is no
        // lunchbox or it has no chaos affliction, each value falls back to the constant beside it.
        Item box = Items.Database.FirstOrDefault(i => i != null && Items.IsLunchbox(i));
        Affliction_Chaos def = box == null ? null
            : box.GetComponentsInChildren<Action_ApplyAffliction>(true)
                .Select(a => a.affliction).OfType<Affliction_Chaos>().FirstOrDefault();
        Affliction_Chaos roll = new(def?.statusAmountAverage ?? 0.4f, def?.statusAmountStandardDeviation ?? 0.3f,
            def?.averageBonusStamina ?? 0.3f, def?.standardDeviationBonusStamina ?? 0.25f);
        Rolling = true;
        try { me.refs.afflictions.AddAffliction(roll); } finally { Rolling = false; }
    }

    /// A spot on level ground within range, away from water, lava and the fog.
    private static Vector3? BlinkSpot(Character me)
    {
        // With BingBongBlinkRange 40, range is 40 × 0.625 = 25. Settings below 5 are raised to 5
        // before scaling.
        float range = Mathf.Max(5f, ModConfig.BingBongBlinkRange.Value) * M;
        Vector3 from = me.Center;
        for (int attempt = 0; attempt < 24; attempt++)
        {
            Vector2 c = UnityEngine.Random.insideUnitCircle * range;
            // Samples closer than 5 × M are skipped, so each blink moves the player at least that
            // far horizontally.
            if (c.magnitude < 5f * M) continue;
            // The ray starts range + 5M above the player and is 2·range + 10M long, so it reaches
            // as far below the player as it starts above.
            Vector3 probe = new(from.x + c.x, from.y + range + 5f * M, from.z + c.y);
            if (!Physics.Raycast(probe, Vector3.down, out RaycastHit hit,
                    range * 2f + 10f * M, HelperFunctions.AllPhysicalExceptCharacter, QueryTriggerInteraction.Ignore)) continue;
            // 0.866 is cos 30°, so any surface tilted more than 30° from flat is rejected.
            if (hit.normal.y < 0.866f) continue;                 // 30 degrees: no cliff faces
            if (Mathf.Abs(hit.point.y - from.y) > range) continue;
            int layer = hit.collider.gameObject.layer;
            // Only hits on the Terrain or Map layers count. Props and other colliders are skipped.
            if (layer != LayerMask.NameToLayer("Terrain") && layer != LayerMask.NameToLayer("Map")) continue;
            string n = hit.collider.name.ToLowerInvariant();
            // Hazards are recognised only by their collider name, using a lowercase substring
            // match.
            if (n.Contains("lava") || n.Contains("water") || n.Contains("ocean")) continue;
            // The spot is lifted 1.2 units off the surface so the warp doesn't place the player
            // inside the ground.
            Vector3 spot = hit.point + Vector3.up * 1.2f;
            if (!InFog(spot)) return spot;
        }
        // Returns null after 24 failed samples, and callers treat null as no prank available.
        return null;
    }

    /// <summary>
    /// The fog sphere is cached after the first search. A destroyed Unity object compares equal to
    /// null, so the next call searches again.
    /// </summary>
    private static FogSphere fog;

    private static bool InFog(Vector3 p)
    {
        if (fog == null) fog = Object.FindFirstObjectByType<FogSphere>();
        // Returns true only when the sphere's ENABLE value is about 1 and the point is farther
        // from fogPoint than currentSize. A missing sphere counts as false.
        return fog != null && Mathf.Approximately(fog.ENABLE, 1f) && Vector3.Distance(fog.fogPoint, p) > fog.currentSize;
    }

    // ----- gifts -----------------------------------------------------------------------
    // The nearest crate's own pool - the earned ones never show up.

    private static List<Item> GiftPool()
    {
        Character me = Character.localCharacter;
        // The nearest Luggage is chosen by straight-line distance from the player. RespawnChest
        // instances are left out.
        Luggage crate = me == null ? null : Object.FindObjectsByType<Luggage>(FindObjectsSortMode.None)
            .Where(l => l != null && l is not RespawnChest)
            .OrderBy(l => Vector3.Distance(l.transform.position, me.Center)).FirstOrDefault();
        List<Item> pool = new();
        if (crate == null) return pool;
        try
        {
            // The crate is rolled at most 12 times and collection stops at 6 distinct items. A
            // roll that yields nothing, a duplicate or an excluded item just uses up one try.
            for (int i = 0; i < 12 && pool.Count < 6; i++)   // empty rolls are possible
            {
                Item x = crate.GetObjectsToSpawn(1, true)?.Where(o => o != null).Select(o => o.GetComponent<Item>())
                    .FirstOrDefault(it => it != null);
                if (x == null || pool.Contains(x) || Items.IsEarnedOnly(x) || Items.IsAmulet(x)
                    || Items.IsSkull(x) || Items.IsDagger(x) || Items.IsBookOfBones(x)
                    || CurioRelics.KindOf(x) != Curio.None) continue;
                pool.Add(x);
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning($"Bing Bong: no gift pool ({e.Message})."); return pool; }
        return pool;
    }

    private static void Gift(Character me)
    {
        List<Item> pool = GiftPool();
        if (pool.Count == 0) return;
        Item gift = pool[UnityEngine.Random.Range(0, pool.Count)];
        // With a configured chance of 0.25, for example, a quarter of gifts come at the maximum
        // level. Values outside 0 to 1 are clamped.
        bool max = UnityEngine.Random.value < Mathf.Clamp01(ModConfig.BingBongGiftMaxChance.Value);

        // If something was in hand it's dropped at your feet.
        Optionable<byte> held = me.refs.items.currentSelectedSlot;
        // The held item is unequipped and then dropped 0.6 units in front of the player, so the
        // gift's grab can fill the hand.
        if (held.IsSome && Player.localPlayer?.GetItemSlot(held.Value) is { } s && !s.IsEmpty())
        {
            me.refs.items.EquipSlot(Optionable<byte>.None);
            me.refs.items.photonView.RPC("DropItemFromSlotRPC",
                RpcTarget.All, held.Value, me.Center + me.data.lookDirection_Flat * 0.6f);
        }

        int level = 0, branch = 0;
        ItemLevels.Kind kind = ItemLevels.KindOf(gift);
        if (kind != null)
        {
            level = max ? kind.Max : kind.Min;
            // Range(1, 3) on ints returns 1 or 2, so a kind that allows both paths gets one of
            // them at random.
            branch = kind.BothPaths ? UnityEngine.Random.Range(1, 3) : kind.Branch;
            ItemLevels.Expect(gift, level, branch);
        }

        GameUtils.instance.InstantiateAndGrab(gift, me);
        // InstantiateAndGrab's result isn't waited on here. The coroutine polls the inventory
        // until the gift shows up.
        me.StartCoroutine(HoldWhenItArrives(me, gift.itemID));
        if (max) Hud.Banner("BING BONG", "A GIFT", Trees.Gold); else Hud.Banner("BING BONG", "A gift", ChoiceScreen.Cream);
        Plugin.Log.LogInfo($"Bing Bong: gave {Items.DisplayName(gift)}{(level > 0 ? $" at level {level}" : "")}{(max ? " (max)" : "")}.");
    }

    /// The grab lands a beat late - hold it up the moment it does.
    private static IEnumerator HoldWhenItArrives(Character me, ushort id)
    {
        Player p = Player.localPlayer;
        // Slots that already hold this item ID are recorded when StartCoroutine runs, before the
        // first yield, so a fresh copy can be told apart from an old one.
        HashSet<byte> before = p == null ? new() : p.itemSlots.Where(s => s != null && !s.IsEmpty() && s.prefab?.itemID == id)
            .Select(s => s.itemSlotID).ToHashSet();
        float t = 0;
        // Polls every 0.1 seconds for about 5 seconds, then stops without equipping anything.
        while (t < 5f)
        {
            yield return new WaitForSeconds(0.1f);
            if (me == null || p == null) yield break;
            // Prefer a slot that wasn't one before - but a second copy of something
            // already carried still counts, so fall back to any matching slot.
            ItemSlot got = p.itemSlots.FirstOrDefault(s => s != null && !s.IsEmpty()
                && s.prefab?.itemID == id && !before.Contains(s.itemSlotID))
                ?? p.itemSlots.FirstOrDefault(s => s != null && !s.IsEmpty() && s.prefab?.itemID == id);
            // A slot that wasn't in the snapshot is equipped at once. An older matching slot is
            // accepted only after 0.5 seconds, in case the new copy stacked into an existing one.
            if (got != null && (t >= 0.5f || !before.Contains(got.itemSlotID)))
            { me.refs.items.EquipSlot(Optionable<byte>.Some(got.itemSlotID)); yield break; }
            t += 0.1f;
        }
    }

    // ----- receiving -------------------------------------------------------------------

    internal static void Receive(int fromActor, int kind, object payload)
    {
        Character me = Character.localCharacter;
        if (me == null) return;
        // The sender's name is looked up among alive squad members. If the sender isn't found, the
        // banner just says Someone.
        Character who = Squad.Alive().FirstOrDefault(c => c.photonView?.Owner?.ActorNumber == fromActor);
        string name = who != null ? who.characterName : "Someone";

        switch (kind)
        {
            case 0: // trade evenly
                { string give = Take(Player.localPlayer, me);
                  Give(payload as string, me);
                  // Kind 1 is the reply that completes the trade. Its receiver only gives and
                  // sends nothing more, which ends the exchange.
                  Net.Bing(fromActor, 1, give);
                  Hud.Banner("BING BONG", $"{name} swapped an item with you", ChoiceScreen.Cream); }
                break;
            case 1:
                Give(payload as string, me);
                Hud.Banner("BING BONG", $"Swapped an item with {name}", ChoiceScreen.Cream); break;

            case 2:
                if (payload is Vector3 theirs) me.photonView.RPC(nameof(Character.WarpPlayerRPC), RpcTarget.All, theirs, true);
                Hud.Banner("BING BONG", $"Swapped places with {name}", ChoiceScreen.Cream); break;

            case 3: // my statuses come to you, yours to me
                if (payload is float[] yours)
                {
                    // The local statuses are cloned and sent before SetStatuses overwrites them.
                    // In the reverse order, the sender would get its own values back.
                    Net.Bing(fromActor, 4, (float[])me.refs.afflictions.currentStatuses.Clone());
                    SetStatuses(me, yours);
                    Hud.Banner("BING BONG", $"{name} swapped bodies with you", ChoiceScreen.Cream);
                } break;
            case 4:
                if (payload is float[] nd) { SetStatuses(me, nd); Hud.Banner("BING BONG", $"Swapped bodies with {name}", ChoiceScreen.Cream); }
                break;
        }
    }

    /// Filled slots, leaving out the ones Sugar Rush has marked.
    private static IEnumerable<ItemSlot> Pocketed(Player p) =>
        p?.itemSlots?.Where(s => s != null && !s.IsEmpty() && s.prefab != null && !SugarRush.IsMarked(s.data)) ?? Enumerable.Empty<ItemSlot>();

    private static string Take(Player p, Character me)
    {
        List<ItemSlot> choices = Pocketed(p).ToList();
        if (p == null || choices.Count == 0) return "";
        ItemSlot slot = choices[UnityEngine.Random.Range(0, choices.Count)];
        string prefab = slot.prefab.gameObject.name;
        // When TakeOne succeeds the slot is left in place and only its prefab name is returned.
        if (Stacks.TakeOne(p, slot.itemSlotID)) return prefab;   // one of a stack, not its level
        Optionable<byte> held = me.refs.items.currentSelectedSlot;
        bool equipped = held.IsSome && held.Value == slot.itemSlotID;
        p.EmptySlot(Optionable<byte>.Some(slot.itemSlotID), true);
        if (equipped) me.refs.items.EquipSlot(Optionable<byte>.None);
        return prefab;
    }

    private static void Give(string prefab, Character me)
    {
        // Empty or null names come from a side that had nothing to give, so no item is created.
        if (string.IsNullOrEmpty(prefab)) return;
        // Items are matched by prefab GameObject name. A name not in the database is dropped
        // silently.
        Item item = Items.Database.FirstOrDefault(i => i != null && i.gameObject.name == prefab);
        if (item != null) GameUtils.instance.InstantiateAndGrab(item, me);
    }

    private static void SetStatuses(Character me, float[] to)
    {
        CharacterAfflictions a = me.refs.afflictions;
        float[] now = a.currentStatuses;
        // Each status moves by its difference. For example, with now 0.2 and target 0.5, 0.3 is
        // added. The loop stops at the shorter array's length.
        for (int i = 0; i < now.Length && i < to.Length; i++)
        {
            if (Kept.Contains(i)) continue;
            float d = to[i] - now[i];
            // Increases go through AddStatus with four extra flags, and decreases go through
            // SubtractStatus with the positive amount.
            if (d > 0) a.AddStatus((CharacterAfflictions.STATUSTYPE)i, d, false, true, true, true);
            else if (d < 0) a.SubtractStatus((CharacterAfflictions.STATUSTYPE)i, -d);
        }
    }

    /// Status slots that don't trade places between bodies; everything else does.
    private static readonly HashSet<int> Kept = new()
    { 7, 9, 12, 13 };
}
