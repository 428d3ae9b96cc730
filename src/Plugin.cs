/*
 * Entry point loaded by BepInEx. Awake stores the logger and config path, binds the config, and
 * applies Harmony patches one class at a time. It then calls each subsystem's Install through
 * Start, so a throw in one does not stop the rest. A final log line reports how many patch classes
 * applied and how many steps failed.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace PeakRoguelike
{
    [BepInPlugin(Id, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Id = "prinoro.PeakRoguelike";
        public const string Name = "Rogue Climb";
        public const string Version = "1.1.5";
        /// <summary>
        /// When empty, no suffix is added to the version in the load message.
        /// </summary>
        public const string Build = "";
        /// <summary>
        /// Assigned first thing in Awake, before any subsystem that logs is installed.
        /// </summary>
        internal static ManualLogSource Log = null!;
        internal static string ConfigPath = "";

        /// <summary>
        /// One counter covers both patch classes that threw and installs that threw.
        /// </summary>
        private static int failed;

        private void Awake()
        {
            Log = Logger;
            ConfigPath = Config.ConfigFilePath;
            ModConfig.Bind(Config);

            var harmony = new Harmony(Id);
            int applied = 0, hooks = 0;
            // Each type gets its own class processor inside its own try, so one failing patch
            // class does not stop the others.
            foreach (var type in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly))
            {
                var processor = harmony.CreateClassProcessor(type);
                try
                {
                    var fixes = processor.Patch();
                    // Only classes that produced patches count as applied; types with no patches
                    // count in neither total. For example, 10 patched and 1 thrown gives "10/11
                    // hook classes".
                    if (fixes != null && fixes.Count > 0) { applied++; hooks++; }
                }
                catch (System.Exception e)
                {
                    hooks++;
                    failed++;
                    Log.LogError($"Couldn't hook {type.Name}: {e.Message}");
                }
            }

            // One broken system shouldn't cost the player every other
            // feature with it - each install is its own little house.
            Start("SunCaps", () => SunCaps.Install(harmony));
            // Installs run in exactly the order listed here.
            Start("RunState", RunState.Install);
            Start("Kit", Kit.Install);
            Start("Net", Net.Install);
            Start("SupplyDrop", SupplyDrop.Install);
            Start("DropClock", DropClock.Install);
            Start("CurioRelics", CurioRelics.Install);
            Start("Badges", Badges.Install);
            Start("VoidRun", VoidRun.Install);
            Start("Hud", Hud.Install);
            Start("ItemLevels", ItemLevels.Install);
            Start("Fusion", Fusion.Install);
            Start("Relics", Relics.Install);
            Start("RelicShuffle", RelicShuffle.Install);
            Start("Tickets", Tickets.Install);
            Start("ToolRelics", ToolRelics.Install);
            Start("Blessing", Blessing.Install);
            Start("Storage", Storage.Install);
            Start("Stacks", Stacks.Install);
            Start("StackMerge", StackMerge.Install);
            Start("Medicine", Medicine.Install);
            Start("ScoutmasterHunt", ScoutmasterHunt.Install);
            Start("Xp", Xp.Install);
            Start("Luck", Luck.Install);
            Start("ItemDump", ItemDump.Install);
            Start("BloodMoon", BloodMoon.Install);
            Start("Suns", Suns.Install);
            Start("MovementCaps", MovementCaps.Install);
            Start("Ambiance", Ambiance.Install);
            Start("DevPanel", DevPanel.Install);
            Start("Modless", Modless.Install);
            Start("DeathDrops", DeathDrops.Install);
            Start("BugReports", BugReports.Install);
            Start("RunReport", RunReport.Install);
            // An empty Build gives no suffix; a non-empty one is appended as "-" plus its value.
            var hash = Build.Length > 0 ? "-" + Build : "";
            Log.LogInfo($"{Name} {Version}{hash} loaded - {applied}/{hooks} hook classes, {failed} failed.");
        }

        private static void Start(string name, System.Action install)
        {
            // Any exception is logged with its full text and counted in failed; it is not
            // rethrown.
            try { install(); }
            catch (System.Exception e)
            {
                failed++;
                Log.LogError($"Couldn't start {name}: {e}");
            }
        }
    }
}
