using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace PeakRoguelike
{
    /// <summary>
    /// One option for a level of a tree. <see cref="Grants"/>, when set, names
    /// the item that carries this level's name; <see cref="Branch"/> is the
    /// fork the option belongs to (0 for every branch).
    /// </summary>
    public class LevelDef
    {
        public string Name = "";
        public string Desc = "";
        public string? Grants;
        public int Branch;
    }

    /// <summary>
    /// One tree. <see cref="Levels"/>[i] describes level i+1; each entry lists
    /// the options for that level, a fork happening wherever an entry has
    /// more than one. Branch 0 applies to every pick; other numbers only for
    /// the climber who chose that fork.
    /// </summary>
    public class TreeDef
    {
        public TreeId Id;
        public string Name = "";
        public LevelDef[][] Levels;
        public PerkTheme Theme;

        public int Max => Levels.Length;

        public LevelDef At(int level, int branch)
        {
            // Clamps to 1..MaxFor(branch), so a level past the branch's reach reads its last
            // reachable level.
            level = Mathf.Clamp(level, 1, MaxFor(branch));
            var options = Levels[level - 1];
            if (options.Length == 1) return options[0];
            // An unpicked or unmatched branch falls back to the first option.
            return options.FirstOrDefault(o => o.Branch == branch) ?? options[0];
        }

        /// <summary>How many levels a climber on this branch can reach: the
        /// count stops at the first level that has no option for the branch.
        /// Branch 0 reaches every level.</summary>
        public int MaxFor(int branch)
        {
            int count = 0;
            for (int i = 0; i < Levels.Length; i++)
            {
                var options = Levels[i];
                // A single option counts when it is shared (branch 0) or belongs to this branch. A
                // single option for another branch stops the count.
                bool only = options.Length == 1 && (options[0].Branch == 0 || options[0].Branch == branch);
                bool ours = only || options.Any(o => o.Branch == branch);
                if (!ours) break;
                count++;
            }
            // Branch 0 always reports every level, even where the loop stopped early.
            return branch == 0 ? Max : count;
        }

        /// <summary>
        /// Only a climber who has not yet picked (branch 0) is offered the fork.
        /// </summary>
        public bool ForksAt(int level, int branch) =>
            level >= 1 && level <= Max && Levels[level - 1].Length > 1 && branch == 0;

        public int ForkLevel
        {
            get
            {
                // The first level with more than one option, 1-based. 0 when the tree never forks.
                for (int i = 0; i < Levels.Length; i++)
                    if (Levels[i].Length > 1) return i + 1;
                return 0;
            }
        }
    }
}
