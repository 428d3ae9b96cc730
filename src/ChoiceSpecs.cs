using System;
using System.Collections.Generic;
using UnityEngine;

namespace PeakRoguelike
{
    /// <summary>
    /// Everything one perk card shows, so every screen draws its cards the same way.
    /// </summary>
    public class CardSpec
    {
        /// <summary>
        /// Text fields start empty rather than null, so they can be joined and searched without
        /// checks.
        /// </summary>
        public string Title = "";
        public string Tag = "";
        public UnityEngine.Color TagColor = UnityEngine.Color.white;
        public string Heading = "";
        public string Body = "";
        public string Footer = "";
        /// <summary>
        /// The default is an empty array rather than null, so there is no need to check before
        /// iterating.
        /// </summary>
        public Texture[] Ingredients = new Texture[0];
        public CardStyle Style;
        public PerkTheme Theme;
        public RelicGem Gem;
        public Texture Icon;
        public bool LevelUp;
        public bool TradeUp;
        public bool Cursed;
        public bool Withered;

        public bool Shines => LevelUp || TradeUp;

        /// <summary>
        /// When both flags are set, trade-up silver takes priority over level gold.
        /// </summary>
        public UnityEngine.Color ShineColor => TradeUp ? ChoiceScreen.TradeSilver : ChoiceScreen.LevelGold;

        /// <summary>True when the card's body announces an evolution.</summary>
        public bool Evolves => Body.Contains("Evolves");
    }

    /// <summary>Everything one perk screen needs, so each screen supplies data and actions.</summary>
    public class ScreenSpec
    {
        /// <summary>
        /// These defaults suit the usual perk pick. A screen only sets the fields it changes.
        /// </summary>
        public string Title = "CHOOSE YOUR PERK";
        /// <summary>
        /// When this is null, the title keeps its default color.
        /// </summary>
        public UnityEngine.Color? TitleColor;
        public string Subtitle = "";
        public string Warning = "";
        public string Confirm = "CLAIM";
        public string BackHint = "Back";
        public List<CardSpec> Cards = new List<CardSpec>();
        public bool Locked;
        public Func<bool> StillValid;
        public Action<int> OnConfirm;
        public Action OnBack;
        public string Extra = "";
        public Action OnExtra;
        public Action OnCancelled;
        public string SkipName = "";
        public Action OnSkip;
        public bool SkipFree;
        public bool SaveForLater;
    }
}
