// Stand-in for the game Plugin modifies: portals, the player, pairing by tag, input, the world's biomes, wards,
// global keys, icons, texts and messages, done plainly from their input. Patched methods keep the parameter names
// of Plugin's patches and are not inlined.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Splatform;
using UnityEngine;

public interface Interactable { bool Interact(Humanoid human, bool hold, bool alt); }
public interface TextReceiver { string GetText(); void SetText(string text); }
public enum PlayerStatType { PortalsUsed }
public enum GlobalKeys { NoPortals, NoBossPortals, activeBosses }

public class Game
{
    public static Game instance;
    public readonly Dictionary<PlayerStatType, float> m_stats = new Dictionary<PlayerStatType, float>();
    private ZDO m_connecting;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { instance = this; }

    // the server pairs each unconnected portal with one of the same tag, and cuts a pair whose tags differ
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConnectPortals()
    {
        List<ZDO> portals = ZDOMan.instance.GetPortalList();
        foreach (ZDO zdo in portals)
        {
            ZDOID target = zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
            ZDO other = ZDOMan.instance.GetZDO(target);
            string tag = zdo.GetString(ZDOVars.s_tag, "");
            if (!target.IsNone() && (other == null || other.GetString(ZDOVars.s_tag, "") != tag)) SetConnection(zdo, ZDOID.None, false);
            if (!zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal).IsNone()) continue;
            m_connecting = zdo;
            ZDO match = FindRandomUnconnectedPortal(portals, zdo, tag);
            m_connecting = null;
            if (match != null) SetConnection(zdo, match.m_uid, true);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ZDO FindRandomUnconnectedPortal(List<ZDO> portals, ZDO skip, string tag)
    {
        List<ZDO> matches = portals.Where(z => z != skip && z.GetString(ZDOVars.s_tag, "") == tag &&
                                               z.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal).IsNone() && !IsCurrentlyConnectingPortal(z)).ToList();
        return matches.Count == 0 ? null : matches[UnityEngine.Random.Range(0, matches.Count)];
    }

    public bool IsCurrentlyConnectingPortal(ZDO zdo) { return zdo == m_connecting; }

    public void SetConnection(ZDO portal, ZDOID target, bool both)
    {
        portal.m_connections[ZDOExtraData.ConnectionType.Portal] = target;
        ZDO other = ZDOMan.instance.GetZDO(target);
        if (both && other != null) other.m_connections[ZDOExtraData.ConnectionType.Portal] = portal.m_uid;
    }

    public void IncrementPlayerStat(PlayerStatType type, float amount = 1f)
    {
        m_stats.TryGetValue(type, out float value);
        m_stats[type] = value + amount;
    }
}

public class TeleportWorld : MonoBehaviour, Interactable, TextReceiver
{
    public ZNetView m_nview;
    public Transform m_proximityRoot;
    public float m_activationRange = 5f;
    public float m_exitDistance = 1f;
    public GameObject m_target_found;
    public bool m_hadTarget;
    public bool m_allowAllItems;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_proximityRoot = transform;
        m_target_found = new GameObject("TargetFound");
        m_target_found.transform.SetParent(transform);
        m_target_found.SetActive(false);
    }

    private ZDO Target()
    {
        return m_nview.IsValid() ? ZDOMan.instance.GetZDO(m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal)) : null;
    }

    // ready (glowing) while a player who may travel is near and the pair is found
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePortal()
    {
        if (!m_nview.IsValid()) return;
        Player player = Player.GetClosestPlayer(m_proximityRoot.position, m_activationRange);
        m_hadTarget = Target() != null;
        m_target_found.SetActive(player != null && player.IsTeleportable(m_allowAllItems) && m_hadTarget);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        return Localization.instance.Localize("$piece_portal_tag: \"" + GetText() + "\"\n[<color=yellow><b>$KEY_Use</b></color>] $piece_portal_settag");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold) return false;
        if (!PrivateArea.CheckAccess(transform.position, 0f, true, false))
        {
            human.Message(MessageHud.MessageType.Center, "$piece_noaccess");
            return true;
        }
        TextInput.instance.RequestText(this, "$piece_portal_tag", 10);
        return true;
    }

    // walking in: to the paired portal, in front of it
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Teleport(Player player)
    {
        ZDO target = Target();
        if (target == null) return;
        if (!player.IsTeleportable(m_allowAllItems))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_noteleport");
            return;
        }
        Quaternion rotation = target.GetRotation();
        player.TeleportTo(target.GetPosition() + rotation * Vector3.forward * m_exitDistance + Vector3.up, rotation, true);
        Game.instance.IncrementPlayerStat(PlayerStatType.PortalsUsed);
    }

    public string GetText() { return m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_tag, "") : ""; }

    public void SetText(string text)
    {
        if (!m_nview.IsValid()) return;
        m_nview.ClaimOwnership();
        m_nview.GetZDO().Set(ZDOVars.s_tag, text);
        m_nview.GetZDO().Set(ZDOVars.s_tagauthor, PlatformManager.DistributionPlatform.LocalUser.PlatformUserID.ToString());
    }
}

public class Character : MonoBehaviour
{
    public float m_health = 100f;
    public bool IsDead() { return m_health <= 0f; }

    public void Message(MessageHud.MessageType type, string text)
    {
        if (this == Player.m_localPlayer) MessageHud.instance.ShowMessage(type, text);
    }
}

public class Humanoid : Character
{
    public readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    public long m_playerID;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public bool m_crouchToggled;
    public bool m_teleporting;
    public GameObject m_hovering;

    public long GetPlayerID() { return m_playerID; }
    public bool IsTeleporting() { return m_teleporting; }
    public GameObject GetHoverObject() { return m_hovering; }
    public void SetCrouch(bool crouch) { m_crouchToggled = crouch; }

    /// <summary>
    /// Moves the player at once and ignores distantTeleport; the game's TeleportTo returns whether
    /// a teleport began and moves the player only after the destination area has loaded.
    /// </summary>
    public void TeleportTo(Vector3 position, Quaternion rotation, bool distantTeleport)
    {
        transform.position = position;
        transform.rotation = rotation;
        m_hovering = null;
        m_teleporting = true;
    }

    // an item that may not go through portals stops the player, unless the portal allows all items
    public bool IsTeleportable(bool allowAllItems) { return allowAllItems || m_inventory.All(item => item.m_shared.m_teleportable); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() { return !IsDead() && !TextInput.IsVisible() && !InventoryGui.IsVisible() && !Minimap.IsOpen(); }

    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        return s_players.Where(p => p != null && Vector3.Distance(p.transform.position, point) <= maxRange)
            .OrderBy(p => Vector3.Distance(p.transform.position, point)).FirstOrDefault();
    }

    private void Awake() { s_players.Add(this); }
    private void OnDestroy() { s_players.Remove(this); }

    // the arrival ends a teleport; Ctrl toggles crouch; E uses the object looked at, with alt while Shift is held
    private void Update()
    {
        m_teleporting = false;
        if (!TakeInput()) return;
        if (ZInput.GetButtonDown("Crouch")) m_crouchToggled = !m_crouchToggled;
        if (ZInput.GetButtonDown("Use") && m_hovering != null)
            m_hovering.GetComponentInParent<Interactable>()?.Interact(this, false, ZInput.GetButton("AltPlace"));
    }
}

public static class ZInput
{
    public static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
    public static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();
    public static bool s_gamepad;
    public static Vector2 s_leftStick;
    public static float s_scrollWheel;

    private static readonly Dictionary<string, KeyCode[]> Buttons = new Dictionary<string, KeyCode[]>
    {
        ["Forward"] = new[] { KeyCode.W }, ["Backward"] = new[] { KeyCode.S }, ["Left"] = new[] { KeyCode.A }, ["Right"] = new[] { KeyCode.D },
        ["Use"] = new[] { KeyCode.E }, ["Crouch"] = new[] { KeyCode.LeftControl }, ["AltPlace"] = new[] { KeyCode.LeftShift, KeyCode.RightShift }
    };

    public static bool GetKeyDown(KeyCode key) { return s_down.Contains(key); }
    public static bool GetKey(KeyCode key) { return s_held.Contains(key); }
    public static bool GetButtonDown(string name) { return Buttons[name].Any(GetKeyDown); }
    public static bool GetButton(string name) { return Buttons[name].Any(GetKey); }
    public static bool IsGamepadActive() { return s_gamepad; }
    public static Vector2 GetJoyLeftStick() { return s_leftStick; }
    public static float GetMouseScrollWheel() { return s_scrollWheel; }
}

public class ZoneSystem
{
    public static ZoneSystem instance;
    public readonly Dictionary<GlobalKeys, float> m_globalKeys = new Dictionary<GlobalKeys, float>();
    public bool GetGlobalKey(GlobalKeys key) { return m_globalKeys.ContainsKey(key); }
    public bool GetGlobalKey(GlobalKeys key, out float value) { return m_globalKeys.TryGetValue(key, out value); }
}

public class RandEventSystem
{
    public static RandEventSystem instance;
    public object m_bossEvent;
    public object GetBossEvent() { return m_bossEvent; }
}

public class Heightmap
{
    /// <summary>
    /// These values run one after another from None, while the game's Biome is a set of bit flags
    /// with other numbers, so casts or arithmetic on these values do not carry over to the game.
    /// </summary>
    public enum Biome { None, Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, AshLands, DeepNorth, Ocean }
}

public class WorldGenerator
{
    public static WorldGenerator instance;

    // rings of 1 km from the world's centre, then the ocean
    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel, bool waterAlwaysOcean)
    {
        // The game picks biomes from noise and height, not from distance alone, and oceanLevel and
        // waterAlwaysOcean are ignored here. For example, a point 2500 m from the centre gives
        // ring 2, Meadows plus 2, which is Swamp; from 8000 m on it is always Ocean.
        int ring = (int)(Math.Sqrt(wx * wx + wy * wy) / 1000.0);
        return ring < 8 ? Heightmap.Biome.Meadows + ring : Heightmap.Biome.Ocean;
    }
}

public class Minimap
{
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Icon4, Bed, Boss, Hildir1 }
    public static Minimap instance;
    public static bool m_open;
    private readonly Dictionary<string, Sprite> m_locationIcons = new[] { "StartTemple", "Eikthyrnir", "GDKing", "Bonemass" }.ToDictionary(n => n, n => new Sprite(n));
    private readonly Dictionary<PinType, Sprite> m_pinSprites = Enum.GetValues(typeof(PinType)).Cast<PinType>().ToDictionary(t => t, t => new Sprite(t.ToString()));

    public static bool IsOpen() { return m_open; }
    public Sprite GetLocationIcon(string name) { return m_locationIcons.TryGetValue(name, out Sprite sprite) ? sprite : null; }
    public Sprite GetSprite(PinType type) { return m_pinSprites[type]; }
}

public class ObjectDB
{
    public static ObjectDB instance;
    public readonly List<GameObject> m_items = new List<GameObject>();

    public ObjectDB()
    {
        // the ores and metals may not go through portals
        foreach (string name in new[] { "Wood", "Stone", "CopperOre", "Flametal", "FlametalNew", "FlametalOre", "Flametal_Frags", "GoblinTotem1",
                     "TrophyBoar", "TrophyDeer", "TrophyEikthyr", "TrophyFader", "TrophyGhost", "TrophySkeletonHildir" })
        {
            GameObject item = new GameObject(name);
            item.SetActive(false);
            ItemDrop drop = item.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_icons = new[] { new Sprite(name) };
            drop.m_itemData.m_shared.m_teleportable = !name.Contains("Ore") && !name.StartsWith("Flametal");
            m_items.Add(item);
        }
    }

    public GameObject GetItemPrefab(string name) { return m_items.FirstOrDefault(i => i.name == name); }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        /// <summary>
        /// Always the first icon; the game picks the icon by the item's variant.
        /// </summary>
        public Sprite GetIcon() { return m_shared.m_icons[0]; }

        public class SharedData
        {
            public Sprite[] m_icons;
            public bool m_teleportable = true;
        }
    }
}

public class Piece : MonoBehaviour
{
    public Sprite m_icon;
}

public class Localization
{
    public static Localization instance = new Localization();
    public readonly Dictionary<string, string> m_words = new Dictionary<string, string>
    {
        ["KEY_Use"] = "E", ["KEY_AltPlace"] = "Shift", ["piece_portal_tag"] = "Tag", ["piece_portal_settag"] = "Set tag",
        ["biome_meadows"] = "Meadows", ["biome_blackforest"] = "Black Forest", ["biome_swamp"] = "Swamp", ["biome_mountain"] = "Mountain",
        ["biome_plains"] = "Plains", ["biome_mistlands"] = "Mistlands", ["biome_ashlands"] = "Ashlands", ["biome_deepnorth"] = "Deep North", ["biome_ocean"] = "Ocean"
    };

    // replaces the $words it knows
    public string Localize(string text)
    {
        // A word it does not know stays as $word here, where the game's localization shows such a
        // word in square brackets.
        return Regex.Replace(text, @"\$(\w+)", m => m_words.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);
    }
}

public static class InventoryGui
{
    public static bool m_visible;
    public static bool IsVisible() { return m_visible; }
}

public class MessageHud
{
    public enum MessageType { TopLeft, Center }
    public static MessageHud instance;
    public Action<string> m_output;
    public void ShowMessage(MessageType type, string text) { m_output?.Invoke(Localization.instance.Localize(text)); }
}

// a ward: only its owner may change what stands inside it
public class PrivateArea
{
    public static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public Vector3 m_position;
    public float m_radius;
    public long m_owner;

    /// <summary>
    /// flash and wardCheck are ignored and only a ward's owner passes. The game's check also lets a
    /// ward's permitted players in, skips wards that are switched off, and flashes a ward that
    /// denies access when flash is set.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius, bool flash, bool wardCheck)
    {
        long me = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        return m_allAreas.All(a => a.m_owner == me || Vector3.Distance(a.m_position, point) > a.m_radius + radius);
    }
}

// the game's text box: typed text, Enter gives it to the receiver, Escape drops it
public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public TextReceiver m_receiver;
    public string m_topic;
    public string m_text = "";
    public int m_charLimit;
    public bool m_visible;

    public static bool IsVisible() { return instance != null && instance.m_visible; }

    public void RequestText(TextReceiver receiver, string topic, int charLimit)
    {
        m_receiver = receiver;
        m_topic = topic;
        m_charLimit = charLimit;
        m_text = "";
        m_visible = true;
    }

    public void Type(string text) { m_text = (m_text + text).Substring(0, Math.Min(m_charLimit, m_text.Length + text.Length)); }

    private void Awake() { instance = this; }

    private void Update()
    {
        if (!m_visible) return;
        if (ZInput.GetKeyDown(KeyCode.Escape)) m_visible = false;
        if (!ZInput.GetKeyDown(KeyCode.Return)) return;
        m_visible = false;
        m_receiver.SetText(m_text);
    }
}

namespace Splatform
{
    public static class PlatformManager
    {
        public static readonly DistributionPlatform DistributionPlatform = new DistributionPlatform();
    }

    public class DistributionPlatform
    {
        public PlatformUser LocalUser = new PlatformUser();
    }

    public class PlatformUser
    {
        public string PlatformUserID = "";
    }
}
