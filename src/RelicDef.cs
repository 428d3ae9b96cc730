/*
 * Holds one relic's record: its gem, display name, description and trigger, plus an extension
 * method that turns a trigger into its display label.
 */
using UnityEngine;

namespace PeakRoguelike
{
    // The one place every relic is named and written down. Each bind log
    // line, the relics screen, the host's tally and the hub catalog all
    // read from this, so a relic's name and what it does can't drift when
    // one of them is reworded.
    //
    // Trigger says what the effect rides OFF: changes that look and behave
    // the same but fire on a different kind of thing - items vs tools vs the
    // hunger bar - are separate gems, so seeing which one warns you it
    // isn't interchangeable with the rest.
    public class RelicDef
    {
        public RelicGem Gem;
        public string Name = "";
        public string Desc = "";
        public RelicTrigger Trigger;
    }

    internal static class RelicTriggerNames
    {
        /// <summary>
        /// Movement is shown as "Tools"; every other trigger uses its enum name as it stands.
        /// </summary>
        public static string Label(this RelicTrigger t) => t switch
        {
            RelicTrigger.Movement => "Tools",
            _ => t.ToString(),
        };
    }
}
