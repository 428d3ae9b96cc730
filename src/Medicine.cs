/*
 * Reshapes how healing items behave while the item-tree option is on, using Harmony patches and
 * one hidden MonoBehaviour. A prefix and postfix on Action_ModifyStatus.RunAction work as a pair:
 * the prefix saves the original changeAmount in __state and can block the game's own heal, and the
 * postfix then applies bandage, antidote and cure-all effects to the local holder. Patches on
 * Breakable.Break and Affliction_Chaos.OnApplied send their results through Net, and ReceiveSplash
 * or ReceiveRoll applies them on clients whose character is within the radius. Update runs only on
 * the master client, four times a second, and drops a first aid kit when a player passes out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Peak.Afflictions;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace PeakRoguelike
{
    [HarmonyPatch]
    internal class Medicine : MonoBehaviour
    {
        /// <summary>
        /// Keyed by Photon view ID. Remembers whether each character was passed out at the last
        /// check, so a pack drops only when a character goes from up to down.
        /// </summary>
        private readonly Dictionary<int, bool> wasDown = new Dictionary<int, bool>();
        /// <summary>
        /// Time.time of the last pack dropped per view ID. A missing entry counts as -999, so a
        /// character's first pass-out is never held back by the cooldown.
        /// </summary>
        private readonly Dictionary<int, float> lastDrop = new Dictionary<int, float>();
        private float nextLook;

        /// <summary>
        /// Ailments cleared by bandage doses and RadiantDose. The medkit branch of After skips
        /// Poison from this list.
        /// </summary>
        private static readonly CharacterAfflictions.STATUSTYPE[] Ailments =
        {
            CharacterAfflictions.STATUSTYPE.Poison, CharacterAfflictions.STATUSTYPE.Cold,
            CharacterAfflictions.STATUSTYPE.Hot, CharacterAfflictions.STATUSTYPE.Drowsy
        };

        /// <summary>
        /// Statuses an antidote sip can spend its budget on. This is the Ailments list plus Spores.
        /// </summary>
        private static readonly CharacterAfflictions.STATUSTYPE[] AntidoteAilments =
        {
            CharacterAfflictions.STATUSTYPE.Poison, CharacterAfflictions.STATUSTYPE.Cold,
            CharacterAfflictions.STATUSTYPE.Hot, CharacterAfflictions.STATUSTYPE.Drowsy, CharacterAfflictions.STATUSTYPE.Spores
        };

        /// <summary>
        /// Creates a persistent, hidden object so that Update keeps running across scene loads.
        /// Each call adds another object.
        /// </summary>
        internal static void Install()
        {
            GameObject go = new GameObject("PEAK Roguelike - Medicine");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideAndDontSave;
            go.AddComponent<Medicine>();
        }

        private static bool On => ModConfig.ItemTrees.Value;

        /// <summary>
        /// Effects apply only to a living character owned by this client, so each player's statuses
        /// are changed on one machine.
        /// </summary>
        private static bool Local(Character c) =>
            c != null && c.photonView.IsMine && !c.data.dead;

        private static bool IsDarkKit(Item item) =>
            item != null && Items.IsMedKit(item) && Stats.For(item, TreeId.Bandage).Item2 == 2;

        /// <summary>
        /// Priority.First makes this run ahead of other prefixes. Harmony still runs the postfix
        /// when this returns false, so After gets __state even when the game's own heal is skipped.
        /// The heal is blocked only for negative (healing) changes from a dark kit, or from an
        /// antidote's poison action.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        [HarmonyPatch(typeof(Action_ModifyStatus), "RunAction")]
        private static bool Before(Action_ModifyStatus __instance, out float __state)
        {
            // Assigned before any return, because the postfix reads it on every path.
            __state = __instance.changeAmount;

            if (On && __instance.changeAmount < 0f)
            {
                if (IsDarkKit(__instance.item))
                    return false;
                if (__instance.statusType == CharacterAfflictions.STATUSTYPE.Poison &&
                    Trees.Classify(__instance.item) == TreeId.Antidote)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// The budget is AntidotePoints / 100, clamped to 0..1, and is spent greedily on the worst
        /// ailment first. For example, with 40 points the budget is 0.4; Poison 0.3 and Cold 0.2
        /// lose 0.3 and 0.1. Injury and hunger relief at levels 2 and 3 take the full amount and do
        /// not draw on the budget.
        /// </summary>
        private static void AntidoteSip(Character c, int lv)
        {
            CharacterAfflictions afflictions = c.refs.afflictions;
            float full = Mathf.Clamp01(ModConfig.AntidotePoints.Value / 100f);
            float budget = full;

            foreach (CharacterAfflictions.STATUSTYPE t in AntidoteAilments.OrderByDescending(t => afflictions.GetCurrentStatus(t)))
            {
                float amount = Mathf.Min(afflictions.GetCurrentStatus(t), budget);
                // The list is sorted in descending order, so a zero here means the budget is spent
                // or every remaining status is already zero.
                if (amount <= 0f) break;
                afflictions.SubtractStatus(t, amount, false, false);
                budget -= amount;
            }

            if (lv >= 2) afflictions.SubtractStatus(CharacterAfflictions.STATUSTYPE.Injury, full, false, false);
            if (lv >= 3) afflictions.SubtractStatus(CharacterAfflictions.STATUSTYPE.Hunger, full, false, false);

            Plugin.Log.LogInfo($"Antidote (level {lv}) sip: {full - budget:0.##} off ailments" +
                               $"{(lv >= 2 ? $", {full:0.##} injury" : "")}{(lv >= 3 ? $", {full:0.##} hunger" : "")}.");
        }

        /// <summary>
        /// Acts only on healing actions (__state &lt; 0) that are not skeleton variants. An
        /// antidote sip is tied to the poison action so the item's other actions do not repeat it.
        /// Every other effect is tied only to the Injury action, which gives one effect per use.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Action_ModifyStatus), "RunAction")]
        private static void After(Action_ModifyStatus __instance, float __state)
        {
            try
            {
                Item item = __instance.item;
                if (!On || item == null || __state >= 0f || __instance.ifSkeleton) return;

                Character c = item.holderCharacter;
                if (!Local(c)) return;
                CharacterAfflictions a = c.refs.afflictions;

                if (Trees.Classify(item) == TreeId.Antidote)
                {
                    if (__instance.statusType == CharacterAfflictions.STATUSTYPE.Poison)
                        AntidoteSip(c, Stats.For(item, TreeId.Antidote).Item1);
                    return;
                }

                if (__instance.statusType != CharacterAfflictions.STATUSTYPE.Injury) return;

                if (Items.IsCureAll(item)) { RadiantDose(c); return; }
                if (Trees.Classify(item) != TreeId.Bandage) return;

                var (bLevel, mode) = Stats.For(item, TreeId.Bandage);

                if (Items.IsMedKit(item))
                {
                    // At step 3 or higher, TopKitMend always runs. A dark kit (mode 2) gets it
                    // without glass removal and then converts instead of healing.
                    int step = Stats.KitStep(bLevel, mode);

                    if (step >= 3) TopKitMend(c, mode != 2);

                    if (mode == 2) { DarkConvert(c, step); return; }

                    // At step 1 or below, each ailment except poison is reduced by
                    // Stats.HolyFirstStep; at higher steps it is reduced by a full 1.
                    float heal = step <= 1 ? Stats.HolyFirstStep : 1f;
                    foreach (CharacterAfflictions.STATUSTYPE t in Ailments)
                        if (t != CharacterAfflictions.STATUSTYPE.Poison)
                            a.SubtractStatus(t, heal, false, false);
                    if (step >= 3) Shield(c);
                    return;
                }

                // A bandage that is not a medkit turns its snapped original change into a positive
                // dose and applies it to all four ailments, poison included.
                float dose = -Stats.SnapStatus(__state, Stats.Potency(item, bLevel, mode).Item1);
                foreach (CharacterAfflictions.STATUSTYPE t in Ailments)
                    a.SubtractStatus(t, dose, false, false);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Medicine failed: " + ex.Message);
            }
        }

        /// <summary>
        /// A negative hunger setting counts as zero. Glass removal is capped at the current
        /// petrifyAmount; with TopKitGlass 5 and petrify 3, only 3 is removed. When holy is false,
        /// no glass is removed.
        /// </summary>
        private static void TopKitMend(Character c, bool holy)
        {
            CharacterAfflictions a = c.refs.afflictions;
            float hunger = Mathf.Max(0f, ModConfig.TopKitHunger.Value);
            if (hunger > 0f)
                a.SubtractStatus(CharacterAfflictions.STATUSTYPE.Hunger, hunger, false, false);

            int glass = holy ? Mathf.Min(Mathf.Max(0, ModConfig.TopKitGlass.Value), c.data.petrifyAmount) : 0;
            if (glass > 0)
                a.AddPetrify(-glass);
        }

        /// <summary>
        /// Removes 1 from Injury and from each ailment, then applies a holy TopKitMend and the
        /// shield.
        /// </summary>
        private static void RadiantDose(Character c)
        {
            CharacterAfflictions a = c.refs.afflictions;
            a.SubtractStatus(CharacterAfflictions.STATUSTYPE.Injury, 1f, false, false);
            foreach (CharacterAfflictions.STATUSTYPE t in Ailments)
                a.SubtractStatus(t, 1f, false, false);
            TopKitMend(c, true);
            Shield(c);
        }

        /// <summary>
        /// A shield time of zero or less turns the shield off.
        /// </summary>
        private static void Shield(Character c)
        {
            float seconds = ModConfig.HolyShieldSeconds.Value;
            if (seconds > 0f)
                c.refs.afflictions.AddAffliction(new Affliction_Invincibility { totalTime = seconds, isFromMilk = true }, false);
        }

        /// <summary>
        /// Removes a share of injury and of glass-curse, then measures what actually came off by
        /// comparing before and after. That amount becomes poison, or drowsiness at step 3 and
        /// above. One petrify point equals 0.01 curse. Example at step 2 with mult 1: injury 0.2 is
        /// removed, and if 10 glass falls to 0 that is 0.1 curse, so 0.3 poison is added.
        /// </summary>
        private static void DarkConvert(Character c, int step)
        {
            CharacterAfflictions a = c.refs.afflictions;
            float mult = step <= 1 ? Stats.HolyFirstStep : 1f;

            float hurt = a.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury);
            if (hurt > 0f)
                a.SubtractStatus(CharacterAfflictions.STATUSTYPE.Injury, hurt * mult, false, false);
            float injury = Mathf.Max(0f, hurt - a.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury));

            int gl = c.data.petrifyAmount;
            if (gl > 0)
                a.SubtractStatus(CharacterAfflictions.STATUSTYPE.Curse, gl * 0.01f * mult, false, false);
            float curse = Mathf.Max(0, gl - c.data.petrifyAmount) * 0.01f;

            // At step 3 and above, removed glass is not converted at all; only the injury becomes
            // drowsiness.
            if (step >= 3)
            {
                if (injury > 0f)
                    a.AddStatus(CharacterAfflictions.STATUSTYPE.Drowsy, injury, false, true);
            }
            else if (injury + curse > 0f)
            {
                a.AddStatus(CharacterAfflictions.STATUSTYPE.Poison, injury + curse, false, true);
            }

            Plugin.Log.LogInfo($"Dark medkit (step {step}): {injury:0.##} injury + {curse:0.##} glass -> {(step >= 3 ? "drowsiness, glass shattered" : "poison")}.");
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Breakable), "Break")]
        private static void Shatter(Breakable __instance)
        {
            try
            {
                if (!On || Traverse.Create(__instance).Field<bool>("alreadyBroke").Value)
                    return;
                var item = __instance.GetComponent<Item>();
                if (item == null || !Items.IsCureAll(item) || !item.photonView.IsMine) return;

                Plugin.Log.LogInfo("A Cure-All shattered: everyone near gets a full dose.");
                Net.CureAllSplash(item.transform.position, ModConfig.MedicineRadius.Value);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Cure-All splash failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Copies every healing action on the CureAll item as a full dose, then adds RadiantDose on
        /// top. Each negative thornCount removes that many thorns: -3 loops k = -3, -2, -1, which
        /// is three removals.
        /// </summary>
        internal static void ReceiveSplash(Vector3 at, float radius)
        {
            Character player = Character.localCharacter;
            if (!Local(player) || Vector3.Distance(player.Center, at) > radius)
                return;

            CharacterAfflictions a = player.refs.afflictions;
            Item cure = Items.Find("CureAll");
            if (cure != null)
            {
                foreach (var m in cure.GetComponents<Action_ModifyStatus>())
                    if (m.changeAmount < 0f && !m.ifSkeleton)
                        a.SubtractStatus(m.statusType, -m.changeAmount, false, false);
                foreach (var th in cure.GetComponents<Action_AddOrRemoveThorns>())
                    for (int k = th.thornCount; k < 0; k++)
                        a.RemoveRandomThornLinq(0);
            }

            RadiantDose(player);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Affliction_Chaos), "OnApplied")]
        private static void BeforeRoll(Affliction_Chaos __instance)
        {
            Character c = __instance.character;
            if (!On || !Local(c) || BingBongPranks.Rolling || c.data.petrifyAmount <= 0) return;

            c.refs.afflictions.SubtractStatus(CharacterAfflictions.STATUSTYPE.Curse, c.data.petrifyAmount * 0.01f, false, false);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Affliction_Chaos), "OnApplied")]
        private static void AfterRoll(Affliction_Chaos __instance)
        {
            try
            {
                Character c = __instance.character;
                if (!On || !Local(c) || BingBongPranks.Rolling) return;

                CharacterAfflictions a = c.refs.afflictions;
                int count = Enum.GetValues(typeof(CharacterAfflictions.STATUSTYPE)).Length;
                float[] roll = new float[count];
                for (int i = 0; i < count; i++)
                    if ((CharacterAfflictions.STATUSTYPE)i != CharacterAfflictions.STATUSTYPE.Curse)
                        roll[i] = a.GetCurrentStatus((CharacterAfflictions.STATUSTYPE)i);

                Plugin.Log.LogInfo($"Pandora's roll shared: {string.Join(", ", roll.Select((v, i) => new { v, i }).Where(x => x.v > 0.001f).Select(x => $"{(CharacterAfflictions.STATUSTYPE)x.i} {x.v:0.##}"))}; stamina +{c.data.extraStamina:0.##}.");
                Net.PandoraRoll(c.Center, ModConfig.MedicineRadius.Value, roll, c.data.extraStamina);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Pandora share failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Replaces this player's statuses with the shared roll: it clears everything, adds each
        /// positive value except Curse, then sets extra stamina to match.
        /// </summary>
        internal static void ReceiveRoll(Vector3 at, float radius, float[] roll, float stamina)
        {
            Character player = Character.localCharacter;
            if (!Local(player) || Vector3.Distance(player.Center, at) > radius)
                return;

            CharacterAfflictions a = player.refs.afflictions;
            a.ClearAllStatus(false, false);
            for (int i = 0; i < roll.Length; i++)
                if (roll[i] > 0f && (CharacterAfflictions.STATUSTYPE)i != CharacterAfflictions.STATUSTYPE.Curse)
                    a.AddStatus((CharacterAfflictions.STATUSTYPE)i, roll[i], false, true);
            player.SetExtraStamina(stamina);

            Plugin.Log.LogInfo("Pandora's Lunchbox opened nearby: took the same roll.");
        }

        /// <summary>
        /// Only the master client decides on drops. A cooldown of zero or less turns drops off.
        /// Example: with a 60 s cooldown and a drop at t=100, a new pass-out at t=130 is skipped.
        /// Because wasDown is updated first, staying down afterwards never triggers a drop.
        /// </summary>
        private void Update()
        {
            if (!On || !PhotonNetwork.IsMasterClient || Time.time < nextLook) return;
            nextLook = Time.time + 0.25f;

            try
            {
                float cooldown = ModConfig.PassOutKitCooldown.Value;
                foreach (Character c in Character.AllCharacters)
                {
                    if (c == null || c.isBot || c.photonView == null)
                        continue;
                    int view = c.photonView.ViewID;
                    bool down = c.data.passedOut && !c.data.dead;

                    wasDown.TryGetValue(view, out bool was);
                    wasDown[view] = down;

                    if (!down || was || cooldown <= 0f || Time.time - lastDrop.GetValueOrDefault(view, -999f) < cooldown)
                        continue;
                    if (!SquadHasRadiant())
                        continue;

                    lastDrop[view] = Time.time;
                    DropPack(c);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Pass-out pack failed: " + ex.Message);
            }
        }

        /// <summary>
        /// True when any non-bot character has the Bandage tree in mode 1 at or above that tree's
        /// mode-1 maximum.
        /// </summary>
        private static bool SquadHasRadiant() =>
            Character.AllCharacters.Any(c =>
            {
                if (c == null || c.isBot) return false;
                var (level, mode) = RunState.LevelOf(c, TreeId.Bandage);
                if (mode != 1) return false;
                TreeDef d = Trees.Get(TreeId.Bandage);
                return d != null && level >= d.MaxFor(1);
            });

        /// <summary>
        /// Spawns a room-owned first aid kit 0.75 above the character with up to 0.3 of random
        /// offset. It registers new instance data and sends it to all clients, then stamps that
        /// instance as a maxed mode-1 Bandage item. The level falls back to 6 when no tree
        /// definition is found.
        /// </summary>
        private static void DropPack(Character c)
        {
            Item pack = Items.Find("FirstAidKit");
            if (pack == null) return;
            // The prefab name is the kit's object name with "(Clone)" removed.
            string prefab = pack.gameObject.name.Replace("(Clone)", "").Trim();
            Vector3 spot = c.Center + Vector3.up * 0.75f + UnityEngine.Random.insideUnitSphere * 0.3f;

            var view = PhotonNetwork.InstantiateItemRoom(prefab, spot, UnityEngine.Random.rotation, true)?.GetComponent<PhotonView>();
            if (view == null) return;

            var instance = new ItemInstanceData(Guid.NewGuid());
            ItemInstanceDataHandler.AddInstanceData(instance);
            view.RPC("SetItemInstanceDataRPC", RpcTarget.All, instance);

            int max = Trees.Get(TreeId.Bandage)?.MaxFor(1) ?? 6;
            ItemLevels.StampPath(instance.guid, max, 1, "Radiant Health Pack dropped beside " + c.characterName);
        }
    }
}
