using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;

namespace PeakRoguelike
{
    // A supply drop: a networked copy of one of the level's own crates (Plain, Big, Explorer's, Clown
    // or Ancient), spawned through this prefab pool. While it falls it can't be opened, and it's named
    // "Supply Drop" unless it's an Ancient one. Timed drops go to the least-equipped scout of each
    // group; flare drops land near where the caller is looking.
    [HarmonyLib.HarmonyPatch]
    internal class SupplyDrop : IPunPrefabPool
    {
        const string Prefix = "prl.SupplyDrop."; // "<kind>" after it: Plain, Big, Explorer, Clown, Ancient
        const float M = 0.625f; // metres to scene units
        static string gasScene = ""; // the scene last checked for crates that set something off when opened
        readonly IPunPrefabPool inner;

        SupplyDrop(IPunPrefabPool inner) { this.inner = inner; }

        internal static void Install()
        {
            var current = PhotonNetwork.PrefabPool ?? new DefaultPool();
            if (current is SupplyDrop) return;
            PhotonNetwork.PrefabPool = new SupplyDrop(current);
        }

        // Put back whenever a crate wakes, in case the pool was replaced in the meantime.
        [HarmonyLib.HarmonyPostfix, HarmonyLib.HarmonyPatch(typeof(Luggage), "Awake")]
        static void KeepPool() => Install();

        // The crate copy: the template is deactivated while it's copied, so the copy comes out inactive.
        public GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation)
        {
            if (!prefabId.StartsWith(Prefix)) return inner.Instantiate(prefabId, position, rotation);

            var kind = Enum.TryParse<DropKind>(prefabId.Substring(Prefix.Length), out var k) ? k : DropKind.Plain;
            var template = Template(kind, position);
            if (template == null) { Plugin.Log.LogWarning("Supply drop: no crate in this level to copy."); return null; }

            // PUN expects a pooled object to come back inactive, so the template is switched off
            // while it's copied and switched back on only if it was active before.
            var wasActive = template.gameObject.activeSelf;
            if (wasActive) template.gameObject.SetActive(false);
            var go = UnityEngine.Object.Instantiate(template.gameObject, position, rotation);
            if (wasActive) template.gameObject.SetActive(true);
            go.name = "Supply Drop (" + template.displayName + ")";
            // The copy sits at the scene root, so it takes the template's world scale.
            var localScale = template.transform.localScale;
            var worldScale = template.transform.lossyScale;
            // Example: a crate at local scale 1 under a parent scaled 2 has world scale 2, so the
            // root-level copy gets local scale 2 and keeps its size.
            go.transform.localScale = worldScale;
            Plugin.Log.LogInfo($"Supply drop: size from {template.gameObject.name} - its scale {localScale}, world {worldScale}, parent '{(template.transform.parent != null ? template.transform.parent.name : "none")}'; copy set to {go.transform.localScale}.");

            // The copy starts with the template's view IDs, so they're zeroed, and sceneViewId
            // too, so PUN hands out fresh room IDs instead of clashing with the original crate.
            var viewField = HarmonyLib.AccessTools.Field(typeof(Photon.Pun.PhotonView), "viewIdField");
            foreach (var view in go.GetComponentsInChildren<Photon.Pun.PhotonView>(true))
            {
                viewField.SetValue(view, 0); view.sceneViewId = 0;
            }

            var luggage = go.GetComponent<Luggage>();
            // A copy of a crate that was already opened would otherwise start open.
            luggage.state = Luggage.LuggageState.Closed;
            // Whatever the template set off when opened isn't carried over to the copy.
            if (luggage.activateOnOpen != null)
            {
                // Only an object inside the copy is destroyed; one elsewhere in the scene belongs
                // to the template and is left alone, but the copy drops its reference either way.
                if (luggage.activateOnOpen.transform.IsChildOf(go.transform))
                    UnityEngine.Object.Destroy(luggage.activateOnOpen);
                luggage.activateOnOpen = null;
            }
            go.AddComponent<SkyDrop>();
            Plugin.Log.LogInfo($"Supply drop: built from {template.displayName} ({template.gameObject.name}).");
            return go;
        }

        public void Destroy(GameObject gameObject)
        {
            if (gameObject != null && gameObject.GetComponent<SkyDrop>() != null)
            {
                UnityEngine.Object.Destroy(gameObject);
                return;
            }
            inner.Destroy(gameObject);
        }

        // How many spawn spots a crate has - in weighted mode, the largest of its weighted sets.
        static int Spots(Luggage l)
        {
            try
            {
                return l.spawnPointMode != Spawner.SpawnPointMode.Default
                    ? (l.weightedSpawnSpots?.Select(w => w.spawnSpots?.Count ?? 0).DefaultIfEmpty(0).Max() ?? 0)
                    : (l.spawnSpots?.Count ?? 0);
            }
            catch { return 0; }
        }

        // A crate's kind: Ancient, or else from its name.
        static DropKind KindOf(Luggage l)
        {
            var n = (l.displayName ?? "").ToLowerInvariant();
            // Checked before the name, so an Ancient crate with "big" in its name still counts as
            // Ancient.
            if (Blessing.IsAncient(l)) return DropKind.Ancient;
            return n.Contains("big") ? DropKind.Big : n.Contains("explorer") ? DropKind.Explorer : n.Contains("clown") ? DropKind.Clown : DropKind.Plain;
        }

        // The crate to copy: a same-kind crate nearest the drop - for a Plain drop with no plain
        // Luggage in the level, any crate that isn't Ancient.
        static Luggage Template(DropKind kind, Vector3 near)
        {
            // Only exact Luggage, inactive ones included, and never an existing drop, so drops
            // aren't copied from drops.
            var all = UnityEngine.Object.FindObjectsOfType<Luggage>(true)
                .Where(l => l != null && l.GetType() == typeof(Luggage) && l.GetComponent<SkyDrop>() == null).ToList();
            // Plain means a crate named exactly "Luggage", since KindOf would call any unmatched
            // name Plain.
            var candidates = kind == DropKind.Plain ? all.Where(l => l.displayName == "Luggage").ToList() : all.Where(l => KindOf(l) == kind).ToList();
            if (candidates.Count == 0 && kind == DropKind.Plain)
                candidates = all.Where(l => !Blessing.IsAncient(l)).ToList();
            return candidates.OrderBy(l => Vector3.Distance(l.transform.position, near)).FirstOrDefault();
        }

        // What lands for a flare, by the configured chances - or none at all.
        static DropKind? FlareKind(Vector3 at)
        {
            var pool = new[]
            {
                (DropKind.Big, ModConfig.FlareBigChance.Value),
                (DropKind.Explorer, ModConfig.FlareExplorerChance.Value),
                (DropKind.Clown, ModConfig.FlareClownChance.Value),
                (DropKind.Ancient, ModConfig.FlareAncientChance.Value),
            }.Where(x => x.Item2 > 0 && Template(x.Item1, at) != null).ToList();
            if (pool.Count == 0) return null;
            // Example: chances Big 1 and Explorer 3 give a total of 4; a roll of 2.5 passes Big
            // (2.5 >= 1), drops to 1.5 and lands on Explorer. Plain never lands for a flare.
            var roll = UnityEngine.Random.value * pool.Sum(x => x.Item2);
            foreach (var (kind, chance) in pool) { if (roll < chance) return kind; roll -= chance; }
            // Random.value can return exactly 1, making `roll` equal the total so that no branch
            // matches; the last kind takes that case.
            return pool[pool.Count - 1].Item1;
        }

        // A flat spot on terrain or map ground between `min` and `max` from `around`, within 60 degrees
        // of `toward` if it's given, and not far above or below it.
        internal static Vector3? Spot(Vector3 around, Vector3 toward, float min, float max)
        {
            toward = Vector3.ProjectOnPlane(toward, Vector3.up);
            // A near-vertical or zero look gives no heading, and any direction is tried.
            var aim = toward.sqrMagnitude > 0.01f;
            var heading = aim ? Mathf.Atan2(toward.x, toward.z) * Mathf.Rad2Deg : 0f;
            const float lift = 50f;
            for (var attempt = 0; attempt < 24; attempt++)
            {
                var ang = (aim ? heading + UnityEngine.Random.Range(-60f, 60f) : UnityEngine.Random.Range(0f, 360f)) * Mathf.Deg2Rad;
                var dist = UnityEngine.Random.Range(min, max);
                // The ray starts 50 units up and runs 100 down, so it reaches ground within 50
                // either way; the hit must then be within 25 m (15.625 units) of `around`'s
                // height.
                var start = new Vector3(around.x + Mathf.Sin(ang) * dist, around.y + lift, around.z + Mathf.Cos(ang) * dist);
                // 0.866 is cos 30 degrees, so slopes steeper than 30 degrees are refused.
                if (Physics.Raycast(start, Vector3.down, out var hit, lift * 2f, HelperFunctions.AllPhysicalExceptCharacter, QueryTriggerInteraction.Ignore)
                    && hit.normal.y >= 0.866f && Mathf.Abs(hit.point.y - around.y) <= 25f * M
                    && hit.collider.gameObject.layer is int layer && (layer == UnityEngine.LayerMask.NameToLayer("Terrain") || layer == UnityEngine.LayerMask.NameToLayer("Map")))
                    return hit.point;
            }
            // Null after 24 misses.
            return null;
        }

        // A flare, from one of the squad: the host answers it, landing a crate near where they're looking.
        internal static void Request(Vector3 at, Vector3 look, string caller)
        {
            // Offline or as host the drop is made here; a guest asks the host.
            if (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient) FlareDrop(at, look, caller);
            else Net.SupplyDrop(at, look, caller);
        }

        internal static void FlareDrop(Vector3 at, Vector3 look, string caller)
        {
            // The pool must be in place before the room object is built.
            Install();
            var kind = FlareKind(at);
            if (kind == null)
            {
                Plugin.Log.LogInfo("Supply drop: no Big / Explorer's / Clown / Ancient Luggage in this level to copy - the flare goes unanswered.");
                Hud.Toast("The flare went unanswered", ChoiceScreen.Muted);
                return;
            }
            // Fallback 8 m (5 units) ahead; a look straight up or down flattens to zero, so it
            // falls straight below `at`.
            var ground = Spot(at, look, 6f * M, 10f * M) ?? Below(at + Vector3.ProjectOnPlane(look, Vector3.up).normalized * 8f * M);
            Spawn(kind.Value, DropStyle.Float, ground, caller);
        }

        static Vector3 Below(Vector3 at)
        {
            var start = at + Vector3.up * 2f * M;
            // 25 units down from 1.25 above; with no hit, `at` is used as it is.
            return Physics.Raycast(start, Vector3.down, out var hit, 25f, HelperFunctions.AllPhysicalExceptCharacter, QueryTriggerInteraction.Ignore) ? hit.point : at;
        }

        // The drop as a room object, landing a few seconds from now, possibly trapped if the level has
        // a crate that sets something off. `pickers` is the list of who it's for, in order.
        static void Spawn(DropKind kind, DropStyle style, Vector3 ground, string caller, int[] pickers = null)
        {
            var yaw = UnityEngine.Random.Range(0f, 360f);
            var rotation = Quaternion.Euler(0f, yaw, 0f);
            // Only a level with a crate that sets something off can produce a trapped drop.
            var trapped = GasSource(ground) != null && UnityEngine.Random.value < ModConfig.DropTrappedChance.Value;
            PhotonNetwork.InstantiateRoomObject(Prefix + kind, ground, rotation, 0, new object[]
            {
                PhotonNetwork.Time + 3d,
                caller ?? "",
                (int)style,
                (int)kind,
                pickers ?? new int[0], // favoured pickers, in order - empty for a one-scout or flare drop
                trapped,
            });
            Plugin.Log.LogInfo($"Supply drop: {kind} ({style}) for {(string.IsNullOrEmpty(caller) ? "the squad" : caller)} at {ground}{(trapped ? " - trapped (sleep gas)" : "")}.");
        }

        // The crate in this level nearest `near` that sets something off when it's opened, to rig a
        // drop with. Logged once per scene.
        internal static Luggage GasSource(Vector3 near)
        {
            var sources = UnityEngine.Object.FindObjectsOfType<Luggage>(true)
                .Where(l => l != null && l.GetType() == typeof(Luggage) && l.GetComponent<SkyDrop>() == null && l.activateOnOpen != null).ToList();
            var scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
            // The summary is logged only when the active scene changes.
            if (scene != gasScene)
            {
                gasScene = scene;
                Plugin.Log.LogInfo(sources.Count > 0
                    ? $"Supply: {sources.Count} crate(s) here set something off when opened ({string.Join(", ", sources.Select(l => l.activateOnOpen.name).Distinct())})."
                    : "Supply: no crates here set anything off when opened - no trapped drops.");
            }
            return sources.OrderBy(l => Vector3.Distance(l.transform.position, near)).FirstOrDefault();
        }

        // When each squad member last took an item card, for the timed drop's blackout - a synced
        // player property, so the host can see it for everyone.
        internal static void TookItemCard()
        {
            localItemCard = PhotonNetwork.Time;
            if (!PhotonNetwork.InRoom || PhotonNetwork.OfflineMode) return;
            // A failure to share the time is only logged; the local time is still kept.
            try { PhotonNetwork.LocalPlayer.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { { ItemCardKey, localItemCard } }); }
            catch (Exception e) { Plugin.Log.LogWarning("Item card time not shared: " + e.Message); }
        }

        const string ItemCardKey = "prl.ic";
        /// <summary>
        /// MinValue means no card taken, so the time since it is huge and never inside the
        /// blackout.
        /// </summary>
        static double localItemCard = double.MinValue;

        static double LastItemCard(Character c)
        {
            if (c.IsLocal) return localItemCard;
            // A property that's missing or not a double counts as no card.
            if (c.photonView?.Owner?.CustomProperties is var props && props != null && props.TryGetValue(ItemCardKey, out var v) && v is double d) return d;
            return double.MinValue;
        }

        // A scout's bag: how many items, and the sum of their item levels.
        static (int items, int levels) Carried(Character c)
        {
            // With no player or no slots a scout counts as empty-handed and is helped first.
            if (c.player == null || c.player.itemSlots == null) return (0, 0);
            var slots = c.player.itemSlots.Where(s => s != null && !s.IsEmpty()).ToList();
            return (slots.Count, slots.Sum(ItemLevels.LevelOf));
        }

        /// <summary>
        /// Set back to 5 at the start of each timed drop and to 30 when a recent item card holds it
        /// back.
        /// </summary>
        internal static float RetryIn = 5f;

        // The timed drop: with enough players connected, the living squad is split into groups by
        // distance and each group not entirely safe gets its own drop, favouring its members; otherwise
        // one drop for everyone. True if one got through.
        internal static bool TimedDrop()
        {
            Install();
            RetryIn = 5f;
            var scouts = Squad.Alive();
            // Counts players in the room, dead ones included, not just the living squad.
            var connected = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom?.PlayerCount ?? 1 : 1;
            if (connected < Mathf.Max(2, ModConfig.DropClusterScouts.Value)) return DropFor(scouts, null); // too few scouts to split up
            // At least 10 m, which is 6.25 units.
            var groups = Groups(scouts, Mathf.Max(10f, ModConfig.DropClusterMetres.Value) * M);
            if (groups.Count == 1) return DropFor(scouts, null);
            Plugin.Log.LogInfo($"Supply drop: {groups.Count} groups - {string.Join(" / ", groups.Select(g => string.Join(", ", g.Select(c => c.characterName))))}.");
            var sent = false;
            foreach (var group in groups)
            {
                if (group.All(Sanctuary.Safe)) continue; // everyone in this group is safe
                // Members with no owning player are left out of the pickers.
                var pickers = group.Where(c => c.photonView != null && c.photonView.Owner != null).Select(c => c.photonView.Owner.ActorNumber).ToArray();
                // `|=` doesn't short-circuit, so every group gets its try and one success is
                // enough.
                sent |= DropFor(group, pickers);
            }
            return sent;
        }

        // Scouts split into groups by distance: each group is seeded from whoever has the most company
        // and takes, nearest first, everyone within `apart` of all its members.
        static List<List<Character>> Groups(List<Character> scouts, float apart)
        {
            var left = new List<Character>(scouts);
            var groups = new List<List<Character>>();
            while (left.Count > 0)
            {
                // Ties go to whoever comes first in the list, since the ordering is stable.
                var seed = left.OrderByDescending(c => left.Count(o => o != c && Vector3.Distance(c.Center, o.Center) <= apart)).First();
                var group = new List<Character> { seed };
                left.Remove(seed);
                // A snapshot, because `left` shrinks inside the loop. A scout joins only when
                // within `apart` of every member: with apart 10, A-B 8, B-C 8 and A-C 14, C
                // doesn't join a group holding A and B.
                foreach (var c in left.OrderBy(c => Vector3.Distance(c.Center, seed.Center)).ToList())
                    if (group.All(m => Vector3.Distance(m.Center, c.Center) <= apart)) { group.Add(c); left.Remove(c); }
                groups.Add(group);
            }
            return groups;
        }

        // One group's drop, landing near its least-equipped scout. `pickers` (null for a whole-squad
        // drop) are the group's members, tried in order. True if it went.
        static bool DropFor(List<Character> scouts, int[] pickers)
        {
            var out_ = scouts.Where(c => !Sanctuary.Safe(c)).ToList();
            // An empty `out_` comes only from an all-safe squad; an empty squad still leaves
            // `helped` null.
            if (out_.Count == 0) out_ = scouts; // they're all safe: help one of them anyway
            // the least loaded: fewest items, then lowest combined level
            var helped = out_.OrderBy(c => Carried(c).items).ThenBy(c => Carried(c).levels).FirstOrDefault();
            if (helped == null || Template(DropKind.Plain, helped.Center) == null) return false; // no Luggage here to copy
            // Minutes to seconds: 2 gives 120 s; zero or below turns the blackout off.
            var window = Mathf.Max(0f, ModConfig.DropItemCardMinutes.Value) * 60f;
            var tookCard = PhotonNetwork.Time - LastItemCard(helped);
            if (window > 0 && tookCard < window) { Plugin.Log.LogInfo($"Supply drop: {helped.characterName} (carrying the least) took an item card {tookCard:0}s ago - no drop until {window:0}s."); RetryIn = 30; return false; }
            // Lean toward the current segment's campfire if there is one; otherwise anywhere nearby.
            var campfireAt = Vector3.zero;
            var map = Zorro.Core.Singleton<MapHandler>.Instance;
            if (map != null && map.segments != null)
            {
                var seg = Mathf.Clamp(map.currentSegment, 0, map.segments.Length - 1);
                var fire = map.segments[seg].segmentCampfire;
                // The direction from the scout to the fire; with no fire it stays zero, and Spot
                // aims anywhere.
                if (fire != null) campfireAt = fire.transform.position - helped.Center;
            }
            // First 15-40 m toward the fire, then 10-40 m in any direction.
            var ground = Spot(helped.Center, campfireAt, 15f * M, 40f * M) ?? Spot(helped.Center, Vector3.zero, 10f * M, 40f * M);
            if (ground == null) { Plugin.Log.LogInfo($"Supply drop: no clear landing near {helped.characterName} yet."); return false; }
            var (items, levels) = Carried(helped);
            Plugin.Log.LogInfo($"Supply drop: helping {helped.characterName} ({items} items, levels {levels})" + (pickers != null ? $", picks for {pickers.Length} scout(s) in that group." : "."));
            Spawn(DropKind.Plain, DropStyle.Float, ground.Value, "", pickers);
            return true;
        }

        // Dev panel: a timed drop now (the host drops), restarting the drop clock if one went out.
        internal static void DevTimed()
        {
            // Only the host or an offline player drops.
            if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient) return;
            if (!TimedDrop()) { Hud.Toast("No clear landing spot nearby", ChoiceScreen.Muted); return; }
            // The clock restarts only when a drop went out.
            DropClock.Reset();
        }
        internal static void DevFlare()
        {
            var me = Character.localCharacter;
            if (me == null) return;
            Request(me.Center, me.data.lookDirection_Flat, me.characterName);
        }

        // A supply drop can't be interacted with or opened while it's still falling.
        [HarmonyLib.HarmonyPrefix, HarmonyLib.HarmonyPatch(typeof(Luggage), "Interact")]
        static bool NoInteractFalling(Luggage __instance) => !SkyDrop.Falling(__instance);

        [HarmonyLib.HarmonyPrefix, HarmonyLib.HarmonyPatch(typeof(Luggage), "Interact_CastFinished")]
        static bool NoOpenFalling(Luggage __instance) => !SkyDrop.Falling(__instance);

        [HarmonyLib.HarmonyPostfix, HarmonyLib.HarmonyPatch(typeof(Luggage), "GetName")]
        static void Name(Luggage __instance, ref string __result)
        {
            // Ancient crates keep their own name.
            if (__instance == null || __instance.GetComponent<SkyDrop>() == null || Blessing.IsAncient(__instance)) return;
            __result = "Supply Drop";
        }
    }
}
