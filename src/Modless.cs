/*
 * Warns about players who join a room without this mod, and makes sure mod chests are not opened
 * the vanilla way. Every two seconds Update walks the room's player list and records when each
 * actor was first seen. It warns once about any actor who still lacks the "prl.build" property 15
 * seconds later: the host gets a ModlessPopup, and everyone else gets a HUD toast. The firstSeen
 * and warned sets are static and are cleared on joining or leaving a room. The Harmony prefix on
 * Luggage.OpenLuggageRPC sits in the same class, and it stops a vanilla open of a PerkLuggage
 * chest that has spawn spots.
 */
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace PeakRoguelike
{
    using Player = Photon.Realtime.Player;

    // We watch who's here with the mod: if anyone joins without
    // "prl.build" in their player properties, say so - to you once,
    // and to the host on a window we own, because that's the one that
    // can actually do something about it.
    [HarmonyPatch]
    internal class Modless : MonoBehaviourPunCallbacks
    {
        /// <summary>
        /// Package name shown in both the toast and the popup, so a player can see which package to
        /// install.
        /// </summary>
        public const string Package = "ZensaVia-Rogue_Climb";

        /// <summary>
        /// Maps an actor number to the Time.time at which that actor first appeared in the player
        /// list; the 15 second grace period is measured from this value.
        /// </summary>
        static readonly Dictionary<int, float> firstSeen = new Dictionary<int, float>();
        /// <summary>
        /// Actor numbers already reported, so each player is warned about at most once per room.
        /// </summary>
        static readonly HashSet<int> warned = new HashSet<int>();
        /// <summary>
        /// Time.time of the next roster scan; Update pushes it forward 2 seconds after each scan.
        /// </summary>
        float nextLook;

        /// <summary>
        /// Builds a hidden, persistent host object so the component survives scene loads; as a
        /// MonoBehaviourPunCallbacks it registers for Photon callbacks while enabled, which is what
        /// lets OnJoinedRoom and OnLeftRoom clear the state.
        /// </summary>
        internal static void Install()
        {
            var root = new GameObject("PEAK Roguelike - Modless");
            DontDestroyOnLoad(root);
            root.hideFlags = HideFlags.HideAndDontSave;
            root.AddComponent<Modless>();
        }

        /// <summary>
        /// Counts a player as modded when there is nothing to check: a null player, the local
        /// player, or no room at all. Otherwise only the presence of the "prl.build" key matters,
        /// not its value.
        /// </summary>
        internal static bool HasMod(Player p) =>
            p == null || p.IsLocal || !PhotonNetwork.InRoom ||
            p.CustomProperties.ContainsKey("prl.build");

        // A character with no owner shouldn't be here at all (it's the
        // hub's, or the menu's), which is the same "not a scout" as
        // having the mod.
        internal static bool HasMod(Character c)
        {
            // A missing photonView passes as modded, and a null Owner goes to HasMod(Player),
            // which also returns true for null.
            return c == null || c.photonView == null || HasMod(c.photonView.Owner);
        }

        void Update()
        {
            // Scans at most once per 2 seconds, and only inside a room.
            if (Time.time < nextLook || !PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null) return;
            // For example, a scan at Time.time 10 means the next one happens at 12 or later.
            nextLook = Time.time + 2f;

            foreach (var p in PhotonNetwork.PlayerList)
            {
                // First sight is recorded before the HasMod check, so the grace period counts from
                // the moment the player appeared, even if their property arrives later.
                if (!firstSeen.ContainsKey(p.ActorNumber)) firstSeen[p.ActorNumber] = Time.time;
                // Modded or already-warned players are skipped here, on every scan after their
                // first.
                if (HasMod(p) || warned.Contains(p.ActorNumber)) continue;
                // Give them a short grace: properties can lag the
                // roster by a moment after they appear.
                if (Time.time - firstSeen[p.ActorNumber] < 15f) continue;
                // The actor is marked warned before anything is shown, so a later scan cannot show
                // a second notice for the same actor.
                warned.Add(p.ActorNumber);

                // A blank nickname falls back to a generic label, so the log, popup and toast
                // never show an empty name.
                var name = string.IsNullOrEmpty(p.NickName) ? "A scout" : p.NickName;
                Plugin.Log.LogWarning($"{name} (actor {p.ActorNumber}) doesn't have Rogue Climb.");
                // Only the host gets the popup window; every other client gets a toast drawn in
                // the muted style.
                if (PhotonNetwork.IsMasterClient) ModlessPopup.Add(name);
                else Hud.Toast(name + " doesn't have Rogue Climb\n" + Package + " on Thunderstore", ChoiceScreen.Muted);
            }
        }

        // Everything that names a scout resets with the room they're
        // one of - the next hike starts without the old suspicion.
        public override void OnJoinedRoom()
        {
            // Photon assigns actor numbers per room, so entries left over from an old room could
            // match different players in a new one.
            firstSeen.Clear();
            warned.Clear();
        }

        public override void OnLeftRoom()
        {
            // Cleared on leaving as well, so nothing carries into the menus or into the next room.
            firstSeen.Clear();
            warned.Clear();
        }

        // A vanilla open of one of the mod's chests that has spawn spots
        // is skipped - the mod makes those items itself.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Luggage), "OpenLuggageRPC")]
        static bool IgnoreVanillaOpen(Luggage __instance, bool spawnItems)
        {
            // Returning true lets the original OpenLuggageRPC run. That happens for non-spawning
            // opens, RespawnChest, opens the mod marks as its own vanilla opens via
            // LuggagePatches.OpeningVanilla, and chests without PerkLuggage.
            if (!spawnItems || __instance is RespawnChest || LuggagePatches.OpeningVanilla ||
                __instance.GetComponent<PerkLuggage>() == null) return true;
            // A mod chest with no spawn spots, or a null list, also opens normally, because the
            // null-coalescing treats it as zero.
            if ((__instance.GetSpawnSpots()?.Count ?? 0) == 0) return true;
            Plugin.Log.LogInfo($"{__instance.displayName}: ignored a vanilla open (a scout without the mod).");
            // False makes Harmony skip the original method, so the vanilla item spawn never
            // happens for this chest.
            return false;
        }
    }

    // The warning the host can do something about, and the scouts
    // can't: a window of our own, because the scout's end of this
    // still steps aside when the moon or the crate arrives - a
    // notice drawn there lasts about a blink and reads as a glitch.
    // Hosts are asked by person, so already-warned-about players get
    // added to the same one instead of a second window stacking.
    internal class ModlessPopup : MonoBehaviour
    {
        /// <summary>
        /// The only live popup; it is null when no window exists and is reset in OnDestroy.
        /// </summary>
        static ModlessPopup instance;
        /// <summary>
        /// Every name reported while this window is alive, in arrival order; it is rebuilt into the
        /// body text on each Refresh.
        /// </summary>
        readonly List<string> names = new List<string>();
        TMPro.TextMeshProUGUI body;
        CanvasGroup group;
        /// <summary>
        /// Set by Close, by the OK button or by Enter; Update then fades the window out and
        /// destroys it once alpha reaches zero.
        /// </summary>
        bool closing;

        internal static bool IsOpen => instance != null;

        /// <summary>
        /// Creates and builds the window on the first call only; later calls append to the same
        /// list, so two warnings give one window with two lines.
        /// </summary>
        internal static void Add(string who)
        {
            if (instance == null)
            {
                var go = new GameObject("PEAK Roguelike - Modless Popup");
                DontDestroyOnLoad(go);
                instance = go.AddComponent<ModlessPopup>();
                instance.Build();
            }
            instance.names.Add(who);
            instance.Refresh();
        }

        /// <summary>
        /// Close only flags the window; it is destroyed later in Update, after the fade out.
        /// </summary>
        internal static void Close()
        {
            if (instance != null) instance.closing = true;
        }

        void Build()
        {
            // The whole chain for one clickable button, because nothing
            // of it is the game's: our own canvas, and an event system -
            // there's no menu open to borrow one from, and without it
            // not just this button but everything else we click (the
            // music toggle, the hub's own menus) goes dead the moment
            // the first warning comes up and stays that way. "There
            // should be an event system set up" nobody sets it up.
            if (UnityEngine.EventSystems.EventSystem.current == null)
            {
                // A new event system is made only when none exists, so a second window or an open
                // game menu does not get a duplicate.
                var go = new GameObject("EventSystem (PEAK Roguelike)");
                go.AddComponent<UnityEngine.EventSystems.EventSystem>();
                go.AddComponent<UnityEngine.InputSystem.UI.InputSystemUIInputModule>();
            }
            var canvas = gameObject.AddComponent<Canvas>();
            // Screen-space overlay draws on top of the scene without needing any camera.
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Above the cabin popups and the bingbong's mess
            // (900/950s) - a stack of accusations marches downward,
            // and none of it should work out which window is on top
            // and cover the ones that should be actionable.
            canvas.sortingOrder = 950;
            // Scales against 1920x1080 and weighs width and height equally, so the 820x400 panel
            // keeps its proportions on other aspect ratios.
            var scaler = gameObject.AddComponent<UnityEngine.UI.CanvasScaler>();
            scaler.uiScaleMode = UnityEngine.UI.CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 0.5f;
            gameObject.AddComponent<UnityEngine.UI.GraphicRaycaster>();
            // Starts fully transparent; Update fades it in.
            group = gameObject.AddComponent<CanvasGroup>();
            group.alpha = 0f;

            var root = (RectTransform)transform;
            var backdrop = Ui.Image(root, "Backdrop", null, new Color(0.03f, 0.04f, 0.06f, 0.55f));
            Ui.Stretch(backdrop.rectTransform);
            // The full-screen backdrop takes raycasts, so clicks cannot reach other UI behind the
            // popup while it is shown.
            backdrop.raycastTarget = true;

            // The panel uses the mod's ink brown colour at 0.94 alpha, centred on the screen.
            var panel = Ui.Image(root, "Panel", null, new Color(ChoiceScreen.InkBrown.r, ChoiceScreen.InkBrown.g, ChoiceScreen.InkBrown.b, 0.94f));
            var panelRect = panel.rectTransform;
            panelRect.anchorMin = panelRect.anchorMax = new Vector2(0.5f, 0.5f);
            panelRect.sizeDelta = new Vector2(820, 400);

            var title = Ui.Text(panelRect, "Title", "NOT COMPATIBLE", UiArt.TitleFont, 52, ChoiceScreen.Cream, TMPro.TextAlignmentOptions.Center);
            title.rectTransform.anchoredPosition = new Vector2(0, 140);
            title.rectTransform.sizeDelta = new Vector2(780, 70);
            title.characterSpacing = 4;

            body = Ui.Text(panelRect, "Body", "", UiArt.BodyFont, 26, ChoiceScreen.Cream, TMPro.TextAlignmentOptions.Center);
            body.rectTransform.anchoredPosition = new Vector2(0, 10);
            body.rectTransform.sizeDelta = new Vector2(760, 180);
            // Auto-sizing lets a long list of names shrink from 26 down to 16 points so it stays
            // inside the 760x180 body box.
            body.enableAutoSizing = true;
            body.fontSizeMin = 16;
            body.fontSizeMax = 26;

            // Same OK the mod uses everywhere else, so it reads as the
            // same kind of button.
            var ok = MenuButtonView.Create(panelRect, "OK", UiArt.Embedded("button_confirm"),
                1.1f, "OK", Close, false);
            // Puts the button 140 units below the panel centre, mirroring the title 140 above.
            ok.Rect.anchoredPosition = new Vector2(0, -140);
        }

        void Refresh()
        {
            // Each name is wrapped in noparse, so rich-text tags inside a player's nickname show
            // up as text instead of styling the body; the names are joined one per line.
            var list = string.Join("\n", System.Linq.Enumerable.Select(names, n => $"<b><noparse>{n}</noparse></b> isn't running Rogue Climb"));
            // Through the locale too - a bare tag reads as "size" in
            // most languages and gets printed as a word.
            body.text = Loc.T(list + "\n\n<size=80%><color=#D9C9A3>" + Modless.Package + " on Thunderstore</color></size>");
            // Clears any pending close, so a name added while the window is fading out brings it
            // back in.
            closing = false;
        }

        void Update()
        {
            // Keyboard.current can be null when no keyboard is present, so it is checked before
            // the Enter keys are read.
            var kb = UnityEngine.InputSystem.Keyboard.current;
            if (kb != null && (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame))
                closing = true;
            // The step is unscaledDeltaTime / 0.2, so a full fade takes 0.2 seconds even when
            // timeScale is 0; at 60 fps that is about 0.083 per frame, roughly 12 frames.
            group.alpha = Mathf.MoveTowards(group.alpha, closing ? 0f : 1f, Time.unscaledDeltaTime / 0.2f);
            // Destroyed only when it is both closing and fully faded out.
            if (closing && group.alpha <= 0f) Destroy(gameObject);
        }

        void OnDestroy()
        {
            // Clears the static only if it still points at this window, so the next Add builds a
            // fresh one.
            if (instance == this) instance = null;
        }
    }
}
