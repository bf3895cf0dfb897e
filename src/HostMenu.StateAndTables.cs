/*
 * Holds the host menu's drawing state, lookup tables and two drawing routines as one part of a
 * partial MonoBehaviour. DrawConflictHud shows a red card listing active mod clashes for twelve
 * seconds after the host first enters a level, then latches off for good. DrawBanList lists the
 * saved bans with a per-row unban button and a bulk unban button. The remaining fields are
 * instance or static state kept between GUI frames: text buffers for input boxes, selection sets,
 * caches, theme presets, tab lists with their icons, upgrade groupings and a search index that
 * maps each setting label to the tab and sub tab where it lives.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LobbyWarden
{
    internal partial class HostMenu : MonoBehaviour
    {
        // ---- in-game conflict warning ----
        private void DrawConflictHud()
        {
            // Any exception while drawing is swallowed by the empty catch, so a failure skips the
            // card for that frame instead of breaking the rest of the GUI.
            try
            {
                // Once _conflictHudShown is set the card never shows again on this instance, and
                // guests never see it at all.
                if (_conflictHudShown || !Game.IsHost())
                    return;
                // A null or empty clash list draws nothing and leaves the timer unstarted, so the
                // twelve seconds only begin once clashes exist.
                var clashes = Mods.ActiveClashes();
                if (clashes == null || clashes.Count == 0)
                    return;
                // A _hudUntil of zero or less means the timer has not started; it starts on the
                // first frame the host is in a level.
                if (_hudUntil <= 0f)
                {
                    if (!Game.InLevel()) return;
                    // Unscaled time keeps the countdown running while the game is paused; entering
                    // a level at unscaledTime 100 shows the card until 112.
                    _hudUntil = Time.unscaledTime + 12f;
                }
                // After the deadline the flag is latched so every later frame returns early at the
                // first check.
                if (Time.unscaledTime > _hudUntil)
                {
                    _conflictHudShown = true;
                    return;
                }

                // The previous depth is saved here and restored after the last label, so the rest
                // of the GUI keeps its own layering.
                int prevDepth = GUI.depth;
                GUI.depth = -10000;                  // above the scene GUI

                // The styles are copied from the skin's label style, so their font and colour
                // changes stay local to this card.
                var title = new GUIStyle(GUI.skin.label)
                    { fontSize = 24, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
                title.normal.textColor = Color.white;
                var row = new GUIStyle(GUI.skin.label)
                    { fontSize = 19, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, wordWrap = false };
                var foot = new GUIStyle(GUI.skin.label)
                    { fontSize = 17, alignment = TextAnchor.MiddleCenter, wordWrap = true };
                foot.normal.textColor = Color.white;

                // The card is at most 760 px wide and keeps a 20 px margin on each side of narrow
                // screens: a 1920 px screen gives 760, a 600 px screen gives 560.
                float w = Mathf.Min(Screen.width - 40f, 760f);
                float rowH = 28f;
                // Height is a 54 px header plus 28 px per clash plus a 46 px footer; three clashes
                // give 54 + 84 + 46 = 184 px.
                float h = 54f + clashes.Count * rowH + 46f;
                var full = new Rect((Screen.width - w) * 0.5f, 16f, w, h);

                // Dark border, then the red card on top of it.
                RFill(new Rect(full.x - 3f, full.y - 3f, full.width + 6f, full.height + 6f),
                    new Color(0f, 0f, 0f, 0.55f), 14);
                // The red card is drawn after the wider dark rectangle, so the dark one shows only
                // as a 3 px border around it.
                RFill(full, new Color(0.70f, 0.12f, 0.12f, 0.97f), 12);

                // The title sits 10 px below the card top. The rows start 38 px lower, 48 px below
                // the card top, within the 54 px reserved above them.
                float y = full.y + 10f;
                GUI.Label(new Rect(full.x, y, full.width, 36f), "MOD CONFLICTS FOUND", title);
                y += 38f;

                // Each clash gets one row: the mod name in white across the left 58 percent, and
                // its risk label from 62 percent onward, coloured by risk.
                foreach (var c in clashes)
                {
                    // The row style is shared by both labels, so its colour is reset to white
                    // before each name after the previous risk label changed it.
                    row.normal.textColor = Color.white;
                    GUI.Label(new Rect(full.x + 24f, y, full.width * 0.58f, rowH), c.Mod, row);
                    row.normal.textColor = RiskColor(c.Risk);
                    GUI.Label(new Rect(full.x + full.width * 0.62f, y, full.width * 0.36f, rowH),
                        Mods.RiskLabel(c.Risk), row);
                    y += rowH;
                }
                // The footer starts 4 px below the last row and is 40 px tall, which fits inside
                // the 46 px reserved for it.
                GUI.Label(new Rect(full.x + 14f, y + 4f, full.width - 28f, 40f),
                    "These can cause bugs or glitches. Advice: turn them off.", foot);
                GUI.depth = prevDepth;
            }
            catch { }
        }
        /// <summary>
        /// The starting theme uses the same three colours as the first Themes preset, plus two
        /// extra numbers passed to MakeTheme.
        /// </summary>
        private Theme _th = MakeTheme("Violet",
            Col(0.06f, 0.035f, 0.09f, 1f), Col(0.78f, 0.52f, 1.00f, 1f),
            Col(1.00f, 0.70f, 0.95f, 1f), 0.50f, 0.30f);
        /// <summary>
        /// The input boxes keep their raw text here, so a half-typed or invalid value survives
        /// between frames.
        /// </summary>
        private string _tipText = "";
        private string _upgText = "1";
        private string _spawnText = "1";
        /// <summary>
        /// _lobbyText and _lobbyTyped both start at 6, so the box and the stored number agree on
        /// the first frame.
        /// </summary>
        private string _lobbyText = "6";
        private int _lobbyTyped = 6;
        /// <summary>
        /// The window size starts at the fixed size, matching the size in _rect.
        /// </summary>
        private float _winW = FixedW, _winH = FixedH;

        /// <summary>
        /// The main window opens 24 px from the top-left corner at the fixed size.
        /// </summary>
        private Rect _rect = new Rect(24f, 24f, FixedW, FixedH);
        /// <summary>
        /// The selected tab is compared by name, so it has to match an entry in HostTabs or
        /// GuestTabs exactly.
        /// </summary>
        private string _tabName = "Home";

        // ---- players panel window ----
        private Rect _modPanelRect = new Rect(60f, 40f, 640f, 760f);
        /// <summary>
        /// The panel's selected tab starts on the first entry of ModPanelTabs, and has to match one
        /// of those names.
        /// </summary>
        private string _modPanelTab = "Players";
        private static readonly string[] ModPanelTabs =
        {
            "Players", "Banned players", "Actions", "Settings"
        };

        // ======================================================================
        // Data
        // ======================================================================
        private List<PlayerAvatar> _players = new List<PlayerAvatar>();
        private string _status = "";
        private int _upgAmount = 1;
        /// <summary>
        /// Being a HashSet, ticking the same key twice keeps it selected only once.
        /// </summary>
        private readonly HashSet<string> _upgSel = new HashSet<string>();
        private string _cashText = "";
        private string _levelText = "";
        private readonly HashSet<string> _cardCollapsed = new HashSet<string>();

        /// <summary>
        /// A separate selection set from _upgSel, so selections made in different places do not
        /// mix.
        /// </summary>
        private readonly HashSet<string> _sel = new HashSet<string>();

        /// <summary>
        /// Ints cached by string key.
        /// </summary>
        private readonly Dictionary<string, int> _lvlCache = new Dictionary<string, int>();
        private List<Mods.PlayerMods> _modsCache = new List<Mods.PlayerMods>();
        /// <summary>
        /// The timestamp fields start at -10 rather than 0.
        /// </summary>
        private float _modsAt = -10f;
        private List<Round.Ex> _exCache = new List<Round.Ex>();
        private float _exAt = -10f;
        private List<Game.LevelEntry> _levels = new List<Game.LevelEntry>();

        // ---- spawn / valuables lists ----
        private List<Spawner.Entry> _shown = new List<Spawner.Entry>();
        /// <summary>
        /// Starts empty, as does _search.
        /// </summary>
        private string _shownKey = "";
        /// <summary>
        /// The spawn kind starts at -1, which is outside the range of the tab indices.
        /// </summary>
        private int _spawnKind = -1;
        private string _search = "";
        // Which broad category is selected for the spawn lists.
        private string _itemCat = "";
        // The Spawn and Valuables tabs draw several sections stacked as one list; this holds those
        // sections and their item lists between frames.
        private List<SpawnSection> _sections = new List<SpawnSection>();

        private string _fillText = "";
        /// <summary>
        /// The teleport group set starts with only "Valuables" in it.
        /// </summary>
        private readonly HashSet<string> _tpGroups = new HashSet<string>{ "Valuables" };
        private readonly HashSet<string> _spawnSel = new HashSet<string>();

        /// <summary>
        /// The temporary scale starts at -1, below any real scale.
        /// </summary>
        private float _scaleTmp = -1f;
        private string _modSearch = "";
        private string _allSearch = "";
        /// <summary>
        /// Holds the names of open sections; a name is added once even if opened twice.
        /// </summary>
        private readonly HashSet<string> _openSections = new HashSet<string>();
        /// <summary>
        /// Per-key text buffers, so several text boxes can keep their own unsaved text side by
        /// side.
        /// </summary>
        private readonly Dictionary<string, string> _textBuf = new Dictionary<string, string>();
        /// <summary>
        /// Seven presets, each a name plus background, accent and alternate colours; the first,
        /// Violet, matches the starting _th.
        /// </summary>
        private static readonly ThemeBase[] Themes =
        {
            TB("Violet", Col(0.06f, 0.035f, 0.09f, 1f), Col(0.78f, 0.52f, 1.00f, 1f), Col(1.00f, 0.70f, 0.95f, 1f)),
            TB("Neon", Col(0.035f, 0.05f, 0.03f, 1f), Col(0.50f, 1.00f, 0.20f, 1f), Col(1.00f, 0.9f, 0.1f, 1f)),
            TB("Gold", Col(0.07f, 0.065f, 0.05f, 1f), Col(1.00f, 0.82f, 0.15f, 1f), Col(1.00f, 0.9f, 0.45f, 1f)),
            TB("Ice", Col(0.035f, 0.055f, 0.085f, 1f), Col(0.40f, 0.82f, 1.00f, 1f), Col(0.75f, 0.92f, 1.0f, 1f)),
            TB("Crimson", Col(0.085f, 0.035f, 0.035f, 1f), Col(1.00f, 0.36f, 0.34f, 1f), Col(1.00f, 0.75f, 0.40f, 1f)),
            TB("Mono", Col(0.055f, 0.055f, 0.06f, 1f), Col(0.92f, 0.92f, 0.95f, 1f), Col(0.70f, 0.75f, 0.85f, 1f)),
            TB("Dark", Col(0.055f, 0.06f, 0.075f, 1f), Col(0.33f, 0.52f, 1.00f, 1f), Col(0.20f, 0.92f, 0.75f, 1f)),
        };
        private string _profName = "", _profSure = "";
        /// <summary>
        /// Both caches are static and keyed by int, so every HostMenu instance shares the same
        /// entries.
        /// </summary>
        private static readonly Dictionary<int, Texture2D> _roundTex = new Dictionary<int, Texture2D>();
        private static readonly Dictionary<int, GUIStyle> _roundSt = new Dictionary<int, GUIStyle>();
        // The tabs the host sees.
        private static readonly string[] HostTabs =
        {
            "Me",
            "Home",
            "Players",
            "Round",
            "Valuables",
            "Spawn",
            "Team upgrades",
            "Cart options",
            "Rules",
            "Settings",
            "Mod profiles",
        };
        /// <summary>
        /// Guests get only three tabs; every HostTabs and GuestTabs name has an entry in TabIcons,
        /// twelve in all.
        /// </summary>
        private static readonly string[] GuestTabs = { "Guest", "Mod profiles", "Settings" };
        // Icon shown next to each tab name.
        private static readonly Dictionary<string, string> TabIcons = new Dictionary<string, string>
        {
            { "Me", "♚" }, { "Home", "⌂" }, { "Players", "♟♟" }, { "Round", "↻" },
            { "Valuables", "♦" }, { "Spawn", "✚" }, { "Team upgrades", "↑" },
            { "Cart options", "▥" }, { "Rules", "§" }, { "Settings", "✱" },
            { "Mod profiles", "▤" }, { "Guest", "☆" },
        };

        /// <summary>
        /// Parallel to UpgradeGroups: the name at index i titles the group at index i, so both
        /// arrays must keep the same length of four.
        /// </summary>
        private static readonly string[] UpgradeGroupNames = { "Body", "Tumble", "Hands", "Other" };
        private static readonly string[][] UpgradeGroups = {
            new[] { "Health", "Stamina", "Speed", "CrouchRest", "ExtraJump" },
            new[] { "Launch", "TumbleClimb", "TumbleWings" },
            new[] { "Strength", "Throw", "Range" },
            new[] { "MapPlayerCount", "DeathHeadBattery" },
        };

        /// <summary>
        /// One search hit, naming a setting and where to find it.
        /// </summary>
        internal class Found
        {
            public string Tab;     // top level tab
            public string Sub;     // sub tab within it, empty if none
            public string Label;   // what it is called, as shown to the user
            public string What;    // what it does
        }

        // ---- Search index ----
        // Each entry names a setting, where it lives and what it does.
        /// <summary>
        /// Entries that leave out Sub keep it null rather than an empty string. Code reading Sub
        /// has to treat both as "no sub tab".
        /// </summary>
        private static readonly Found[] SearchIndex = new[]
        {
            new Found { Tab="Me", Label="More inventory slots", What="Extra slots next to your three" },
            new Found { Tab="Me", Label="Extra slots", What="How many slots to add (1-7)" },
            new Found { Tab="Me", Label="God mode", What="Nothing can hurt you" },
            new Found { Tab="Me", Label="Fly", What="Free flight through the level" },
            new Found { Tab="Me", Label="Noclip", What="Walk through walls" },
            new Found { Tab="Me", Label="Infinite stamina", What="Sprint without running out" },
            new Found { Tab="Me", Label="Every hit kills", What="Any monster dies in one hit" },
            new Found { Tab="Me", Label="Set cash", What="Give yourself money" },
            new Found { Tab="Me", Label="Set level", What="Jump to another run level" },
            new Found { Tab="Home", Label="Open extraction point", What="Opens the next extraction" },
            new Found { Tab="Home", Label="Players panel", What="Small window with its own hotkey" },
            new Found { Tab="Players", Label="Extra slots (player)", What="Gives a player extra inventory slots" },
            new Found { Tab="Players", Label="Sync items", What="Sends carried items to a new player" },
            new Found { Tab="Players", Label="Sync map", What="Shares explored rooms with new players" },
            new Found { Tab="Players", Label="Late join", What="Items and map for players who join late" },
            new Found { Tab="Players", Label="Kick", What="Removes a player, they can return" },
            new Found { Tab="Players", Label="Ban", What="Keeps a player out for days" },
            new Found { Tab="Players", Label="Heal", What="Fills a player's health back up" },
            new Found { Tab="Players", Label="Revive", What="Brings a dead player back" },
            new Found { Tab="Players", Label="Kill", What="Kills the chosen player" },
            new Found { Tab="Players", Label="To truck", What="Sends them back to the truck" },
            new Found { Tab="Players", Label="To extraction", What="Teleports them to the extraction" },
            new Found { Tab="Players", Label="Cart can't hit", What="Carts cannot hurt this player" },
            new Found { Tab="Players", Label="Enemies ignore", What="Monsters never target this player" },
            new Found { Tab="Players", Label="Repeat kill (punish)", What="Kills and revives on repeat" },
            new Found { Tab="Players", Label="Crown", What="Gives this player the crown" },
            new Found { Tab="Players", Label="Allow Lobby Warden", What="Lets a guest use your teleports" },
            new Found { Tab="Round", Sub="Extraction", Label="Top up the extraction", What="Drops money and crates in" },
            new Found { Tab="Round", Sub="Extraction", Label="Finish extraction", What="Ends it without paying out" },
            new Found { Tab="Round", Sub="Round", Label="Save run", What="Writes the run to disk now" },
            new Found { Tab="Round", Sub="Round", Label="Wipe out all monsters", What="Clears every monster at once" },
            new Found { Tab="Round", Sub="Round", Label="Smash every door", What="Opens the level right up" },
            new Found { Tab="Home",
                Label="Charger",
                What="Never empty, can heal players" },
            new Found { Tab="Home",
                Label="Weapons and drones never run empty",
                What="Every battery stays full" },
            new Found { Tab="Round", Sub="Map", Label="Next map", What="Pick the map coming up" },
            new Found { Tab="Round", Sub="Monsters", Label="Respawn speed", What="How fast monsters come back" },
            new Found { Tab="Valuables", Label="Bring valuables", What="Teleports loot to you" },
            new Found { Tab="Valuables", Label="Valuables can't break", What="Drops never damage loot" },
            new Found { Tab="Spawn", Label="Spawn items", What="Guns, grenades, carts and tools" },
            new Found { Tab="Spawn", Label="Spawn valuables", What="Any valuable from the game" },
            new Found { Tab="Spawn", Label="Spawn monsters", What="Any monster from the game" },
            new Found { Tab="Spawn", Label="Spawn upgrades", What="Upgrade pickups by colour" },
            new Found { Tab="Team upgrades", Label="Give upgrades", What="Hand upgrades to chosen players" },
            new Found { Tab="Team upgrades", Label="Give selection to everyone", What="Ticked upgrades go to all players" },
            new Found { Tab="Team upgrades", Label="Team upgrades", What="Everyone gets every upgrade used" },
            new Found { Tab="Team upgrades", Label="Upgrades lying around", What="Hides upgrade pickups each level" },
            new Found { Tab="Team upgrades", Label="Upgrade limits", What="Ceiling per upgrade for everyone" },
            new Found { Tab="Cart options", Label="Cart bank", What="Carts swallow and bank loot" },
            new Found { Tab="Cart options", Label="Vanish speed", What="How fast loot vanishes in the cart" },
            new Found { Tab="Cart options", Label="Store cosmetic boxes", What="Also hides cosmetic boxes away" },
            new Found { Tab="Cart options", Label="Cart crush inside", What="Monster in the bin dies" },
            new Found { Tab="Cart options", Label="Cart crush on impact", What="Ramming a monster kills it" },
            new Found { Tab="Cart options", Label="Cart recovery", What="Lost carts return to truck" },
            new Found { Tab="Cart options", Label="Pocket cart", What="Pocket cart keeps its loot in inventory" },
            new Found { Tab="Cart options", Label="Hauler: no cap", What="No size or value limit" },
            new Found { Tab="Cart options", Label="Cart runner", What="Cart drives itself around" },
            new Found { Tab="Rules", Sub="Players", Label="Leaver loot goes to the truck", What="Dropped at the truck instead" },
            new Found { Tab="Rules", Sub="Players", Label="Auto-revive", What="Dead players come back alone" },
            new Found { Tab="Rules", Sub="Loot", Label="Never breaks", What="Loot survives every drop" },
            new Found { Tab="Rules", Sub="Lobby", Label="Lock joining", What="The lobby is closed for newcomers" },
            new Found { Tab="Rules", Sub="Lobby", Label="Keep lobby open", What="Players may join mid-level" },
            new Found { Tab="Rules", Sub="Lobby", Label="Lobby size", What="How many players fit" },
            new Found { Tab="Rules", Sub="Lobby", Label="Server status on screen", What="Open / closed, players, joining, leaving" },
            new Found { Tab="Rules", Label="Performance overlay", What="Fps box on the left, with a size slider" },
            new Found { Tab="Rules", Label="Anti-cheat", What="Flags suspicious mod names" },
            new Found { Tab="Rules", Label="Physics settings", What="Cheaper physics for busy levels" },
            new Found { Tab="Settings", Label="Lock window size", What="Off: green corner to resize the window" },
            new Found { Tab="Settings", Label="Pastel", What="Strong or soft menu colours" },
            new Found { Tab="Settings", Label="Language", What="Pick the menu language" },
            new Found { Tab="Settings", Label="Menu key", What="Which key opens this menu" },
            new Found { Tab="Settings", Label="Colour theme", What="Changes the menu colours" },
            new Found { Tab="Settings", Label="Menu scale", What="Bigger or smaller text" },
            new Found { Tab="Settings", Label="Hotkeys", What="Quick keys for common actions" },
            new Found { Tab="Settings", Label="Players panel hotkey", What="Opens the small players window" },
            new Found { Tab="Mod profiles", Label="Save profile", What="Stores all your current settings" },
            new Found { Tab="Mod profiles", Label="Load profile", What="Brings a saved setup back" },
        };

        // ---- Settings: banned players ----
        private void DrawBanList()
        {
            // The hint states the rule for the list below.
            Hint("A banned player is kicked again every time they come back - saved to disk, so it survives a restart.");
            // ToList takes a snapshot, so the loop keeps walking the same entries even if Unban or
            // UnbanAll change Moderation.Bans during the frame.
            foreach (var b in Moderation.Bans.ToList())
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(b.Name, _h2, GUILayout.Width(240f));
                // Expiry is stored as UTC ticks and shown in local time, as day, short month name
                // and 24-hour time.
                string until = b.Forever ? "forever"
                    : "ends " + new DateTime(b.ExpiresUtcTicks, DateTimeKind.Utc)
                          .ToLocalTime().ToString("d MMM, HH:mm");
                GUILayout.Label(until, _small, GUILayout.Width(150f));
                // Unbanning goes by Id, so players with the same name stay distinct.
                if (Button("Unban", Kind.Good, GUILayout.Width(100f)))
                {
                    Moderation.Unban(b.Id);
                    Say(b.Name + " is unbanned");
                }
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
            }
            // One button clears the whole list and reports the result in the status line.
            if (Button("Unban everyone", Kind.Warn, GUILayout.Width(180f)))
            {
                Moderation.UnbanAll();
                Say("The ban list is empty");
            }
        }

        /// <summary>
        /// Search text for the options list, kept apart from the other search fields.
        /// </summary>
        private string _optSearch = "";

        /// <summary>
        /// Colour roles for buttons.
        /// </summary>
        private enum Kind { Normal, Good, Info, Warn, Bad, Accent }

        /// <summary>One full colour theme: every colour the menu is drawn with.</summary>
        private class Theme
        {
            /// <summary>
            /// A theme holds twelve colours in all; Name starts empty rather than null.
            /// </summary>
            public string Name = "";
            public Color Bg, Card, Row, Line, Accent, Alt,
                         Text, Dim, Good, Info, Warn, Bad;
        }

        /// <summary>SpawnSection: one titled group of spawnable items on the Spawn and Valuables tabs.</summary>
        private class SpawnSection
        {
            /// <summary>
            /// The title starts empty, and Items starts as an empty list, never null.
            /// </summary>
            public string Title = "";
            public List<Spawner.Entry> Items = new List<Spawner.Entry>();
        }

        /// <summary>
        /// The reduced theme form: a name and three colours, as the TB presets pass them.
        /// </summary>
        private class ThemeBase
        {
            public string Name;
            public Color Bg, Accent, Alt;
        }
        /// <summary>
        /// Starts true.
        /// </summary>
        private bool _conflictOpen = true;
    }
}
