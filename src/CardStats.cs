/*
 * Builds the text for perk cards from live item data. Tree turns a tree level's LevelDef into body
 * lines by reading components off the granted item and passing their values through the Stats
 * scaling helpers. Fusion does the same for recipe cards, keyed by recipe id. Both fall back to
 * the hand-written Desc when no lines come out, and also when anything throws, in which case a
 * warning is logged. Lines picks one case per tree id, and small helpers phrase status names,
 * speed boosts, medkit tiers and lift strength. A separate Flicker component animates a text's
 * alpha every frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Peak.Afflictions;
using UnityEngine;

namespace PeakRoguelike
{
    /// <summary>
    /// Works out every number on a card, from the tree's own variables and
    /// the item, so the card cannot drift from what the item does.
    /// </summary>
    internal static class CardStats
    {
        /// <summary>
        /// Caches the vanilla balloon pop time read by VanillaBalloonSeconds. A value of zero or
        /// below counts as not yet read, so the prefab lookup runs again on the next call.
        /// </summary>
        private static float balloonSeconds;

        /// <summary>The body shown on a leveled card.</summary>
        public static string Tree(TreeDef tree, LevelDef def, int level, int branch)
        {
            // The whole build sits in a try so a card always gets a body: an exception from item
            // lookups or stat helpers is logged and the level's plain Desc is shown instead.
            try
            {
                // Lines returns null when the level grants no item or the item can't be found, and
                // tree.Id picks which stat case runs.
                List<string> detail = Lines(tree.Id, def, level, branch);
                if (detail == null || detail.Count == 0)
                {
                    // With no computed lines (no item, an id with no case, or a case whose
                    // components were missing), the hand-written description stands unchanged.
                    return def.Desc;
                }
                // Evolution is detected from the "Evolves!" prefix of Desc. Its announcement goes
                // first because the computed lines replace the Desc text that carried it.
                if (IsEvolution(def))
                {
                    detail.Insert(0, EvolveLine(def));
                }
                // The fusion and fork notes also live only as phrases inside Desc, so they are
                // found there again and appended after the stat lines.
                if (def.Desc.Contains("Fusion-ready"))
                {
                    detail.Add("Fusion-ready.");
                }
                if (def.Desc.Contains("forks next"))
                {
                    detail.Add("The path forks next.");
                }
                // For example, ["Holds for good."] plus a fork note joins into a two-line body.
                return string.Join("\n", detail);
            }
            catch (Exception e)
            {
                // Only the exception message is logged, not its stack trace.
                Plugin.Log.LogWarning("Card stats for " + def.Name + " failed: " + e.Message);
                return def.Desc;
            }
        }

        /// <summary>
        /// This prefix test is case-sensitive. CardSpec.Evolves checks for "Evolves" anywhere in
        /// the body, so a body that starts with EvolveLine still reads as evolving there.
        /// </summary>
        public static bool IsEvolution(LevelDef def) => def.Desc.StartsWith("Evolves!");

        /// <summary>
        /// The new item's name sits on its own line under a fixed first line, and Tree inserts this
        /// as the first entry of the body.
        /// </summary>
        public static string EvolveLine(LevelDef def) => "Evolves into a new item:\n" + def.Name;

        /// <summary>
        /// lv is the level and br the caller's branch. Every case reads components from the granted
        /// item, and an id with no case returns an empty list.
        /// </summary>
        private static List<string> Lines(TreeId id, LevelDef def, int lv, int br)
        {
            Item item = def.Grants != null ? Items.Find(def.Grants) : null;
            if (item == null)
            {
                return null;
            }
            // A level pinned to a branch uses it for every stat helper below. For example, Branch
            // 2 with br 1 computes as branch 2, while Branch 0 keeps the caller's br.
            br = def.Branch != 0 ? def.Branch : br;
            List<string> lines = new List<string>();

            switch (id)
            {
                case TreeId.Rope:
                {
                    // Rope items come in two kinds: a spool is checked first, and the shooter path
                    // is used only when there is no RopeSpool.
                    RopeSpool spool = item.GetComponent<RopeSpool>();
                    if (spool != null)
                    {
                        // Spacing is read through TreePatches so the metres shown match the
                        // spacing the spool uses once patched.
                        float spacing = TreePatches.RopeSpacing(spool);
                        // RopeSegments returns null when the level sets no length of its own. In
                        // that case the spool's starting fuel is shown, plus a per-rope cap. With
                        // a value, 40 segments at spacing 0.25 passes 10 into Stats.Metres.
                        float? segments = Stats.RopeSegments(spool.isAntiRope, lv, br, spool.ropeStartFuel, spacing);
                        string kind = spool.isAntiRope ? "floating rope" : "rope";
                        if (segments.HasValue)
                        {
                            lines.Add(Amount.Metres(Stats.Metres(segments.Value * spacing)) + " of " + kind);
                        }
                        else
                        {
                            lines.Add(Amount.Metres(Stats.Metres(spool.ropeStartFuel * spacing)) + " of " + kind);
                            // If the starting fuel is more than Rope.MaxSegments, the per-rope
                            // line shows the cap instead of the full fuel.
                            lines.Add("Up to " + Amount.Metres(Stats.Metres(Mathf.Min(spool.ropeStartFuel, Rope.MaxSegments) * spacing)) + " per rope.");
                        }
                        if (!spool.isAntiRope)
                        {
                            // A null snap time means the rope never snaps at this level.
                            float? snap = Stats.RopeSnapSeconds(lv);
                            lines.Add(snap.HasValue
                                ? "Snaps after " + Amount.Seconds(snap.Value) + " of climbing."
                                : "Holds for good.");
                        }
                        else if (lv < 4)
                        {
                            // A floating rope only says it floats below level 4; from level 4 on,
                            // no extra line is added.
                            lines.Add("Floats upward.");
                        }
                    }
                    else
                    {
                        RopeShooter shooter = item.GetComponent<RopeShooter>();
                        if (shooter != null)
                        {
                            // The shooter's length is maxLength times the scale that ShooterScale
                            // returns for this level and branch, converted by Stats.Metres.
                            float length = Stats.Metres(shooter.maxLength * Stats.ShooterScale(item, lv, br, shooter.maxLength));
                            bool anti = Items.IsAntiRopeShooter(item);
                            lines.Add("Fires a " + Amount.Metres(length) + " " + (anti ? "floating" : "anchored") + " rope.");
                            if (anti)
                            {
                                lines.Add("Still fuses as a cannon.");
                            }
                        }
                    }
                    break;
                }
                case TreeId.Piton:
                {
                    // A null release time means the piton holds without cracking.
                    float? release = Stats.PitonSeconds(lv);
                    lines.Add(release.HasValue
                        ? "Holds you " + Amount.Seconds(release.Value) + ", then cracks."
                        : "Holds for good.");
                    break;
                }
                case TreeId.Glider:
                {
                    // Passing true also finds an inactive Glider child, so a glider that is
                    // disabled on the prefab still gives stats.
                    Glider glide = item.GetComponentInChildren<Glider>(true);
                    if (glide != null)
                    {
                        // Glide time comes from the level, the glider's stamina use and its extra
                        // opening cost.
                        float seconds = Stats.GlideSeconds(lv, glide.stamUse, glide.extraOpeningCost);
                        lines.Add("Glides " + Amount.Seconds(seconds) + " on a full stamina bar.");
                        // Lift picks a word from the share: below 0.5 is Weak, below 0.95 is
                        // Steady, anything else is Full. For example, 0.7 reads "Steady lift."
                        lines.Add(Lift(Stats.GliderLift(lv)) + " lift.");
                    }
                    break;
                }
                case TreeId.Balloons:
                {
                    bool bunch = Items.IsBalloonBunch(item);
                    // A flight time of zero or less means the balloons only slow the fall, so the
                    // vanilla pop time is shown. Otherwise the rise distance is BalloonRiseSpeed
                    // times the flight seconds.
                    float flight = Stats.BalloonFlight(bunch, lv);
                    string kind = bunch ? "A whole bunch" : (Stats.BalloonTies(lv) > 1 ? "Two balloons" : "One balloon");
                    if (flight <= 0f)
                    {
                        lines.Add(kind + ": slows your fall for " + Amount.Seconds(VanillaBalloonSeconds) + ".");
                    }
                    else
                    {
                        lines.Add(kind + ": flies you up to " + Amount.Metres(Stats.Metres(Stats.BalloonRiseSpeed * flight)) + " over " + Amount.Seconds(flight) + ".");
                    }
                    // The pop hint is shown only when the pop-jump setting is positive.
                    if (ModConfig.BalloonPopJump.Value > 0f)
                    {
                        lines.Add("Jump to pop one.");
                    }
                    break;
                }
                case TreeId.Bandage:
                {
                    // Medkits get their own tiered lines. The use-time line after this if/else
                    // applies to both medkits and bandages.
                    if (Items.IsMedKit(item))
                    {
                        Medkit(lines, lv, br);
                    }
                    else
                    {
                        // Only the first value of Potency, the strength scale, is used here.
                        float scale = Stats.Potency(item, lv, br).Item1;
                        // Heals are the negative changeAmount entries, skipping those flagged
                        // ifSkeleton. Each is scaled and snapped by SnapStatus.
                        var heals = item.GetComponents<Action_ModifyStatus>().Where(a => a.changeAmount < 0f && !a.ifSkeleton)
                            .Select(a => (status: a.statusType, amount: Stats.SnapStatus(a.changeAmount, scale))).ToList();
                        // Grouping by the amount rounded to hundredths merges statuses healed
                        // equally into one line. For example, 0.25 injury and 0.25 poison give a
                        // single line naming "your injury and poison".
                        foreach (var group in heals.GroupBy(h => Mathf.Round(h.amount * 100f)))
                        {
                            lines.Add("Heals " + Amount.Of(group.First().amount, "your " + string.Join(" and ", group.Select(h => StatusName(h.status)))) + ".");
                        }
                        if (heals.Count > 0)
                        {
                            // This line appears only when at least one heal was found.
                            lines.Add("Eases every ailment as much.");
                        }
                    }
                    float use = Stats.UseSeconds(item, lv, br, item.usingTimePrimary);
                    // Use times of 0.1 s or less count as instant and are not shown.
                    if (use > 0.1f)
                    {
                        lines.Add(Amount.Seconds(use) + " to apply.");
                    }
                    break;
                }
                case TreeId.SportsDrink:
                {
                    if (Items.IsEnergyDrink(item))
                    {
                        // Potency returns three values. The energy drink ignores the first and
                        // uses the time and fade scales for the boost length and the drowsy crash.
                        var (_, time, fade) = Stats.Potency(item, lv, br);
                        var boosts = Boosts(item).ToList();
                        if (boosts.Count > 0)
                        {
                            // With several speed boosts, the longest time and the largest crash
                            // are the ones shown.
                            float seconds = boosts.Max(b => b.totalTime);
                            float drowsy = boosts.Max(b => b.drowsyOnEnd);
                            lines.Add("Speed boost for " + Amount.Seconds(Stats.SnapTime(seconds, time)) + ".");
                            if (drowsy > 0f)
                            {
                                lines.Add("Then " + Amount.Bars(Stats.SnapCrash(drowsy, fade), "drowsiness") + ".");
                            }
                        }
                        // This line is added for every energy drink, even when no boost was found.
                        lines.Add("+ a full Sports Drink.");
                    }
                    else
                    {
                        float potency = Stats.Potency(item, lv, br).Item1;
                        // Stamina is summed over all extra-stamina actions, then scaled by
                        // StaminaFactor for this potency.
                        float stamina = item.GetComponents<Action_GiveExtraStamina>().Sum(a => a.amount);
                        if (stamina > 0f)
                        {
                            lines.Add("+" + Amount.Bars(stamina * Stats.StaminaFactor(item, potency), "bonus stamina") + ".");
                        }
                        // Each relief gets its own line, with the verb chosen by Relieves for its
                        // status.
                        foreach (Action_ModifyStatus a in item.GetComponents<Action_ModifyStatus>().Where(a => a.changeAmount < 0f && !a.ifSkeleton))
                        {
                            lines.Add(Relieves(a.statusType) + " " + Amount.Of(Stats.SnapStatus(a.changeAmount, potency), "your " + StatusName(a.statusType)) + ".");
                        }
                    }
                    break;
                }
                case TreeId.Food:
                {
                    // FoodShare scales the item's own hunger and stamina, which are each summed
                    // across components first.
                    float share = Stats.FoodShare(item, lv);
                    float hunger = item.GetComponents<Action_RestoreHunger>().Sum(a => a.restorationAmount) * share;
                    float stamina = item.GetComponents<Action_GiveExtraStamina>().Sum(a => a.amount) * share;
                    // Granola adds the Trail Mix amounts unscaled, which matches the "full Trail
                    // Mix" line below. If TrailMix can't be found, only granola's own amounts
                    // count.
                    if (Stats.IsGranola(item))
                    {
                        Item trailMix = Items.Find("TrailMix");
                        if (trailMix != null)
                        {
                            hunger += trailMix.GetComponents<Action_RestoreHunger>().Sum(a => a.restorationAmount);
                            stamina += trailMix.GetComponents<Action_GiveExtraStamina>().Sum(a => a.amount);
                        }
                    }
                    if (hunger > 0f)
                    {
                        lines.Add("Fills " + Amount.Percent(hunger) + " of your hunger.");
                    }
                    if (stamina > 0f)
                    {
                        lines.Add("+" + Amount.Percent(stamina) + " bonus stamina.");
                    }
                    (float injury, int glass) = Stats.FoodMend(item, lv);
                    if (injury > 0f)
                    {
                        lines.Add("Heals " + Amount.Percent(injury) + " of your injury.");
                    }
                    if (glass > 0)
                    {
                        lines.Add($"Removes {glass}% of your glass.");
                    }
                    if (Stats.IsGranola(item))
                    {
                        lines.Add("Includes a full Trail Mix.");
                    }
                    if (Stats.IsAirlineFood(item))
                    {
                        lines.Add("Doesn't stack.");
                    }
                    break;
                }
                case TreeId.Antidote:
                {
                    // The setting is a percent clamped to a 0..1 share. For example, 30 becomes
                    // 0.3 and 150 becomes 1.
                    float points = Mathf.Clamp01(ModConfig.AntidotePoints.Value / 100f);
                    // The count is at least one sip, even when totalUses is zero or negative.
                    int uses = Mathf.Max(1, item.totalUses);
                    lines.Add($"Each of {uses} sips eases {Amount.Of(points, "your worst ailments")}.");
                    // Extras add up with level: level 2 adds the injury line, and level 3 adds the
                    // hunger line as well.
                    if (lv >= 2)
                    {
                        lines.Add("And heals " + Amount.Of(points, "your injury") + ".");
                    }
                    if (lv >= 3)
                    {
                        lines.Add("And fills " + Amount.Of(points, "your hunger") + ".");
                    }
                    // Cooling sums the negative Hot changes and flips the sign. For example, -0.2
                    // and -0.1 give 0.3.
                    float cools = -item.GetComponents<Action_ModifyStatus>().Where(a => a.statusType == CharacterAfflictions.STATUSTYPE.Hot && a.changeAmount < 0f).Sum(a => a.changeAmount);
                    if (cools > 0f)
                    {
                        lines.Add("Cools " + Amount.Of(cools, "your heat") + ".");
                    }
                    break;
                }
                case TreeId.Light:
                {
                    Lantern lantern = item.GetComponent<Lantern>();
                    if (lantern != null)
                    {
                        lines.Add("Burns " + Amount.Seconds(Stats.LanternSeconds(lv, lantern.startingFuel)) + ".");
                        Peak.GloomSafeZone safe = item.GetComponent<Peak.GloomSafeZone>();
                        if (safe != null && safe.statusProtectionRadius > 0f)
                        {
                            // The glow line appears only when the safe zone has a positive radius,
                            // which GlowScale then scales for the level.
                            lines.Add("Glows " + Amount.Metres(Stats.Metres(safe.statusProtectionRadius * Stats.GlowScale(lv, safe.statusProtectionRadius))) + " around you.");
                        }
                    }
                    break;
                }
            }
            return lines;
        }

        private static string Lift(float share)
        {
            if (share < 0.5f)
            {
                return "Weak";
            }
            return share < 0.95f ? "Steady" : "Full";
        }

        private static IEnumerable<Affliction_FasterBoi> Boosts(Item p)
        {
            // OfType keeps only the speed-boost afflictions among everything the item applies.
            return p.GetComponents<Action_ApplyAffliction>().Select(a => a.affliction).OfType<Affliction_FasterBoi>();
        }

        private static void Medkit(List<string> l, int lv, int br)
        {
            // KitStep turns level and branch into a tier. Tier 1 or below heals the HolyFirstStep
            // share, and higher tiers heal fully.
            int step = Stats.KitStep(lv, br);
            float heal = step <= 1 ? Stats.HolyFirstStep : 1f;
            // Branch 2 is the converting path. Tier 3 and up turns injury into drowsiness and
            // shatters glass, while lower tiers convert the heal share into poison. The return
            // skips every healing line below.
            if (br == 2)
            {
                if (step >= 3)
                {
                    l.Add("Turns all of your injury into drowsiness.");
                    l.Add("Shatters your glass.");
                    if (ModConfig.TopKitHunger.Value > 0f)
                    {
                        // The setting is a fraction, so 0.5 prints as "Fills 50% of your hunger."
                        l.Add($"Fills {ModConfig.TopKitHunger.Value * 100f:0}% of your hunger.");
                    }
                }
                else
                {
                    l.Add("Turns " + Amount.Of(heal, "your injury and glass") + " into poison.");
                }
                return;
            }
            l.Add("Heals " + Amount.Of(heal, "your injury") + ".");
            l.Add("Cures " + Amount.Of(heal, "every ailment") + ".");
            if (step >= 3)
            {
                l.Add(Amount.Seconds(ModConfig.HolyShieldSeconds.Value) + " of invincibility.");
                l.Add("A scout who passes out finds one beside them.");
                if (ModConfig.TopKitHunger.Value > 0f)
                {
                    l.Add($"Fills {ModConfig.TopKitHunger.Value * 100f:0}% of your hunger.");
                }
                if (ModConfig.TopKitGlass.Value > 0)
                {
                    // TopKitGlass is already a whole percent and is printed without scaling.
                    l.Add($"Removes {ModConfig.TopKitGlass.Value}% of your glass.");
                }
            }
        }

        private static string StatusName(CharacterAfflictions.STATUSTYPE s)
        {
            // Hot and Drowsy get friendlier words, and any other status uses its lowercase enum
            // name, for example Poison becomes "poison".
            return s == CharacterAfflictions.STATUSTYPE.Hot ? "heat" : s == CharacterAfflictions.STATUSTYPE.Drowsy ? "drowsiness" : s.ToString().ToLowerInvariant();
        }

        private static string Relieves(CharacterAfflictions.STATUSTYPE s)
        {
            // Unlisted statuses fall back to the verb "Heals".
            return s == CharacterAfflictions.STATUSTYPE.Hot ? "Cools" : s == CharacterAfflictions.STATUSTYPE.Cold ? "Warms" : s == CharacterAfflictions.STATUSTYPE.Drowsy ? "Clears" : s == CharacterAfflictions.STATUSTYPE.Hunger ? "Fills" : "Heals";
        }

        private static float VanillaBalloonSeconds
        {
            get
            {
                if (balloonSeconds > 0f)
                {
                    return balloonSeconds;
                }
                try
                {
                    // The pop time is read once from the TiedBalloon prefab. A missing prefab or
                    // component, or a throwing load, falls back to 10 seconds.
                    GameObject prefab = Resources.Load<GameObject>("TiedBalloon");
                    balloonSeconds = prefab != null && prefab.GetComponent<TiedBalloon>() != null ? prefab.GetComponent<TiedBalloon>().popTime : 10f;
                }
                catch
                {
                    balloonSeconds = 10f;
                }
                return balloonSeconds;
            }
        }

        /// <summary>A recipe card for an item no tree levels.</summary>
        public static string Fusion(Recipe r)
        {
            try
            {
                // A null from FusionText, for an unknown id or a missing component, shows the
                // recipe's own Desc.
                return FusionText(r) ?? r.Desc;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Card stats for " + r.Name + " failed: " + e.Message);
                return r.Desc;
            }
        }

        private static string FusionText(Recipe r)
        {
            // The result item may be null. The cases that need its components return null so the
            // card falls back.
            Item result = r.Result != null ? Items.Find(r.Result) : null;
            switch (r.Id)
            {
                case "jetpack":
                {
                    JetpackItem jet = result?.GetComponent<JetpackItem>();
                    if (jet == null)
                    {
                        return null;
                    }
                    // Thrust time is starting fuel divided by the vanilla decay, floored at 0.1 so
                    // it never divides by zero, times the craft twist. For example, fuel 10, decay
                    // 2 and twist 1.5 give 7.5 s.
                    float thrust = jet.startingFuel / Mathf.Max(0.1f, CraftPatches.VanillaJetpackDecay) * Crafts.Twist(CraftId.Jetpack);
                    return Amount.Seconds(thrust) + " of thrust per tank.";
                }
                case "lollipop":
                {
                    if (result == null)
                    {
                        return null;
                    }
                    var boosts = result.GetComponents<Action_ApplyAffliction>().Select(a => a.affliction).OfType<Affliction_InfiniteStamina>().ToList();
                    // With no infinite-stamina afflictions, 8 seconds is shown. A missing drowsy
                    // part counts as 0, which prints the plain "Then drowsy."
                    float free = boosts.Select(a => a.totalTime).DefaultIfEmpty(8f).Max();
                    float crash = boosts.Select(a => a.drowsyAffliction?.totalTime ?? 0f).DefaultIfEmpty().Max();
                    return "Infinite stamina and invincible\nfor " + Amount.Seconds(free) + "." +
                        (crash > 0f ? "\nThen " + Amount.Seconds(crash) + " of drowsiness." : "\nThen drowsy.");
                }
                case "sugarrush":
                {
                    Item drink = Items.Find("EnergyDrink");
                    // Sugar rush borrows the energy drink's longest speed boost. If the drink or
                    // its boost is missing, the speed line is left out.
                    float boost = drink != null ? Boosts(drink).Select(b => b.totalTime).DefaultIfEmpty().Max() : 0f;
                    float free = ModConfig.SugarRushSeconds.Value;
                    return (boost > 0f ? "Speed boost for " + Amount.Seconds(boost) + ".\n" : "") +
                        "Infinite stamina and invincible for " + Amount.Seconds(free) + ".\nThen you pass out - and wake healed.";
                }
                case "faerie":
                {
                    Lantern lantern = result?.GetComponent<Lantern>();
                    if (lantern == null)
                    {
                        return null;
                    }
                    // One twist factor scales both the burn time and the field radius.
                    float scale = Crafts.Twist(CraftId.FaerieLantern);
                    float seconds = lantern.startingFuel * scale;
                    StatusField field = result.GetComponent<StatusField>();
                    return field == null
                        ? "Heals and warms scouts around you.\nBurns " + Amount.Seconds(seconds) + "."
                        : "Heals and warms scouts within " + Amount.Metres(Stats.Metres(field.radius * scale)) + ".\nBurns " + Amount.Seconds(seconds) + ".";
                }
                case "chain":
                {
                    // Use counts come from config, and the length or range is shown only when the
                    // result has the matching component.
                    int uses = ModConfig.ChainLauncherUses.Value;
                    VineShooter shooter = result?.GetComponent<VineShooter>();
                    return shooter == null
                        ? $"Fires a climbable chain.\n{uses} shots."
                        : $"Fires a {Amount.Metres(Stats.Metres(shooter.maxLength))} climbable chain.\n{uses} shots.";
                }
                case "rescue":
                {
                    int uses = ModConfig.RescueClawUses.Value;
                    RescueHook rescue = result?.GetComponent<RescueHook>();
                    return rescue == null
                        ? $"Grabs a scout or a wall and pulls.\n{uses} uses."
                        : $"Grabs a scout or a wall\nup to {Amount.Metres(Stats.Metres(rescue.range))} away.\n{uses} uses.";
                }
                case "antigrav":
                {
                    int uses = ModConfig.AntiGravUses.Value;
                    Peak.Action_RaycastSpawnSomething launcher = result?.GetComponent<Peak.Action_RaycastSpawnSomething>();
                    return launcher == null
                        ? $"Fires a low-gravity bubble.\n{uses} shots."
                        : $"Fires a low-gravity bubble\nup to {Amount.Metres(Stats.Metres(launcher.maxDistance))} away.\n{uses} shots.";
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Makes a text pulse softly, with an occasional glitchy dip.
    /// </summary>
    internal class Flicker : MonoBehaviour
    {
        private TMPro.TMP_Text text;

        private void Awake()
        {
            // The component needs a TMP_Text on the same object, because Update writes to it every
            // frame.
            text = GetComponent<TMPro.TMP_Text>();
        }

        private void Update()
        {
            // Unscaled time keeps the pulse running while the game's time scale is zero.
            float t = Time.unscaledTime;
            // Two sines at different rates give alpha between 0.56 and 1.0, since 0.78 ± 0.17 ±
            // 0.05.
            float alpha = 0.78f + 0.17f * Mathf.Sin(t * 2.1f) + 0.05f * Mathf.Sin(t * 7.3f);
            // When the slow noise is above 0.82, the text dips to 45%. For example, an alpha of
            // 0.9 drops to 0.405.
            if (Mathf.PerlinNoise(t * 3f, 0.37f) > 0.82f)
            {
                alpha *= 0.45f;
            }
            text.alpha = alpha;
        }
    }
}
