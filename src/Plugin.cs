/*
 * Replaces walking into or using a portal with a window that lists every portal the player may
 * see, so the player can travel to any of them and edit its name, colour, icon and sharing.
 * Harmony patches on TeleportWorld send entry, interaction, hover text and glow into Open, Back
 * and Hover. Open fills _entries from the local ZDOs and asks the server for the full list over a
 * routed RPC; OnList swaps in the answer when it arrives. FillList rebuilds the scroll content
 * through Layout, which sorts, splits the list into sections and reuses one RowParts per portal.
 * Edits go through Change, which writes the ZDO itself or sends the edit to the server for OnEdit
 * to check. Favourites and trip times are kept per player and world in the player's customData,
 * read by LoadMine and written by SaveMine.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Splatform;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;
using Button = UnityEngine.UI.Button;

namespace PortalList
{
    /// <summary>
    /// All state lives in static fields, so the Harmony patches, RPC handlers and UI callbacks
    /// share one list, one window and one set of per-player data. The Unity instance only supplies
    /// Awake, Update and OnDestroy.
    /// </summary>
    public class Plugin : FentetorCore.FentetorModule
    {
        /// <summary>
        /// A client sends AskRpc with its player ID, and the server answers with ListRpc carrying
        /// the visible portals. EditRpc carries one change for the server to apply. RegisterRpcs
        /// drops and re-registers all three.
        /// </summary>
        private const string AskRpc = "Fentetor_PortalList_Ask";
        private const string ListRpc = "Fentetor_PortalList";
        private const string EditRpc = "Fentetor_PortalList_Edit";

        // stored on the portal's ZDO
        private const string ColorKey = "fentetor_portal_color";
        /// <summary>
        /// An index into IconItems stored as an int; 0 means the portal's own piece icon.
        /// </summary>
        private const string IconKey = "fentetor_portal_icon";
        /// <summary>
        /// Stored as 1 when the owner shares the portal; FromZdo and OpenToAll read any other value
        /// as private.
        /// </summary>
        private const string SharedKey = "fentetor_portal_shared";
        /// <summary>
        /// Caps both the game's rename prompt and the editor's name box.
        /// </summary>
        private const int NameLimit = 32;

        // what an edit changes: the name, the colour, the icon, or whether other players may use it
        private const int EditName = 0;
        /// <summary>
        /// These values travel in the EditRpc package and pick the ZDO key in Apply; Change and
        /// Apply treat any value other than name, colour or shared as an icon edit.
        /// </summary>
        private const int EditColor = 1;
        private const int EditIcon = 2;
        private const int EditShared = 3;

        /// <summary>
        /// The window size passed to FentetorShared.Windows.Open. ListTop is where the scroll list
        /// begins, below the subtitle at 62 and the sort row at 104.
        /// </summary>
        private const float Width = 900f;
        private const float Height = 760f;
        private const float ListTop = 160f;
        /// <summary>
        /// RowHeight is also the step between lines in the editor. HeaderHeight sizes section
        /// headers and the row buttons. Cell is the side of one colour or icon square, set on a
        /// 52-unit grid.
        /// </summary>
        private const float RowHeight = 50f;
        private const float HeaderHeight = 34f;
        private const float Cell = 46f;

        /// <summary>
        /// Saved in config. Layout switches on it, and OpenWindow makes one button for each value.
        /// </summary>
        public enum SortBy
        {
            Recent,
            Name,
            Nearest,
            Biome
        }

        /// <summary>
        /// One portal, read either from its ZDO or from the server's package. Change updates these
        /// fields at once, so the list shows an edit before any network round trip. OnAsk writes
        /// the fields and OnList reads them in the same order.
        /// </summary>
        private sealed class Entry
        {
            public ZDOID Id;
            public string Name;
            public string Prefab;
            public Vector3 Position;
            public Quaternion Rotation;
            public int Color;
            public int Icon;
            /// <summary>
            /// A creator of 0 makes the portal nobody's: Visible shows it to everyone, MayEdit lets
            /// anyone edit it, and OpenToAll treats it as shared.
            /// </summary>
            public long Creator;
            public bool Shared;
        }

        // the biomes in the order you meet them
        private static readonly Heightmap.Biome[] BiomeOrder =
        {
            Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain,
            Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth, Heightmap.Biome.Ocean
        };

        /// <summary>
        /// Bound in Awake. The sort buttons also write _sort and _zToA, so the chosen order is kept
        /// in the config file.
        /// </summary>
        private static ConfigEntry<bool> _onEnter;
        private static ConfigEntry<bool> _glow;
        private static ConfigEntry<bool> _zToA;
        private static ConfigEntry<bool> _light;
        private static ConfigEntry<bool> _moveCloses;
        private static ConfigEntry<SortBy> _sort;
        private static ConfigEntry<KeyboardShortcut> _backKey;
        /// <summary>
        /// Index 0 is transparent and means no colour: ColorOf falls back to the body text colour
        /// for it, the stripe stays clear, and the editor draws it as a dark cell labelled none.
        /// The other indexes are stored as they are in the portal's ZDO.
        /// </summary>
        private static readonly Color[] Colors =
        {
            Color.clear,
            new Color32(0xE5, 0x52, 0x4A, 255),
            new Color32(0xEE, 0x74, 0x2A, 255),
            new Color32(0xF1, 0xB6, 0x3F, 255),
            new Color32(0x8A, 0xC1, 0x3C, 255),
            new Color32(0x3F, 0xA7, 0x6C, 255),
            new Color32(0x2F, 0xB3, 0xAF, 255),
            new Color32(0x3B, 0x9A, 0xD8, 255),
            new Color32(0x5E, 0x7B, 0xDB, 255),
            new Color32(0x7E, 0x5F, 0xD3, 255),
            new Color32(0xA2, 0x58, 0xC9, 255),
            new Color32(0xC4, 0x5F, 0xA6, 255),
            new Color32(0xD9, 0x5C, 0x71, 255),
            new Color32(0xBF, 0x9F, 0x5B, 255),
            new Color32(0x98, 0x8E, 0x84, 255),
            new Color32(0x3A, 0x3F, 0x47, 255),
            new Color32(0xE9, 0xE6, 0xDC, 255),
            new Color32(0xFF, 0xD9, 0x00, 255)
        };
        /// <summary>
        /// The order of the colour cells in the editor: index 17 comes right after 12. The editor
        /// skips any index past the end of Colors.
        /// </summary>
        private static readonly int[] ColorOrder =
        {
            0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 17, 13, 14, 15, 16
        };

        // the icon picker: the portal's own icon first, then locations, then map pins and portal pieces, then items
        private static readonly string[] IconItems =
        {
            "", "loc:StartTemple", "loc:Eikthyrnir", "loc:Belt_of_Strength", "loc:GDKing", "loc:Bonemass", "loc:Dragonqueen", "loc:Goblinking",
            "loc:SeekerQueen", "loc:FaderLocation", "pin:Boss", "pin:Icon0", "pin:Icon1", "pin:Icon2",
            "pin:Bed", "pin:Icon3", "pin:Icon4", "pin:Spot", "pin:Icon5", "pin:Icon6", "pin:Icon7",
            "pin:Hildir1", "pin:Icon8", "pin:Icon9", "pin:Icon10", "pin:Icon11", "pin:Icon12", "pin:Icon13",
            "pin:Icon14", "pin:Icon15", "pin:Icon16",
            "piece:portal", "piece:portal_known", "piece:portal_public", "piece:portal_public_known", "piece:portal_lunar", "piece:portal_wisp",
            "Flametal", "Flametal_Frags", "FlametalNew", "FlametalOre", "FlametalOreNew", "Dvergrbetl", "FlametalCore", "$gem_sapphire", "$gem_emerald", "$gem_ruby",
            "TrophyDeathsquito", "TrophyDragonQueen", "TrophyAbomination", "TrophyBlob", "TrophyBlobElite", "TrophyBlobTar", "TrophyBoar",
            "TrophyBonemass", "TrophyBoneOxen", "TrophyDeer", "TrophyDrake", "TrophyDraugrElite", "TrophyEikthyr", "TrophyForestTroll",
            "TrophyGhost", "TrophyGoblin", "TrophyGoblinBrute", "TrophyGoblinShaman", "TrophyGoblinKing", "TrophyGoblinBruteBruiser", "TrophyGoblinBruteBrawler",
            "TrophyGoblinBruteSlasher", "TrophyGoblinShamanHooded", "TrophyGolem", "TrophyGreyling", "TrophyHare", "TrophyHatchling", "TrophyHare",
            "TrophyHarpy", "TrophyLeech", "TrophyNeck", "TrophySkeleton", "TrophySkeletonHildir", "TrophySkeletonPoison", "TrophyWolf", "TrophySGolem",
            "TrophyStoneGolem", "TrophyTheElder", "TrophyCultist", "TrophySeeker", "TrophySeekerBrood", "TrophySurtling", "TrophyFrostTroll",
            "TrophyWraith", "Flametal_TreasureMap(Clone)", "GoblinTotem1", "GoblinTotemBld1(Clone)", "GoblinTotemBld2(Clone)", "GoblinTotemBld3(Clone)",
            "GoblinTotemSpawner1(Clone)", "TrophyOlDerRoot", "TrophyVineTroll", "TrophyMenhir", "TrophyGoblinKing", "TrophyFader"
        };
        // offered together, right after the Fader's trophy
        private static readonly string[] AfterTrophies =
        {
            "TrophySkeletonHildir", "TrophySkeletonPoison", "TrophySGolem", "TrophySeekerBrood", "TrophyGoblinBruteBruiser",
            "TrophyGoblinBruteBrawler", "TrophyGoblinBruteSlasher", "TrophyGoblinShamanHooded", "TrophyGhost", "TrophyHatchling", "TrophyVineTroll", "TrophyMenhir"
        };
        // never offered in the icon picker
        private static readonly HashSet<string> Hidden = new HashSet<string>
        {
            "Flametal_Frags",
            "GoblinTotem1", "GoblinTotemBld1(Clone)", "GoblinTotemBld2(Clone)", "GoblinTotemBld3(Clone)",
            "GoblinTotemSpawner1(Clone)", "Flametal_TreasureMap(Clone)"
        };

        /// <summary>
        /// The portals behind the open list: Known's local set, replaced in OnList by the server's
        /// answer.
        /// </summary>
        private static List<Entry> _entries;
        private static bool _fromServer;             // the list came from the server; otherwise only the local portals show
        /// <summary>
        /// True from sending AskRpc until OnList arrives or Update gives up 3 seconds after
        /// _askedAt, which is in unscaled time.
        /// </summary>
        private static bool _asking;
        private static float _askedAt;
        /// <summary>
        /// The portal the list was opened at, or the one the back key was used on. It decides the
        /// "you are here" row, where distances are measured from, the exit distance and whether all
        /// items may pass.
        /// </summary>
        private static TeleportWorld _source;

        /// <summary>
        /// IsOpen compares this with the shared window system's current window, so another window
        /// being open does not count as the list.
        /// </summary>
        private static FentetorShared.Windows.Window _window;
        private static TMP_InputField _searchBox;
        private static TextMeshProUGUI _subtitle;
        /// <summary>
        /// Rebuilt in OpenWindow. UpdateSortButtons disables the active button and relabels the
        /// name button.
        /// </summary>
        private static readonly List<KeyValuePair<SortBy, Button>> SortButtons = new List<KeyValuePair<SortBy, Button>>();
        /// <summary>
        /// Kept between openings: OpenWindow puts it back into the new search box.
        /// </summary>
        private static string _search;

        // a row open for editing keeps its place in the list: the rest of the list stops moving under your cursor
        private static ZDOID _editing;
        /// <summary>
        /// Section orders saved as IDs on the first Layout after an editor opens. They are cleared
        /// on any Layout where no editor is open.
        /// </summary>
        private static List<ZDOID> _frozenFavourites;
        private static List<ZDOID> _frozenRest;
        private static List<ZDOID> _frozenHidden;
        private static bool _hiddenOpen;   // the Hidden section open for browsing (it opens alone when its pin is being hidden)
        // the Hidden section is made of the portals whose map pin the player hid (Auto Map Pins), found by reflection: 0 shown, 1 hidden, -1 unknown (no such mod)
        private static readonly Dictionary<ZDOID, int> PinStates = new Dictionary<ZDOID, int>();
        /// <summary>
        /// The name, colour and icon from when the editor opened, put back by its Reset button.
        /// </summary>
        private static string _startName;
        private static int _startColor;
        private static int _startIcon;
        private static Entry _typing;   // the name being typed: saved shortly after the last key, or when the list closes
        /// <summary>
        /// _typed holds the box text and _typedAt the unscaled time of the last keystroke, both
        /// read by Update's half-second check.
        /// </summary>
        private static string _typed;
        private static float _typedAt;

        private static ManualLogSource Log;   // BepInEx's logger
        private static int _backFrame;        // the back key fired: the game's Use of the same press must not also walk you in
        private static bool _crouchBefore;    // whether you were crouching before that key
        private static float _stickWas;       // the controller stick the frame before, for spotting the first move

        // per player and per world, in the player's customData
        private static readonly HashSet<string> Favourites = new HashSet<string>();
        /// <summary>
        /// Keyed by PlaceKey of the portal's position; each value is the UTC ticks of the last trip
        /// there. Favourites use the same keys.
        /// </summary>
        private static readonly Dictionary<string, long> Trips = new Dictionary<string, long>();
        /// <summary>
        /// The world key plus the player ID that is loaded, so LoadMine only reads again after a
        /// change of world or character.
        /// </summary>
        private static string _loadedKey;

        private static int _sortClickFrame;   // the frame a sort button was clicked: the same click closes the keyboard after it
        private static readonly Dictionary<ZDOID, RowParts> Rows = new Dictionary<ZDOID, RowParts>();  // one row per portal, reused while the list refills
        private static readonly List<GameObject> Extras = new List<GameObject>();  // notes, headers and editors: thrown away on every refill

        /// <summary>
        /// Delegates to the static Hidden and SetHidden methods of AutoMapPins.PortalPins.
        /// FindMapPins looks them up once per opening; they stay null when that type is absent.
        /// </summary>
        private static Func<Vector3, int> _pinHidden;
        private static Func<Vector3, bool, bool> _setPinHidden;
        private static bool _pinsLooked;
        private static TeleportWorld _goingBack;   // the back key waits for the server's list at this portal

        /// <summary>
        /// The UI of one portal row. E is swapped on every Place, and the button callbacks built
        /// once in MakeRow read it, so a reused row always acts on its current entry.
        /// </summary>
        private sealed class RowParts
        {
            public Entry E;
            public RectTransform Rect;
            public Image Background, Stripe, Icon, Kind;
            public RowHover Hover;
            public TextMeshProUGUI Star, Name, Biome, Far;
            public Button Edit, Share;
        }

        // an icon is offered unless it is hidden or listed before; the old Flametal only while the new one has no icon
        private static bool Offered(int index, int current)
        {
            // The current icon and the portal's own icon are always offered, so the selection
            // stays visible. Array.IndexOf finds the first copy, so a name listed twice, such as
            // "TrophyHare", is offered only at its first index.
            if (index == current || index == 0) return true;
            string item = IconItems[index];
            if (Hidden.Contains(item) || Array.IndexOf(IconItems, item) != index) return false;
            // "Flametal" is offered only while "FlametalNew" has no item icon.
            return item != "Flametal" || ItemIcon("FlametalNew") == null;
        }

        /// <summary>
        /// Yields indexes in picker order: 0 first, then every loc: entry, then pin: and piece:
        /// entries, then plain items in array order. Names in AfterTrophies are held back and
        /// yielded as a group right after TrophyFader. A repeated name can come out twice; Offered
        /// drops the later copy.
        /// </summary>
        private static IEnumerable<int> IconOrder()
        {
            yield return 0;
            for (int i = 1; i < IconItems.Length; i++)
                if (IconItems[i].StartsWith("loc:", StringComparison.Ordinal)) yield return i;
            for (int i = 1; i < IconItems.Length; i++)
                if (IconItems[i].StartsWith("pin:", StringComparison.Ordinal) || IconItems[i].StartsWith("piece:", StringComparison.Ordinal)) yield return i;
            for (int i = 1; i < IconItems.Length; i++)
            {
                if (IconItems[i].IndexOf(':') >= 0 || Array.IndexOf(AfterTrophies, IconItems[i]) >= 0) continue;
                yield return i;
                if (IconItems[i] == "TrophyFader")
                    foreach (string trophy in AfterTrophies) yield return Array.IndexOf(IconItems, trophy);
            }
        }

        // the key of a stored place, rounded to what is typed in the list back and saved with it
        private static string PlaceKey(Vector3 p)
        {
            // Each axis is written with one decimal in the invariant culture, so the key does not
            // change with the player's locale: (12.34, 30, -7.06) gives "12.3,30.0,-7.1". The key
            // has no ':' or ';', which SaveMine and LoadMine use as separators.
            return p.x.ToString("0.0", CultureInfo.InvariantCulture) + "," + p.y.ToString("0.0", CultureInfo.InvariantCulture) + "," + p.z.ToString("0.0", CultureInfo.InvariantCulture);
        }

        private static string KeyOf(Entry e)
        {
            // A null entry gives a null key. Favourites and trips are keyed by this position text
            // rather than by ZDOID.
            return e == null ? null : PlaceKey(e.Position);
        }

        /// <summary>
        /// One customData key per world UID. It is null before ZNet exists, which makes LoadMine
        /// and SaveMine do nothing.
        /// </summary>
        private static string DataKey => ZNet.instance == null ? null : "fentetor.portallist." + ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture);

        private static void LoadMine()
        {
            Player player = Player.m_localPlayer;
            string key = DataKey;
            // Returns at once when this world and player are already loaded, so callers can call
            // it before every read.
            if (player == null || key == null || key + player.GetPlayerID() == _loadedKey) return;
            _loadedKey = key + player.GetPlayerID();
            Favourites.Clear();
            Trips.Clear();
            // Parses "p:<place>;" as a favourite and "r:<place>:<ticks>;" as a trip. A part with
            // an empty place, or a trip whose ticks do not parse, is skipped. For example,
            // "p:1.0,2.0,3.0;r:4.0,5.0,6.0:100;" gives one favourite and one trip at tick 100.
            if (!player.m_customData.TryGetValue(key, out string raw) || string.IsNullOrEmpty(raw)) return;
            foreach (string part in raw.Split(';'))
            {
                string[] bits = part.Split(':');
                if (bits.Length < 2 || bits[1].Length == 0) continue;
                if (bits[0] == "p") Favourites.Add(bits[1]);
                else if (bits[0] == "r" && bits.Length > 2 && long.TryParse(bits[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out long at)) Trips[bits[1]] = at;
            }
        }

        private static void SaveMine()
        {
            Player player = Player.m_localPlayer;
            string key = DataKey;
            if (player == null || key == null) return;
            // Rebuilds the whole value in the format LoadMine reads. Every favourite is written,
            // and trips are written newest first.
            StringBuilder sb = new StringBuilder();
            foreach (string place in Favourites) sb.Append("p:").Append(place).Append(';');
            foreach (KeyValuePair<string, long> trip in Trips.OrderByDescending(t => t.Value).Take(200))  // only the recently used ones, the file stays small
                sb.Append("r:").Append(trip.Key).Append(':').Append(trip.Value.ToString(CultureInfo.InvariantCulture)).Append(';');
            player.m_customData[key] = sb.ToString();
        }

        /// <summary>
        /// Binds the config, applies this class's Harmony patches and the shared window patches,
        /// then registers the RPCs at once in case a game is already running. The Game.Start
        /// postfix registers them again later.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            _light = Config.Bind("General", "Light mode", false,
                "Portals work as in the game: walk in and you go to the portal with the same name, E renames it. Shift+E opens the list to look up your portals and edit them (name, colour, icon), also far away ones; clicking a portal there opens its editor and takes you nowhere. For a portal room with a portal per place. Off: the full list (walk in or E to pick where to go, Ctrl+E back to the portal you used last).");
            _backKey = Config.Bind("General", "Back to last portal key", new KeyboardShortcut(KeyCode.E, KeyCode.LeftControl),
                "Looking at a portal, this key takes you straight back to the portal you used last (in light mode it opens the list). E alone still opens the list. Ctrl, Shift and Alt count on either side of the keyboard. With a controller: the game's alt button + Use.");
            _moveCloses = Config.Bind("General", "Moving closes the list", true,
                "A movement key (W, A, S, D or the controller's stick) pressed while the list is open closes it and you walk on, out of the portal you walked into. The key you were holding when you walked in does not count. The search box only takes keys after you click it; while you type there no key reaches the game.");
            _onEnter = Config.Bind("General", "Open the list when walking into a portal", true,
                "Walking into a portal opens the list of every portal in the world: click one to go there. Off: the game's tag pairing as before; E on a portal still opens the list.");
            _glow = Config.Bind("General", "Portals glow without a matching tag", true,
                "With the list any portal can lead anywhere, so portals light up as ready even when no other portal has the same name.");
            _sort = Config.Bind("General", "Sort", SortBy.Recent,
                "How the list is sorted (the buttons in the list change it): Recent = the portals you went to last first, Name = A to Z, Nearest = closest to the portal you stand at first, Biome = by biome in the order you meet them (A to Z within each). Favourites always come first.");
            _zToA = Config.Bind("General", "Name sorting Z to A", false,
                "The name sorting from Z to A instead of A to Z (clicking the name sort button again switches it).");
            PatchModule(typeof(Plugin));
            FentetorShared.Windows.Patch(ModuleHarmony);
            FentetorShared.Windows.Use(gameObject);
            RegisterRpcs();
        }

        /// <summary>
        /// Closes the list if it is the current window and drops the references, so no callback
        /// reaches a dead window.
        /// </summary>
        private void OnDestroy()
        {
            if (IsOpen) FentetorShared.Windows.Close();
            FentetorShared.Windows.Release(gameObject);
            _window = null;
            _source = null;
        }

        /// <summary>
        /// True only while the shared window system shows this class's window.
        /// </summary>
        private static bool IsOpen => FentetorShared.Windows.IsOpen && ReferenceEquals(FentetorShared.Windows.Current, _window);

        // ---------- choosing the destination: walking in, or E on the portal ----------

        [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Teleport)), HarmonyPrefix]
        private static bool Entered(TeleportWorld __instance, Player player)
        {
            // The game teleports as usual in light mode, when walking in is turned off, for other
            // players, or while already teleporting. Otherwise the list opens, and returning false
            // skips the game's teleport.
            if (_light.Value || !_onEnter.Value || player == null || player != Player.m_localPlayer || player.IsTeleporting()) return true;
            Open(__instance);
            return false;
        }

        [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Interact)), HarmonyPrefix]
        private static bool Interacted(TeleportWorld __instance, Humanoid human, bool hold, bool alt, ref bool __result)
        {
            // Holding Use goes to the game. In every other case __result is set true and the
            // game's own Interact is skipped.
            if (hold) return true;
            __result = true;
            // Other characters get nothing. If Update already ran the back key this frame, the
            // same press is not handled a second time.
            if (human != Player.m_localPlayer || _backFrame == Time.frameCount) return false;   // the back key was pressed this frame
            if (_light.Value && alt) { Open(__instance); return false; }   // light mode: E renames, Shift+E looks up, the keyboard back key takes you back
            // Checked before the light-mode rename, so the keyboard back key never opens the
            // rename prompt. On a controller, alt + Use counts as the back key.
            if (BackKeyDown() || alt && ZInput.IsGamepadActive()) { Back(__instance); return false; }
            if (_light.Value)   // light mode: E renames the portal as in the game
            {
                // The rename needs access to the area, as the game's own tag edit does; without it
                // only the no-access message shows.
                if (!PrivateArea.CheckAccess(__instance.transform.position, 0f, true, false))
                    human.Message(MessageHud.MessageType.Center, "$piece_noaccess");
                else TextInput.instance.RequestText(__instance, "$piece_portal_tag", NameLimit);
                return false;
            }
            Open(__instance);
            return false;
        }

        private static void Back(TeleportWorld portal)
        {
            // _backFrame is set first, so Update and Interacted both ignore the rest of this
            // press. In light mode the back key opens the list instead of travelling.
            _backFrame = Time.frameCount;
            UndoCrouch();
            if (_light.Value) Open(portal); else GoBack(portal);
        }

        // the back key's default modifier is CTRL, which crouches you: remember whether you were crouching
        // before the modifier went down and undo it right away once you only wanted to go back
        private static void RememberCrouch()
        {
            Player player = Player.m_localPlayer;
            // Runs every Update, but records only while none of the back key's modifiers is held.
            // So the crouch state from before Ctrl went down survives the crouch that Ctrl itself
            // toggles.
            if (player == null || _backKey.Value.Modifiers.Any(HeldEitherSide)) return;
            _crouchBefore = player.m_crouchToggled;
        }

        private static void UndoCrouch()
        {
            Player player = Player.m_localPlayer;
            // Acts only when the back key has modifiers and the crouch state now differs from the
            // one recorded.
            if (player != null && _backKey.Value.Modifiers.Any() && player.m_crouchToggled != _crouchBefore)
                player.SetCrouch(_crouchBefore);
        }

        private static bool HeldEitherSide(KeyCode key)
        {
            // OtherSide returns the key itself for keys without a left or right twin, so those are
            // just checked twice.
            return ZInput.GetKey(key) || ZInput.GetKey(OtherSide(key));
        }

        // the keyboard back key: the portal under the crosshair
        private static void BackFromHover()
        {
            Player player = Player.m_localPlayer;
            // Does nothing while the player cannot take input. GetComponentInParent lets any child
            // collider of the portal count as the portal.
            if (player == null || !player.TakeInput()) return;
            GameObject hover = player.GetHoverObject();
            TeleportWorld portal = hover != null ? hover.GetComponentInParent<TeleportWorld>() : null;
            if (portal != null) Back(portal);
        }

        // a key down with the chosen modifiers. Left and right keys count either way; with no key chosen the back key is off
        private static bool BackKeyDown()
        {
            KeyboardShortcut shortcut = _backKey.Value;
            // The main key must go down this frame, and every modifier must be held on either
            // side. With LeftControl as the modifier, right Ctrl + E also passes.
            if (shortcut.MainKey == KeyCode.None || !ZInput.GetKeyDown(shortcut.MainKey)) return false;
            foreach (KeyCode key in shortcut.Modifiers)
                if (!ZInput.GetKey(key) && !ZInput.GetKey(OtherSide(key))) return false;
            return true;
        }

        private static KeyCode OtherSide(KeyCode key)
        {
            // Pairs each left modifier with its right twin and back; every other key maps to
            // itself.
            switch (key)
            {
                case KeyCode.LeftControl: return KeyCode.RightControl;
                case KeyCode.RightControl: return KeyCode.LeftControl;
                case KeyCode.LeftShift: return KeyCode.RightShift;
                case KeyCode.RightShift: return KeyCode.LeftShift;
                case KeyCode.LeftAlt: return KeyCode.RightAlt;
                case KeyCode.RightAlt: return KeyCode.LeftAlt;
                default: return key;
            }
        }

        private static string BackKeyText()
        {
            // With a gamepad active this always shows the controller combination. It returns null
            // when no main key is set, and Hover then leaves out the back line.
            if (ZInput.IsGamepadActive()) return Localization.instance.Localize("$KEY_AltPlace + $KEY_Use");
            KeyboardShortcut shortcut = _backKey.Value;
            if (shortcut.MainKey == KeyCode.None) return null;
            // Modifiers first, then the main key, joined as for example "Ctrl + E".
            List<string> parts = shortcut.Modifiers.Select(KeyName).ToList();
            parts.Add(KeyName(shortcut.MainKey));
            return string.Join(" + ", parts);
        }

        private static string KeyName(KeyCode key)
        {
            switch (key)
            {
                case KeyCode.LeftControl:
                case KeyCode.RightControl:
                    return "Ctrl";
                case KeyCode.LeftShift:
                case KeyCode.RightShift:
                    return "Shift";
                case KeyCode.LeftAlt:
                case KeyCode.RightAlt:
                    return "Alt";
                case KeyCode.Return:
                    return "Enter";
                default:
                    return key.ToString();
            }
        }

        // the list closing on your first move: W/A/S/D, or the controller's stick crossing its deadzone
        private static bool MovePressed(float stick)
        {
            if (FentetorShared.Windows.Searching) return false;   // typing in the search box: the letters are the player's, no key reaches the game
            // The stick counts only on the frame it crosses 0.5, using _stickWas from the frame
            // before: 0.3 then 0.7 fires once, and holding it at 0.8 does not fire again.
            return ZInput.GetButtonDown("Forward") || ZInput.GetButtonDown("Backward") || ZInput.GetButtonDown("Left") || ZInput.GetButtonDown("Right") ||
                   stick > 0.5f && _stickWas <= 0.5f;
        }

        [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.GetHoverText)), HarmonyPostfix]
        private static void Hover(TeleportWorld __instance, ref string __result)
        {
            // In light mode only the list hint is added and there is no back line.
            string back = BackKeyText();
            if (_light.Value)
            {
                __result = __result + "\n" + Localization.instance.Localize("[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] ") + "Portal list";
                return;
            }
            string settag = Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] $piece_portal_settag");
            string use = Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] ") + "Portal list" + (_onEnter.Value ? "  (or walk in)" : "");
            string place = BackName(__instance);
            if (place != null && back != null) use += "\n[<color=yellow><b>" + back + "</b></color>] Back to " + place;
            // Replaces the game's set-tag line with the list line and the optional back line. If
            // that text is not in the hover text, they are appended at the end.
            int index = __result.IndexOf(settag, StringComparison.Ordinal);
            __result = index >= 0 ? __result.Substring(0, index) + use + __result.Substring(index + settag.Length) : __result + "\n" + use;
        }

        [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.UpdatePortal)), HarmonyPostfix]
        private static void Glow(TeleportWorld __instance)
        {
            // Skipped in light mode, when glowing is turned off, or when the portal's ZDO or
            // proximity root is missing.
            if (_light.Value || !_glow.Value || __instance.m_nview == null || !__instance.m_nview.IsValid() || __instance.m_proximityRoot == null) return;
            // Sets the game's had-target flag, and drives the ready effect only from whether a
            // nearby player may teleport, whatever the tag pairing found.
            __instance.m_hadTarget = true;
            Player player = Player.GetClosestPlayer(__instance.m_proximityRoot.position, __instance.m_activationRange);
            __instance.m_target_found.SetActive(player != null && player.IsTeleportable(__instance.m_allowAllItems));
        }

        // ---------- the rpcs: ask the server for every portal, and change one wherever the player reaches it ----------

        [HarmonyPatch(typeof(Game), nameof(Game.Start)), HarmonyPostfix]
        private static void RegisterRpcs()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            // No RPC system yet means there is nothing to register; the Game.Start postfix runs
            // this again later.
            if (rpc == null) return;
            // ZRoutedRpc.Register throws on a repeated name, and a Game restart keeps the instance: drop what is there, once
            IDictionary functions = AccessTools.Field(typeof(ZRoutedRpc), "m_functions")?.GetValue(rpc) as IDictionary;
            foreach (string name in new[] { AskRpc, ListRpc, EditRpc })
                if (functions != null) functions.Remove(StringExtensionMethods.GetStableHashCode(name));
            rpc.Register<ZPackage>(AskRpc, OnAsk);
            rpc.Register<ZPackage>(ListRpc, OnList);
            rpc.Register<ZPackage>(EditRpc, OnEdit);
        }

        // the server sends each client only the portals it may see: its own, and those shared with everyone
        private static void OnAsk(long sender, ZPackage ask)
        {
            // Only the server answers; a client that receives AskRpc ignores it.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            // who is the player ID the asker wrote and is used for the visibility filter. sender
            // is the peer that gets the answer.
            long who = ask.ReadLong();
            List<Entry> entries = Known().Where(e => Visible(e, who)).ToList();
            ZPackage package = new ZPackage();
            package.Write(entries.Count);
            // The count goes first, then nine fields per portal, in exactly the order OnList reads
            // them.
            foreach (Entry e in entries)
            {
                package.Write(e.Id);
                package.Write(e.Name ?? "");
                package.Write(e.Prefab ?? "");
                package.Write(e.Position);
                package.Write(e.Rotation);
                package.Write(e.Color);
                package.Write(e.Icon);
                package.Write(e.Creator);
                package.Write(e.Shared);
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, ListRpc, package);
        }

        private static void OnList(long sender, ZPackage package)
        {
            // Reads count entries field by field. A package written in any other order would mix
            // up the fields.
            List<Entry> entries = new List<Entry>();
            int count = package.ReadInt();
            for (int i = 0; i < count; i++)
                entries.Add(new Entry
                {
                    Id = package.ReadZDOID(), Name = package.ReadString(), Prefab = package.ReadString(),
                    Position = package.ReadVector3(), Rotation = package.ReadQuaternion(), Color = package.ReadInt(), Icon = package.ReadInt(),
                    Creator = package.ReadLong(), Shared = package.ReadBool()
                });
            // Replaces the local list and stops waiting, then refreshes an open list and finishes
            // a back-key trip that was waiting for this answer.
            _entries = entries;
            _fromServer = true;
            _asking = false;
            if (IsOpen) FillList();
            if (_goingBack != null) FinishGoBack(entries);
        }

        private static List<Entry> Known()
        {
            // IDs already seen are skipped, so a portal both in the ZDO manager's list and loaded
            // in the scene appears only once.
            List<Entry> list = new List<Entry>();
            HashSet<ZDOID> seen = new HashSet<ZDOID>();
            // The portal list from the ZDO manager comes first; loaded TeleportWorld objects it
            // lacks are added after.
            if (ZDOMan.instance != null)
                foreach (ZDO zdo in ZDOMan.instance.GetPortalList())
                    if (zdo != null && seen.Add(zdo.m_uid)) list.Add(FromZdo(zdo));
            // and the loaded portals the portal list does not hold yet
            foreach (TeleportWorld tw in FindObjectsByType<TeleportWorld>(FindObjectsSortMode.None))
            {
                ZDO zdo = tw.m_nview != null && tw.m_nview.IsValid() ? tw.m_nview.GetZDO() : null;
                if (zdo != null && seen.Add(zdo.m_uid)) list.Add(FromZdo(zdo));
            }
            return list;
        }

        private static Entry FromZdo(ZDO zdo)
        {
            // The prefab name is empty when there is no scene or the prefab is unknown; PortalIcon
            // then returns null.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
            return new Entry
            {
                Id = zdo.m_uid,
                Name = zdo.GetString(ZDOVars.s_tag, ""),
                Prefab = prefab != null ? prefab.name : "",
                Position = zdo.GetPosition(),
                Rotation = zdo.GetRotation(),
                Color = zdo.GetInt(ColorKey, 0),
                Icon = zdo.GetInt(IconKey, 0),
                Creator = zdo.GetLong(ZDOVars.s_creator, 0L),
                Shared = zdo.GetInt(SharedKey, 0) == 1
            };
        }

        /// <summary>
        /// 0 when there is no local player, which makes MayShare refuse.
        /// </summary>
        private static long Me => Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        /// <summary>
        /// For example, a private portal made by player 5 is visible only when who is 5.
        /// </summary>
        private static bool Visible(Entry e, long who) { return e.Creator == 0L || e.Shared || e.Creator == who; }
        private static bool MayShare(Entry e) { return Me != 0L && e.Creator == Me; }
        // two portals pair when they have the same owner, or when both are open to everyone
        private static bool OpenToAll(ZDO zdo) { return zdo.GetLong(ZDOVars.s_creator, 0L) == 0L || zdo.GetInt(SharedKey, 0) == 1; }
        /// <summary>
        /// A null side always allows the pair. Portals of owner 5 (private) and owner 7 (shared)
        /// have different owners and the first is not open to all, so they do not pair.
        /// </summary>
        private static bool MayPair(ZDO a, ZDO b) { return a == null || b == null || a.GetLong(ZDOVars.s_creator, 0L) == b.GetLong(ZDOVars.s_creator, 0L) || (OpenToAll(a) && OpenToAll(b)); }
        // the game's tag pairing, limited to the portals that may pair
        [HarmonyPatch(typeof(Game), nameof(Game.FindRandomUnconnectedPortal)), HarmonyPrefix]
        private static bool PairAllowed(Game __instance, List<ZDO> portals, ZDO skip, string tag, ref ZDO __result)
        {
            // Picks as the game's own search does, but also requires MayPair against the portal
            // being paired. The choice is random among the matches, or null when none is left.
            // Returning false skips the game's method.
            List<ZDO> matches = new List<ZDO>();
            foreach (ZDO zdo in portals)
                if (zdo != skip && zdo.GetString(ZDOVars.s_tag, "") == tag && zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) == ZDOID.None &&
                    !__instance.IsCurrentlyConnectingPortal(zdo) && MayPair(skip, zdo))
                    matches.Add(zdo);
            __result = matches.Count == 0 ? null : matches[UnityEngine.Random.Range(0, matches.Count)];
            return false;
        }

        // a pair that may not be (a portal made private since it was paired) is cut before the game connects portals
        [HarmonyPatch(typeof(Game), nameof(Game.ConnectPortals)), HarmonyPrefix]
        private static void UndoPairs(Game __instance)
        {
            // Runs before the game connects portals and cuts every existing connection that
            // MayPair now refuses.
            if (ZDOMan.instance == null) return;
            foreach (ZDO zdo in ZDOMan.instance.GetPortalList())
            {
                ZDOID other = zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
                // Portals without a connection are skipped; so is a pair whose partner ZDO is not
                // found.
                if (other.IsNone()) continue;
                ZDO otherZdo = ZDOMan.instance.GetZDO(other);
                if (otherZdo != null && !MayPair(zdo, otherZdo)) __instance.SetConnection(zdo, ZDOID.None, false);
            }
        }

        private static TeleportWorld Loaded(ZDOID id)
        {
            // Scans all TeleportWorld objects in the scene, so this returns null for any portal
            // that is not loaded near the player.
            foreach (TeleportWorld tw in FindObjectsByType<TeleportWorld>(FindObjectsSortMode.None))
                if (tw.m_nview != null && tw.m_nview.IsValid() && tw.m_nview.GetZDO().m_uid == id) return tw;
            return null;
        }

        private static bool MayEdit(Entry e)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return false;
            // The server may edit anything. Anyone may edit an ownerless portal or their own.
            if (ZNet.instance != null && ZNet.instance.IsServer()) return true;
            if (e.Creator == 0L || e.Creator == player.GetPlayerID()) return true;
            TeleportWorld tw = Loaded(e.Id);
            // Someone else's portal needs to be loaded here and to pass the area access check.
            return tw != null && PrivateArea.CheckAccess(tw.transform.position, 0f, false, false);
        }

        // sharing is the owner's alone
        private static void Change(Entry e, int what, string text, int value)
        {
            // Sharing needs MayShare on top of MayEdit, so only the creator can change it.
            if (e == null || !MayEdit(e)) return;
            if (what == EditShared && !MayShare(e)) return;
            // The local entry is updated first, so the list shows the new value before the ZDO
            // changes.
            if (what == EditName) e.Name = text;
            else if (what == EditColor) e.Color = value;
            else if (what == EditShared) e.Shared = value == 1;
            else e.Icon = value;
            TeleportWorld tw = Loaded(e.Id);
            // A loaded portal is written here, as is everything when there is no network or this
            // is the server. Otherwise the edit goes to the server.
            if (tw != null || ZNet.instance == null || ZNet.instance.IsServer())
            {
                Apply(e.Id, what, text, value, tw);
                return;
            }
            if (ZRoutedRpc.instance != null)
            {
                // Written as ID, kind, text, value: the order OnEdit reads.
                ZPackage package = new ZPackage();
                package.Write(e.Id);
                package.Write(what);
                package.Write(text ?? "");
                package.Write(value);
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), EditRpc, package);
            }
        }

        // saves the name being typed, if it changed
        private static void SaveTyped()
        {
            // _typing is cleared before Change, so a second call before the next keystroke saves
            // nothing twice.
            Entry e = _typing;
            _typing = null;
            if (e == null) return;
            // The text is trimmed before comparing, so "  Home " is saved as "Home", and typing
            // only spaces around the current name saves nothing.
            string text = (_typed ?? "").Trim();
            if (text != (e.Name ?? "")) Change(e, EditName, text, 0);
        }

        private static void OnEdit(long sender, ZPackage package)
        {
            // Only the server applies edits sent by clients.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            ZDOID id = package.ReadZDOID();
            int what = package.ReadInt();
            string text = package.ReadString();
            int value = package.ReadInt();
            // the sender may change a portal of nobody's or its own, and share only its own
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            ZDO character = peer != null ? ZDOMan.instance?.GetZDO(peer.m_characterID) : null;
            ZDO zdo = ZDOMan.instance?.GetZDO(id);
            long creator = zdo != null ? zdo.GetLong(ZDOVars.s_creator, 0L) : 0L;
            // Refused without the sender's character. Otherwise, a portal that has a creator, or
            // any sharing change, needs the creator to match the sender's player ID. An ownerless
            // portal's name can be changed by anyone, but its sharing cannot.
            if (character == null || (creator != 0L || what == EditShared) && creator != character.GetLong(ZDOVars.s_playerID, 0L)) return;
            Apply(id, what, text, value, Loaded(id));
        }

        private static void Apply(ZDOID id, int what, string text, int value, TeleportWorld portal)
        {
            // a loaded portal is renamed the game's way
            if (what == EditName && portal != null) { portal.SetText(text); return; }
            ZDO zdo;
            if (portal != null)
            {
                // Ownership is claimed before writing, so the write goes into this peer's copy of
                // the ZDO.
                if (!portal.m_nview.IsOwner()) portal.m_nview.ClaimOwnership();
                zdo = portal.m_nview.GetZDO();
            }
            else
            {
                zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
                if (zdo == null) return;
                // An unloaded portal's ZDO is taken over by this session before it is set.
                if (!zdo.IsOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
            }
            if (what == EditName)
            {
                zdo.Set(ZDOVars.s_tag, text ?? "");
                // Records the local platform user as the tag author next to the new tag.
                zdo.Set(ZDOVars.s_tagauthor, PlatformManager.DistributionPlatform.LocalUser.PlatformUserID.ToString());
                return;
            }
            // Colour, shared or icon, chosen by the kind of edit; the value is stored as the int
            // it arrived as.
            zdo.Set(what == EditColor ? ColorKey : what == EditShared ? SharedKey : IconKey, value);
        }

        // ---------- the list ----------

        private static void Open(TeleportWorld source)
        {
            Player player = Player.m_localPlayer;
            // Refused when dead, or while the inventory or the map is open.
            if (player == null || source == null || player.IsDead() || InventoryGui.IsVisible() || Minimap.IsOpen()) return;
            // Using the same portal again while its list is open leaves the list alone.
            if (IsOpen && _source == source) return;
            LoadMine();
            // Clearing this makes FindMapPins look for the other mod's methods again on this
            // opening.
            _pinsLooked = false;
            _source = source;
            _editing = ZDOID.None;
            _entries = Known();
            // The server already holds every portal, so it marks its list as complete and does not
            // ask.
            _fromServer = ZNet.instance != null && ZNet.instance.IsServer();
            if (!_fromServer && ZRoutedRpc.instance != null)
            {
                _asking = true;
                _askedAt = Time.unscaledTime;
                ZPackage ask = new ZPackage();
                // The player ID is sent so the server can filter the list by visibility.
                ask.Write(Me);
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), AskRpc, ask);
            }
            OpenWindow();
        }

        private void Update()
        {
            // Runs every frame, so the crouch state from before a modifier press is always on
            // record.
            RememberCrouch();
            float stick = ZInput.GetJoyLeftStick().magnitude;
            if (IsOpen)
            {
                // Only the first movement closes the list; a key that was already held does not
                // count.
                if (_moveCloses.Value && MovePressed(stick)) FentetorShared.Windows.Close();
            }
            else if (!FentetorShared.Windows.IsOpen && _backFrame != Time.frameCount && BackKeyDown()) BackFromHover();
            // Saved after MovePressed, so the next frame compares against this value.
            _stickWas = stick;
            // The typed name is saved half a second after the last key, or at once when the list
            // has closed.
            if (_typing != null && (!IsOpen || Time.unscaledTime - _typedAt > 0.5f)) SaveTyped();
            if (_asking && Time.unscaledTime - _askedAt > 3f)   // no answer: the server does not run the mod
            {
                _asking = false;
                if (IsOpen) FillList();
                // After a timeout, a waiting back-key trip goes ahead with the locally known
                // portals.
                if (_goingBack != null) FinishGoBack(Known());
            }
        }

        private static void OpenWindow()
        {
            string closes = _moveCloses.Value ? " Esc or walking closes." : " Esc closes.";
            FentetorShared.Windows.Window window = FentetorShared.Windows.Open("Portals", "", Width, Height,
                _light.Value
                    ? "Light mode: click a portal to edit it; portals take you where the same name is, as in the game." + closes
                    : "Click a portal to go there. Private: only you see it; Shared: everyone can go there." + closes,
                100f, null, ListTop);
            // A null window means the shared window system opened nothing, and the previous state
            // is kept.
            if (window == null) return;
            _window = window;
            _subtitle = FentetorShared.Windows.Text(window.Panel, "", 20f, FentetorShared.Windows.Dim, TextAlignmentOptions.Left);
            FentetorShared.Windows.Place(_subtitle.rectTransform, 24f, 62f, 852f, 30f);
            UpdateSubtitle();
            // Rows, extras and sort buttons belong to the old window's content, so they start
            // empty for the new one.
            Rows.Clear();
            Extras.Clear();
            SortButtons.Clear();
            float x = 24f;
            // Four buttons at x = 24, 134, 244 and 354, each 104 wide.
            foreach (SortBy sort in new[] { SortBy.Recent, SortBy.Name, SortBy.Nearest, SortBy.Biome })
            {
                string label = sort == SortBy.Recent ? "Recent" : sort == SortBy.Name ? "A - Z" : sort == SortBy.Nearest ? "Nearest" : "Biome";
                Button button = FentetorShared.Windows.Button(window.Panel, label, x, 104f, 104f, 40f, () =>
                {
                    // Records the frame so SortAgain does not flip Z - A on this same click.
                    // Changing the sort also closes any open editor.
                    _sortClickFrame = Time.frameCount;
                    _sort.Value = sort;
                    _editing = ZDOID.None;
                    UpdateSortButtons();
                    FillList(false);
                });
                Instant(button);
                // Only the name button gets SortAgain, which flips A - Z and Z - A when it is
                // clicked while already active.
                if (sort == SortBy.Name) button.gameObject.AddComponent<SortAgain>();
                SortButtons.Add(new KeyValuePair<SortBy, Button>(sort, button));
                x += 110f;
            }
            UpdateSortButtons();
            _searchBox = FentetorShared.Windows.SearchBox(window.Panel, 576f, 105f, 300f, 38f, "Search a name or biome...");
            _searchBox.SetTextWithoutNotify(_search);
            // Each change of the search refills the list from the top.
            _searchBox.onValueChanged.AddListener(text =>
            {
                _search = text ?? "";
                FillList(false);
            });
            // Points the window's Search at the box that was clicked; the editor's name box does
            // the same and hands it back when editing ends.
            _searchBox.onSelect.AddListener(_ =>
            {
                if (_window != null) _window.Search = _searchBox;
            });
            window.Search = _searchBox;
            FillList(false);
        }

        private static void UpdateSubtitle(string typing = null)
        {
            if (_subtitle == null) return;
            // A name that is being typed is shown instead of the stored one, so the subtitle
            // follows the editor live.
            string text = "You are at: " + Display(typing ?? SourceEntry()?.Name);
            Player player = Player.m_localPlayer;
            // Warns when the player carries items that cannot pass this portal.
            if (player != null && !player.IsTeleportable(_source != null && _source.m_allowAllItems))
                text += "  <color=#ff7060>- you carry something that cannot go through portals</color>";
            _subtitle.text = text;
        }

        private static void UpdateSortButtons()
        {
            foreach (KeyValuePair<SortBy, Button> pair in SortButtons)
            {
                if (pair.Value == null) continue;
                // The active sort's button is disabled. The name button shows the direction
                // currently set.
                pair.Value.interactable = pair.Key != _sort.Value;
                if (pair.Key == SortBy.Name) FentetorShared.Windows.SetLabel(pair.Value, _zToA.Value ? "Z - A" : "A - Z");
            }
        }

        // no fading between button states
        private static void Instant(Selectable button)
        {
            // Sets the colour fade to zero, so a button's state colours change at once.
            if (button == null) return;
            ColorBlock colors = button.colors;
            colors.fadeDuration = 0f;
            button.colors = colors;
        }

        private static void FillList(bool keepScroll = true)
        {
            FentetorShared.Windows.Window window = _window;
            if (window == null || window.Content == null) return;
            // The pending name is saved first, because the extras destroyed below include the
            // editor and its box.
            SaveTyped();
            float scroll = window.Content.anchoredPosition.y;
            foreach (GameObject extra in Extras)
                if (extra != null)
                {
                    // Extras are deactivated before Destroy, because Unity destroys objects only
                    // at the end of the frame and they would otherwise still show.
                    extra.SetActive(false);
                    Destroy(extra);
                }
            Extras.Clear();
            if (window.Search != _searchBox) window.Search = _searchBox;
            float height = Layout(window);
            UpdateSubtitle();
            window.Content.sizeDelta = new Vector2(0f, height);
            // The scroll is clamped to the new content. With a height of 1200 and a view of 560,
            // max is 640, so a scroll of 700 becomes 640; without keepScroll the list goes back to
            // the top.
            float max = Mathf.Max(0f, height - window.View.rect.height);
            window.Content.anchoredPosition = new Vector2(0f, keepScroll ? Mathf.Clamp(scroll, 0f, max) : 0f);
            window.Gliding = false;
        }

        private static Entry SourceEntry()
        {
            ZDO zdo = _source != null && _source.m_nview != null && _source.m_nview.IsValid() ? _source.m_nview.GetZDO() : null;
            if (zdo == null) return null;
            // The list entry is preferred, since it may hold the server's data; a portal missing
            // from the list is read from its ZDO.
            return _entries?.FirstOrDefault(e => e.Id == zdo.m_uid) ?? FromZdo(zdo);
        }

        private static string Display(string name)
        {
            // Blank names show as "(no name)", and rich-text tags are removed from the rest.
            return string.IsNullOrWhiteSpace(name) ? "(no name)" : StringExtensionMethods.RemoveRichTextTags(name);
        }

        private static Color ColorOf(int index)
        {
            // Out-of-range indexes and 0 get the body text colour.
            return index <= 0 || index >= Colors.Length ? FentetorShared.Windows.Body : Colors[index];
        }

        private static Sprite IconOf(Entry e)
        {
            // Falls back to the portal's piece icon when the icon index is out of range or its
            // sprite is not found.
            if (e.Icon > 0 && e.Icon < IconItems.Length)
            {
                Sprite sprite = IconSprite(IconItems[e.Icon]);
                if (sprite != null) return sprite;
            }
            return PortalIcon(e.Prefab);
        }

        private static Sprite PortalIcon(string prefabName)
        {
            GameObject prefab = ZNetScene.instance != null && !string.IsNullOrEmpty(prefabName) ? ZNetScene.instance.GetPrefab(prefabName) : null;
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            return piece != null ? piece.m_icon : null;
        }

        private static Sprite IconSprite(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            // The prefix picks the source: "piece:" gives a piece icon and "loc:" a map location
            // icon. For "pin:", the rest must parse as a map pin type. Anything else is an item
            // name.
            if (key.StartsWith("piece:", StringComparison.Ordinal)) return PortalIcon(key.Substring(6));
            if (key.StartsWith("loc:", StringComparison.Ordinal))
                return Minimap.instance != null ? Minimap.instance.GetLocationIcon(key.Substring(4)) : null;
            if (key.StartsWith("pin:", StringComparison.Ordinal))
            {
                if (Minimap.instance == null || !Enum.TryParse(key.Substring(4), out Minimap.PinType type)) return null;
                return Minimap.instance.GetSprite(type);
            }
            return ItemIcon(key);
        }

        private static Sprite ItemIcon(string item)
        {
            if (string.IsNullOrEmpty(item) || ObjectDB.instance == null) return null;
            GameObject prefab = ObjectDB.instance.GetItemPrefab(item);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            // An item without any icons gives null, which makes the editor skip that cell.
            if (drop == null || drop.m_itemData.m_shared.m_icons == null || drop.m_itemData.m_shared.m_icons.Length == 0) return null;
            return drop.m_itemData.GetIcon();
        }

        private static string Biome(Vector3 p)
        {
            if (WorldGenerator.instance == null) return "";
            // Uses the biome at the position's x and z and localizes its lowercased enum name, so
            // BlackForest looks up "$biome_blackforest".
            Heightmap.Biome biome = WorldGenerator.instance.GetBiome(p.x, p.z, 0.02f, false);
            return Localization.instance.Localize("$biome_" + biome.ToString().ToLowerInvariant());
        }

        private static int BiomeRank(Vector3 p)
        {
            if (WorldGenerator.instance == null) return 99;
            int rank = Array.IndexOf(BiomeOrder, WorldGenerator.instance.GetBiome(p.x, p.z, 0.02f, false));
            // Ranks by BiomeOrder. A biome not in that array gets 98, and no world generator gives
            // 99, so both sort last.
            return rank >= 0 ? rank : 98;
        }

        private static string Distance(float meters)
        {
            // 1530 m shows as "1.5 km" and 849.6 m as "850 m"; 999.6 m rounds to "1000 m", since
            // only 1000 and above switch to km.
            if (meters >= 1000f) return (meters / 1000f).ToString("0.0", CultureInfo.InvariantCulture) + " km";
            return Mathf.RoundToInt(meters) + " m";
        }

        // Auto Map Pins' portal pins, looked up once per opening
        private static void FindMapPins()
        {
            // Runs once per opening: Open clears _pinsLooked.
            if (_pinsLooked) return;
            _pinsLooked = true;
            _pinHidden = null;
            _setPinHidden = null;
            try
            {
                Type pins = null;
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    // Every loaded assembly is searched, and the last one that has the type wins.
                    Type type = assembly.GetType("AutoMapPins.PortalPins", false);
                    if (type != null) pins = type;
                }
                if (pins == null) return;
                // A null target binds the static methods. Any failure leaves both delegates null,
                // so the pin features stay off.
                _pinHidden = AccessTools.MethodDelegate<Func<Vector3, int>>(AccessTools.Method(pins, "Hidden"), null, true);
                _setPinHidden = AccessTools.MethodDelegate<Func<Vector3, bool, bool>>(AccessTools.Method(pins, "SetHidden"), null, true);
            }
            catch (Exception ex)
            {
                _pinHidden = null;
                _setPinHidden = null;
                Log?.LogWarning("Auto Map Pins found, but not its portal pins: " + ex.Message);
            }
        }

        private static int PinState(Entry e)
        {
            FindMapPins();
            // -1 means unknown: no delegate, no entry, or the call threw.
            if (_pinHidden == null || e == null) return -1;
            try
            {
                return _pinHidden(e.Position);
            }
            catch
            {
                return -1;
            }
        }

        private static void SetPinHidden(Entry e, bool hidden)
        {
            FindMapPins();
            if (_setPinHidden == null || e == null) return;
            try
            {
                // The result of SetHidden is ignored; the next FillList reads the new state back
                // through PinState.
                _setPinHidden(e.Position, hidden);
            }
            catch (Exception ex)
            {
                Log?.LogWarning("Could not change the portal's map pin: " + ex.Message);
            }
        }

        private static bool PinHidden(Entry e)
        {
            // Reads the cache Layout fills, not the other mod, so it matches the list as it was
            // laid out.
            return e != null && PinStates.TryGetValue(e.Id, out int state) && state == 1;
        }

        private static float Layout(FentetorShared.Windows.Window w)
        {
            // here is the portal the list was opened at. It is drawn first and left out of the
            // sections.
            Entry here = SourceEntry();
            Vector3 from = _source != null ? _source.transform.position : Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
            ZDO sourceZdo = _source != null && _source.m_nview != null && _source.m_nview.IsValid() ? _source.m_nview.GetZDO() : null;
            ZDOID linked = sourceZdo != null ? sourceZdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) : ZDOID.None;
            string search = (_search ?? "").Trim();
            long me = Me;
            // Drops the current portal and portals this player may not see. A search matches the
            // shown name or the localized biome, ignoring case.
            List<Entry> matches = _entries
                .Where(e => here == null || e.Id != here.Id)
                .Where(e => Visible(e, me))
                .Where(e => search.Length == 0 || Display(e.Name).IndexOf(search, StringComparison.CurrentCultureIgnoreCase) >= 0 ||
                            Biome(e.Position).IndexOf(search, StringComparison.CurrentCultureIgnoreCase) >= 0)
                .ToList();
            IEnumerable<Entry> sorted;
            switch (_sort.Value)
            {
                case SortBy.Name:
                    // Unnamed portals go after named ones, then A to Z, or Z to A when _zToA is
                    // set.
                    IOrderedEnumerable<Entry> named = matches.OrderBy(e => string.IsNullOrWhiteSpace(e.Name) ? 1 : 0);
                    sorted = _zToA.Value
                        ? named.ThenByDescending(e => Display(e.Name), StringComparer.CurrentCultureIgnoreCase)
                        : named.ThenBy(e => Display(e.Name), StringComparer.CurrentCultureIgnoreCase);
                    break;
                case SortBy.Nearest:
                    // Squared distance gives the same order as distance without a square root.
                    sorted = matches.OrderBy(e => (e.Position - from).sqrMagnitude);
                    break;
                case SortBy.Biome:
                    sorted = matches.OrderBy(e => BiomeRank(e.Position)).ThenBy(e => string.IsNullOrWhiteSpace(e.Name) ? 1 : 0)
                        .ThenBy(e => Display(e.Name), StringComparer.CurrentCultureIgnoreCase);
                    break;
                default:
                    // Portals never travelled to count as tick 0 and sort to the end, A to Z among
                    // themselves.
                    sorted = matches.OrderByDescending(e => Trips.TryGetValue(KeyOf(e), out long at) ? at : 0L)
                        .ThenBy(e => Display(e.Name), StringComparer.CurrentCultureIgnoreCase);
                    break;
            }
            List<Entry> all = sorted.ToList();
            PinStates.Clear();
            // The pin states are read once per layout for every match and for the current portal,
            // so PinHidden and the editor see the same snapshot.
            foreach (Entry entry in all) PinStates[entry.Id] = PinState(entry);
            if (here != null) PinStates[here.Id] = PinState(here);
            // A favourite stays in Favourites even with a hidden pin. The rest is split on whether
            // the pin is hidden.
            List<Entry> favourites = all.Where(e => Favourites.Contains(KeyOf(e))).ToList();
            List<Entry> rest = all.Where(e => !Favourites.Contains(KeyOf(e)) && !PinHidden(e)).ToList();
            List<Entry> hidden = all.Where(e => !Favourites.Contains(KeyOf(e)) && PinHidden(e)).ToList();
            if (_editing == ZDOID.None)
            {
                _frozenHidden = null;
                _frozenRest = null;
                _frozenFavourites = null;
            }
            else if (_frozenFavourites == null)
            {
                // The first layout with an open editor saves each section's order as IDs.
                _frozenFavourites = favourites.Select(e => e.Id).ToList();
                _frozenRest = rest.Select(e => e.Id).ToList();
                _frozenHidden = hidden.Select(e => e.Id).ToList();
            }
            else
            {
                // the frozen order first, then whatever is new in each section
                Dictionary<ZDOID, Entry> byId = all.ToDictionary(e => e.Id);
                // placed keeps each ID in one section only: a portal made a favourite while
                // editing stays where it was saved, and only portals not saved before join the end
                // of their current section.
                HashSet<ZDOID> placed = new HashSet<ZDOID>();
                List<Entry> Keep(List<ZDOID> order)
                {
                    List<Entry> kept = new List<Entry>();
                    foreach (ZDOID id in order)
                        if (byId.TryGetValue(id, out Entry found) && placed.Add(id)) kept.Add(found);
                    return kept;
                }
                List<Entry> keptFavourites = Keep(_frozenFavourites);
                List<Entry> keptRest = Keep(_frozenRest);
                List<Entry> keptHidden = Keep(_frozenHidden);
                foreach (Entry entry in favourites)
                    if (placed.Add(entry.Id)) keptFavourites.Add(entry);
                foreach (Entry entry in rest)
                    if (placed.Add(entry.Id)) keptRest.Add(entry);
                foreach (Entry entry in hidden)
                    if (placed.Add(entry.Id)) keptHidden.Add(entry);
                favourites = keptFavourites;
                rest = keptRest;
                hidden = keptHidden;
            }
            HashSet<ZDOID> shown = new HashSet<ZDOID>();
            float y = 0f;
            // At most one note above the list: still asking, or the list is local only.
            if (_asking) y = Note(w, "Asking the server for every portal...", y);
            else if (!_fromServer) y = Note(w, "The server does not have Portal List: these are the portals your game knows (those you were near).", y);
            int index = 0;
            // The current portal always takes row index 0, so the stripes of the other rows
            // alternate from 1.
            if (here != null) y = Place(w, here, from, false, true, y, index++, shown);
            if (all.Count == 0) y = Note(w, search.Length > 0 ? "No portal matches \"" + search + "\"." : "There is no other portal yet.", y + 4f);
            if (favourites.Count > 0)
            {
                y = Header(w, "Favourites", y + 4f);
                foreach (Entry entry in favourites) y = Place(w, entry, from, entry.Id == linked, false, y, index++, shown);
            }
            // Biome sort adds a header each time the rank changes. This works because the rest
            // keeps the biome order, at least until the saved order takes over.
            if (rest.Count > 0 && _sort.Value == SortBy.Biome)
            {
                int lastRank = -1;
                foreach (Entry entry in rest)
                {
                    int rank = BiomeRank(entry.Position);
                    if (rank != lastRank)
                    {
                        y = Header(w, Biome(entry.Position), y + 4f);
                        lastRank = rank;
                    }
                    y = Place(w, entry, from, entry.Id == linked, false, y, index++, shown);
                }
            }
            else if (rest.Count > 0)
            {
                y = Header(w, _sort.Value == SortBy.Recent ? "All portals, last visited first"
                    : _sort.Value == SortBy.Name ? (_zToA.Value ? "All portals, Z - A" : "All portals, A - Z")
                    : "All portals, nearest first", y + 4f);
                foreach (Entry entry in rest) y = Place(w, entry, from, entry.Id == linked, false, y, index++, shown);
            }
            if (hidden.Count > 0)
            {
                // The Hidden section also opens during a search, or while one of its portals is
                // being edited.
                bool open = _hiddenOpen || search.Length > 0 || hidden.Any(e => e.Id == _editing);
                y = HiddenHeader(w, hidden.Count, open, y + 4f);
                if (open)
                    foreach (Entry entry in hidden) y = Place(w, entry, from, entry.Id == linked, false, y, index++, shown);
            }
            // Rows of portals no longer in the list are destroyed. Rows that are only filtered out
            // are hidden and kept for reuse.
            HashSet<ZDOID> known = new HashSet<ZDOID>(_entries.Select(e => e.Id));
            if (here != null) known.Add(here.Id);
            foreach (ZDOID id in Rows.Keys.ToList())
            {
                RowParts row = Rows[id];
                if (row.Rect == null || !known.Contains(id))
                {
                    if (row.Rect != null) Destroy(row.Rect.gameObject);
                    Rows.Remove(id);
                }
                else if (!shown.Contains(id)) row.Rect.gameObject.SetActive(false);
            }
            // A small bottom margin is added to the returned content height.
            return y + 6f;
        }

        private static float Note(FentetorShared.Windows.Window w, string text, float y)
        {
            // Notes go into Extras and are destroyed on the next refill; each takes 40 units.
            TextMeshProUGUI note = FentetorShared.Windows.Text(w.Content, text, 19f, FentetorShared.Windows.Dim, TextAlignmentOptions.Left);
            FentetorShared.Windows.Place(note.rectTransform, 14f, y + 6f, w.RowWidth - 28f, 30f);
            Extras.Add(note.gameObject);
            return y + 40f;
        }

        private static float Header(FentetorShared.Windows.Window w, string text, float y)
        {
            // Gold section title, HeaderHeight tall, removed on the next refill.
            TextMeshProUGUI header = FentetorShared.Windows.Text(w.Content, text, 21f, FentetorShared.Windows.Gold, TextAlignmentOptions.Left);
            FentetorShared.Windows.Place(header.rectTransform, 14f, y + 4f, w.RowWidth - 28f, 30f);
            Extras.Add(header.gameObject);
            return y + HeaderHeight;
        }

        private static float HiddenHeader(FentetorShared.Windows.Window w, int count, bool open, float y)
        {
            // The title and its hint are both clickable and both toggle the section.
            TextMeshProUGUI title = FentetorShared.Windows.Text(w.Content, "Hidden (" + count + ")", 21f, FentetorShared.Windows.Gold, TextAlignmentOptions.Left);
            FentetorShared.Windows.Place(title.rectTransform, 14f, y + 4f, 150f, 30f);
            Clickable(title);
            TextMeshProUGUI hint = FentetorShared.Windows.Text(w.Content,
                (open ? "click to close" : "click to open") + "  ·  their pins are hidden from your map (Edit, Map pin, shows one again)",
                16f, FentetorShared.Windows.Dim, TextAlignmentOptions.Left);
            FentetorShared.Windows.Place(hint.rectTransform, 170f, y + 4f, w.RowWidth - 184f, 30f);
            Clickable(hint);
            return y + HeaderHeight;
        }

        // a click opens or closes the Hidden section
        private static void Clickable(TMP_Text text)
        {
            // Text is not a raycast target by default, so this turns it on before the added Button
            // can get clicks.
            text.raycastTarget = true;
            Button button = text.gameObject.AddComponent<Button>();
            button.transition = Selectable.Transition.None;
            button.onClick.AddListener(() =>
            {
                _hiddenOpen = !_hiddenOpen;
                FillList();
            });
            Extras.Add(text.gameObject);
        }

        private static float Place(FentetorShared.Windows.Window w, Entry e, Vector3 from, bool linked, bool isHere, float y, int index, HashSet<ZDOID> shown)
        {
            // A row is made only when the portal has none or its object is gone; otherwise the old
            // one is moved and refreshed.
            if (!Rows.TryGetValue(e.Id, out RowParts row) || row.Rect == null) Rows[e.Id] = row = MakeRow(w, e.Id, isHere);
            row.E = e;
            shown.Add(e.Id);
            FentetorShared.Windows.Place(row.Rect, 0f, y, w.RowWidth, RowHeight);
            if (!row.Rect.gameObject.activeSelf) row.Rect.gameObject.SetActive(true);
            // The current portal gets a warm tint; other rows alternate by index.
            Color background = isHere ? new Color(1f, 0.72f, 0.36f, 0.09f) : index % 2 == 0 ? FentetorShared.Windows.RowEven : FentetorShared.Windows.RowOdd;
            row.Background.color = background;
            // The hover restores this colour on exit, so it must follow the row's new place in the
            // list.
            if (row.Hover != null) row.Hover.Normal = background;
            row.Stripe.color = e.Color > 0 ? ColorOf(e.Color) : Color.clear;
            if (row.Star != null)
            {
                bool favourite = Favourites.Contains(KeyOf(e));
                row.Star.text = favourite ? "★" : "☆";
                row.Star.color = favourite ? FentetorShared.Windows.Gold : FentetorShared.Windows.Dim;
            }
            row.Icon.sprite = IconOf(e);
            row.Icon.color = row.Icon.sprite != null ? Color.white : new Color(0f, 0f, 0f, 0.3f);
            row.Kind.sprite = PortalIcon(e.Prefab);
            row.Kind.color = row.Kind.sprite != null ? Color.white : Color.clear;
            row.Name.text = Display(e.Name);
            row.Name.color = ColorOf(e.Color);
            // "no pin" shows only on favourites, because other portals with hidden pins are
            // already in the Hidden section.
            row.Biome.text = Biome(e.Position) + (linked ? "  ·  linked by name" : "") + (PinHidden(e) && Favourites.Contains(KeyOf(e)) ? "  ·  no pin" : "");
            row.Far.text = isHere ? "you are here" : Distance(Vector3.Distance(from, e.Position));
            bool mayShare = MayShare(e);
            // Only the creator sees the sharing button.
            if (row.Share.gameObject.activeSelf != mayShare) row.Share.gameObject.SetActive(mayShare);
            if (mayShare)
            {
                FentetorShared.Windows.SetLabel(row.Share, e.Shared ? "Shared" : "Private");
                foreach (TMP_Text label in row.Share.GetComponentsInChildren<TMP_Text>(true))
                    label.color = e.Shared ? new Color(0.55f, 0.9f, 0.45f) : FentetorShared.Windows.Gold;
            }
            bool editing = _editing == e.Id;
            FentetorShared.Windows.SetLabel(row.Edit, editing ? "Close" : "Edit");
            // Edit is disabled when MayEdit refuses, though the row itself can still be clicked.
            row.Edit.interactable = MayEdit(e);
            y += RowHeight;
            // An open editor is laid out right below its row, and the list continues under it.
            return editing ? Editor(w, e, row.Name, y) : y;
        }

        private static void ToggleEditor(Entry e)
        {
            if (e == null) return;
            SaveTyped();
            // Clicking the open row's button closes the editor; any other row opens its own. The
            // start values are recorded for Reset.
            _editing = _editing == e.Id ? ZDOID.None : e.Id;
            if (_editing == e.Id)
            {
                _startName = e.Name ?? "";
                _startColor = e.Color;
                _startIcon = e.Icon;
            }
            FillList();
        }

        private static RowParts MakeRow(FentetorShared.Windows.Window w, ZDOID id, bool isHere)
        {
            float width = w.RowWidth;
            RowParts parts = new RowParts();
            RectTransform rect = parts.Rect = FentetorShared.Windows.Rect("Portal", w.Content);
            FentetorShared.Windows.Place(rect, 0f, 0f, width, RowHeight);
            parts.Background = rect.gameObject.AddComponent<Image>();
            parts.Background.color = FentetorShared.Windows.RowEven;
            Button button = rect.gameObject.AddComponent<Button>();
            button.transition = Selectable.Transition.None;
            button.targetGraphic = parts.Background;
            // The current-portal row gets no click and no hover highlight.
            if (!isHere)
            {
                button.onClick.AddListener(() =>
                {
                    // In light mode a click edits the portal; otherwise it travels there.
                    if (_light.Value) ToggleEditor(parts.E);
                    else Travel(parts.E);
                });
                parts.Hover = rect.gameObject.AddComponent<RowHover>();
                parts.Hover.Image = parts.Background;
                parts.Hover.Over = new Color(1f, 0.72f, 0.36f, 0.16f);
            }
            RectTransform stripe = FentetorShared.Windows.Rect("Colour", rect);
            FentetorShared.Windows.Place(stripe, 0f, 0f, 5f, RowHeight);
            parts.Stripe = stripe.gameObject.AddComponent<Image>();
            parts.Stripe.raycastTarget = false;
            parts.Star = FentetorShared.Windows.Text(rect, "☆", 28f, FentetorShared.Windows.Dim, TextAlignmentOptions.Center);
            FentetorShared.Windows.Place(parts.Star.rectTransform, 10f, 0f, 40f, RowHeight);
            parts.Star.raycastTarget = true;
            Button star = parts.Star.gameObject.AddComponent<Button>();
            star.transition = Selectable.Transition.None;
            star.onClick.AddListener(() =>
            {
                string key = KeyOf(parts.E);
                // Remove fails for a key that is not there, so the star toggles: removed if
                // present, added if not.
                if (!Favourites.Remove(key)) Favourites.Add(key);
                SaveMine();
                FillList();
            });
            parts.Icon = FentetorShared.Windows.Picture(rect, null, 56f, 7f, 36f, 36f);
            parts.Name = FentetorShared.Windows.Text(rect, "", 23f, FentetorShared.Windows.Body, TextAlignmentOptions.Left);
            FentetorShared.Windows.Place(parts.Name.rectTransform, 104f, 0f, 276f, RowHeight);
            parts.Biome = FentetorShared.Windows.Text(rect, "", 18f, FentetorShared.Windows.Dim, TextAlignmentOptions.Left);
            FentetorShared.Windows.Place(parts.Biome.rectTransform, 388f, 0f, 140f, RowHeight);
            parts.Kind = FentetorShared.Windows.Picture(rect, null, 534f, 11f, 28f, 28f);
            parts.Far = FentetorShared.Windows.Text(rect, "", isHere ? 17f : 18f, isHere ? FentetorShared.Windows.Gold : FentetorShared.Windows.Dim, TextAlignmentOptions.Right);
            parts.Far.overflowMode = TextOverflowModes.Overflow;
            FentetorShared.Windows.Place(parts.Far.rectTransform, width - 290f, 0f, 116f, RowHeight);
            parts.Share = FentetorShared.Windows.Button(rect, "Private", width - 168f, 8f, 78f, HeaderHeight, () =>
            {
                // Flips between private (0) and shared (1); Change ignores it for anyone but the
                // creator.
                Change(parts.E, EditShared, null, parts.E.Shared ? 0 : 1);
                FillList();
            });
            Instant(parts.Share);
            parts.Edit = FentetorShared.Windows.Button(rect, "Edit", width - 86f, 8f, 80f, HeaderHeight, () => ToggleEditor(parts.E));
            Instant(parts.Edit);
            return parts;
        }

        private static float Editor(FentetorShared.Windows.Window w, Entry e, TextMeshProUGUI rowName, float y)
        {
            float width = w.RowWidth;
            RectTransform rect = FentetorShared.Windows.Rect("Editor", w.Content);
            // The editor is an extra, destroyed and rebuilt on every refill while it stays open.
            Extras.Add(rect.gameObject);
            rect.gameObject.AddComponent<Image>().color = new Color(1f, 0.72f, 0.36f, 0.06f);
            float top = 10f;

            FentetorShared.Windows.Place(FentetorShared.Windows.Text(rect, "Name", 19f, FentetorShared.Windows.Gold, TextAlignmentOptions.Left).rectTransform, 14f, top, 84f, 38f);
            TMP_InputField box = FentetorShared.Windows.SearchBox(rect, 100f, top, 440f, 38f, "Name this portal...");
            Instant(box);
            box.characterLimit = NameLimit;
            box.SetTextWithoutNotify(e.Name ?? "");
            // Clicking the name box makes it the window's Search; onEndEdit hands that back to the
            // list's search box.
            box.onSelect.AddListener(_ =>
            {
                if (_window != null) _window.Search = box;
            });
            box.onValueChanged.AddListener(text =>
            {
                // Each key only records the text and time, updating the row and subtitle live;
                // Update or onEndEdit saves it.
                _typing = e;
                _typed = text ?? "";
                _typedAt = Time.unscaledTime;
                if (rowName != null) rowName.text = Display(_typed.Trim());
                Entry source = SourceEntry();
                if (source != null && source.Id == e.Id) UpdateSubtitle(_typed.Trim());
            });
            box.onEndEdit.AddListener(_ =>
            {
                SaveTyped();
                if (_window != null && _window.Search == box) _window.Search = _searchBox;
            });
            Instant(FentetorShared.Windows.Button(rect, "Reset", 550f, top, 96f, 38f, () =>
            {
                // Any pending typing is dropped first, so it cannot save over the restored name.
                _typing = null;
                if ((e.Name ?? "") != _startName) Change(e, EditName, _startName, 0);
                if (e.Color != _startColor) Change(e, EditColor, null, _startColor);
                if (e.Icon != _startIcon) Change(e, EditIcon, null, _startIcon);
                FillList();
            }));
            FentetorShared.Windows.Place(FentetorShared.Windows.Text(rect, "Saved as you type.", 16f, FentetorShared.Windows.Dim, TextAlignmentOptions.Left).rectTransform, 658f, top, width - 672f, 38f);
            top += RowHeight;

            FentetorShared.Windows.Place(FentetorShared.Windows.Text(rect, "Colour", 19f, FentetorShared.Windows.Gold, TextAlignmentOptions.Left).rectTransform, 14f, top, 84f, Cell);
            // Columns fill the row width on a 52-unit grid. With a row width of 830: (830 - 114) /
            // 52 = 13.8, so 13 columns; 18 colours then take 2 rows, and top grows by 2 * 52 + 6 =
            // 110.
            int colourColumns = Mathf.Max(1, Mathf.FloorToInt((width - 100f - 14f) / 52f));
            int colours = 0;
            foreach (int colour in ColorOrder)
            {
                if (colour >= Colors.Length) continue;
                int value = colour;
                RectTransform cell = FentetorShared.Windows.Rect("Colour " + colour, rect);
                FentetorShared.Windows.Place(cell, 100f + colours % colourColumns * 52f, top + colours / colourColumns * 52f, Cell, Cell);
                colours++;
                cell.gameObject.AddComponent<Image>().color = colour == 0 ? new Color(0f, 0f, 0f, 0.35f) : Colors[colour];
                Button pick = cell.gameObject.AddComponent<Button>();
                pick.transition = Selectable.Transition.None;
                pick.onClick.AddListener(() =>
                {
                    Change(e, EditColor, null, value);
                    FillList();
                });
                if (colour == 0) FentetorShared.Windows.Text(cell, "none", 14f, FentetorShared.Windows.Body, TextAlignmentOptions.Center).rectTransform.sizeDelta = new Vector2(Cell, Cell);
                if (colour == e.Color) Outline(cell);
            }
            top += Mathf.Ceil((float)colours / colourColumns) * 52f + 6f;

            FentetorShared.Windows.Place(FentetorShared.Windows.Text(rect, "Icon", 19f, FentetorShared.Windows.Gold, TextAlignmentOptions.Left).rectTransform, 14f, top, 84f, Cell);
            int iconColumns = Mathf.Max(1, Mathf.FloorToInt((width - 100f - 14f) / 52f));
            int icons = 0;
            foreach (int icon in IconOrder())
            {
                if (!Offered(icon, e.Icon)) continue;
                // Index 0 shows this portal's own piece icon. Other icons without a sprite are
                // left out and do not use a cell.
                Sprite sprite = icon == 0 ? PortalIcon(e.Prefab) : IconSprite(IconItems[icon]);
                if (icon > 0 && sprite == null) continue;
                int value = icon;
                RectTransform cell = FentetorShared.Windows.Rect("Icon " + icon, rect);
                FentetorShared.Windows.Place(cell, 100f + icons % iconColumns * 52f, top + icons / iconColumns * 52f, Cell, Cell);
                cell.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.35f);
                Button pick = cell.gameObject.AddComponent<Button>();
                pick.transition = Selectable.Transition.None;
                pick.onClick.AddListener(() =>
                {
                    Change(e, EditIcon, null, value);
                    FillList();
                });
                FentetorShared.Windows.Picture(cell, sprite, 5f, 5f, 36f, 36f);
                if (icon == e.Icon) Outline(cell);
                icons++;
            }
            top += Mathf.Ceil((float)icons / iconColumns) * 52f + 6f;

            // Uses the state cached by Layout, or asks again; the Map pin row appears only when
            // the state is known.
            int pin = PinStates.TryGetValue(e.Id, out int state) ? state : PinState(e);
            if (pin >= 0)
            {
                FentetorShared.Windows.Place(FentetorShared.Windows.Text(rect, "Map pin", 19f, FentetorShared.Windows.Gold, TextAlignmentOptions.Left).rectTransform, 14f, top, 84f, 38f);
                Button toggle = FentetorShared.Windows.Button(rect, pin == 1 ? "Hidden" : "Shown", 100f, top, 110f, 38f, () =>
                {
                    // pin is taken when the editor is built, so a click sets the opposite of what
                    // the button shows.
                    SetPinHidden(e, pin != 1);
                    FillList();
                });
                Instant(toggle);
                foreach (TMP_Text label in toggle.GetComponentsInChildren<TMP_Text>(true))
                    label.color = pin == 1 ? FentetorShared.Windows.Dim : new Color(0.55f, 0.9f, 0.45f);
                FentetorShared.Windows.Place(FentetorShared.Windows.Text(rect,
                    pin == 1 ? "Not on your map (Auto Map Pins). Click to show its pin again." : "On your map (Auto Map Pins). Hidden, it goes to the Hidden section at the bottom of the list.",
                    16f, FentetorShared.Windows.Dim, TextAlignmentOptions.Left).rectTransform, 222f, top, width - 236f, 38f);
                top += RowHeight;
            }
            // The editor's height is known only after its rows are placed, so it is sized last.
            FentetorShared.Windows.Place(rect, 0f, y, width, top);
            return y + top + 4f;
        }

        private static void Outline(RectTransform rect)
        {
            // A gold outline offset by 3 units marks the selected colour or icon.
            UnityEngine.UI.Outline outline = rect.gameObject.AddComponent<UnityEngine.UI.Outline>();
            outline.effectColor = FentetorShared.Windows.Gold;
            outline.effectDistance = new Vector2(3f, -3f);
        }

        // ---------- back to the portal you used last ----------

        private static string Here(TeleportWorld portal)
        {
            // The place key of the given portal, or null without a valid ZDO.
            ZDO zdo = portal != null && portal.m_nview != null && portal.m_nview.IsValid() ? portal.m_nview.GetZDO() : null;
            return zdo == null ? null : PlaceKey(zdo.GetPosition());
        }

        private static string NewestTrip(string here)
        {
            // The newest trip key other than here, taken from the keys alone, whether or not that
            // portal still exists.
            string newest = null;
            long at = long.MinValue;
            foreach (KeyValuePair<string, long> trip in Trips)
                if (trip.Key != here && trip.Value > at)
                {
                    newest = trip.Key;
                    at = trip.Value;
                }
            return newest;
        }

        private static Entry LastUsed(List<Entry> entries, string here)
        {
            // Among the given entries, the newest trip that is visible and not here. It can be
            // older than NewestTrip's key when that portal has gone.
            long me = Me;
            Entry best = null;
            long newest = long.MinValue;
            foreach (Entry e in entries)
                if (KeyOf(e) != here && Visible(e, me) && Trips.TryGetValue(KeyOf(e), out long at) && at > newest)
                {
                    best = e;
                    newest = at;
                }
            return best;
        }

        private static string BackName(TeleportWorld portal)
        {
            // Used for hover text, so it loads the player's data itself and falls back from the
            // list to the ZDOs, then to a plain label.
            LoadMine();
            string place = NewestTrip(Here(portal));
            if (place == null) return null;
            Entry entry = _entries?.FirstOrDefault(e => KeyOf(e) == place);
            if (entry != null) return Display(entry.Name);
            if (ZDOMan.instance != null)
                foreach (ZDO zdo in ZDOMan.instance.GetPortalList())
                    if (zdo != null && PlaceKey(zdo.GetPosition()) == place) return Display(zdo.GetString(ZDOVars.s_tag, ""));
            return "the last portal";
        }

        private static void GoBack(TeleportWorld source)
        {
            Player player = Player.m_localPlayer;
            // Refused when dead, teleporting, or with the inventory or the map open.
            if (player == null || source == null || player.IsDead() || player.IsTeleporting() || InventoryGui.IsVisible() || Minimap.IsOpen()) return;
            LoadMine();
            string newest = NewestTrip(Here(source));
            if (newest == null)
            {
                player.Message(MessageHud.MessageType.Center, "No portal used yet: E opens the list");
                return;
            }
            _source = source;
            List<Entry> entries = Known();
            // Goes at once when there is no network, when this is the server, or when the last
            // portal is already known and visible here.
            if (ZNet.instance == null || ZNet.instance.IsServer() || ZRoutedRpc.instance == null || entries.Any(e => KeyOf(e) == newest && Visible(e, Me)))
            {
                FinishGoBack(entries);
                return;
            }
            // the portal is not known here: ask the server, FinishGoBack follows its answer
            _goingBack = source;
            // The normal ask timeout in Update also covers this request.
            _asking = true;
            _askedAt = Time.unscaledTime;
            ZPackage ask = new ZPackage();
            ask.Write(Me);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), AskRpc, ask);
        }

        private static void FinishGoBack(List<Entry> entries)
        {
            // Uses the portal saved by GoBack, or the current source when called at once. Clearing
            // it stops a later OnList from travelling again.
            TeleportWorld portal = _goingBack ?? _source;
            _goingBack = null;
            Player player = Player.m_localPlayer;
            // Nothing happens if the player has moved more than 10 m from the portal while
            // waiting.
            if (player == null || portal == null || player.IsTeleporting() || Vector3.Distance(player.transform.position, portal.transform.position) > 10f) return;
            _source = portal;
            Entry last = LastUsed(entries, Here(portal));
            if (last != null)
            {
                Travel(last);
                return;
            }
            player.Message(MessageHud.MessageType.Center, "That portal is gone: E opens the list");
        }

        private static void Travel(Entry e)
        {
            Player player = Player.m_localPlayer;
            if (player == null || e == null) return;
            // The world's no-portals key, and the no-boss-portals key during a boss event or with
            // active bosses, block travel as the game does.
            if (ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoPortals))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_blocked");
                return;
            }
            if (ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBossPortals) &&
                (RandEventSystem.instance.GetBossEvent() != null || ZoneSystem.instance.GetGlobalKey(GlobalKeys.activeBosses, out float bosses) && bosses > 0f))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_blockedbyboss");
                return;
            }
            if (!player.IsTeleportable(_source != null && _source.m_allowAllItems))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_noteleport");
                return;
            }
            // A name being typed is saved before the window closes.
            SaveTyped();
            float exit = _source != null ? _source.m_exitDistance : 1f;
            // The arrival point is in front of the target along its facing, at the source portal's
            // exit distance (1 with no source) and 1 unit up.
            Vector3 forward = e.Rotation * Vector3.forward;
            Entry left = SourceEntry();
            FentetorShared.Windows.Close();
            Trips[KeyOf(e)] = DateTime.UtcNow.Ticks;
            // Travelling from A to B stamps B with t and A with t - 1. At B, NewestTrip skips B
            // and returns A.
            if (left != null) Trips[KeyOf(left)] = DateTime.UtcNow.Ticks - 1L;   // the portal you left is the one the back key returns to
            SaveMine();
            player.TeleportTo(e.Position + forward * exit + Vector3.up, e.Rotation, true);
            Game.instance.IncrementPlayerStat(PlayerStatType.PortalsUsed, 1f);
        }

        /// <summary>
        /// On the name button only, a second click while Name is already the sort flips the
        /// direction.
        /// </summary>
        private sealed class SortAgain : MonoBehaviour, IPointerClickHandler
        {
            public void OnPointerClick(PointerEventData data)
            {
                if (_sort.Value != SortBy.Name || Time.frameCount == _sortClickFrame) return;   // the click that closes the keyboard after a switch does not flip
                _zToA.Value = !_zToA.Value;
                _editing = ZDOID.None;
                UpdateSortButtons();
                FillList(false);
            }
        }

        /// <summary>
        /// Swaps the row's colour on pointer enter and exit. Place keeps Normal in step with the
        /// row's alternating colour.
        /// </summary>
        private sealed class RowHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
        {
            public Image Image;
            public Color Normal;
            public Color Over;

            public void OnPointerEnter(PointerEventData data)
            {
                if (Image != null) Image.color = Over;
            }

            public void OnPointerExit(PointerEventData data)
            {
                if (Image != null) Image.color = Normal;
            }
        }
    }
}
