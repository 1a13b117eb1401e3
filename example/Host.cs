/*
 * Runs a scripted play session for the plug-in. The constructor sets up the game's singletons, a
 * server and a client peer (or one peer with --single), and the player with its character object,
 * then adds the plug-in and starts each peer's game. Run turns one text command into a change to
 * the world or to simulated input, then steps frames. Each frame Step advances time, updates every
 * behaviour, delivers routed RPCs, lets the server connect portals, copies and loads what is near
 * the player on the client, and hands queued keys to the event system. Screen reads the open
 * window back as lines of text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using BepInEx;
using FentetorShared;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PortalList.Example
{
    // The start: does what the loader and the game do, and no more. Builds the stand-in world, loads the plug-in as
    // the loader does, starts the game on each peer, then plays the player's actions, stepping frames after each.
    public sealed class Host
    {
        public const long WorldId = 20261215L;
        public const long PlayerId = 1001L;
        /// <summary>
        /// Seconds added to unscaledTime per stepped frame, so 'wait 1' steps RoundToInt(1 / 0.05)
        /// = 20 frames.
        /// </summary>
        private const float Frame = 0.05f;
        private const int Frames = 6;         // stepped after each action
        private const float Near = 100f;      // the client learns and loads what is this near the player
        private readonly TextWriter _out;
        private readonly string _profile;
        public readonly ZNet Server, Client;  // one peer that is both with --single
        public readonly GameObject PluginObject;
        private readonly Player _player;

        public Host(TextWriter output, string folder, params string[] flags)
        {
            _out = output;
            _profile = Path.Combine(folder, "profile.json");
            bool single = flags.Contains("--single"), vanilla = flags.Contains("--vanilla-server");
            Debug.Output = line => _out.WriteLine(line);
            MessageHud.instance = new MessageHud { m_output = text => _out.WriteLine("Message: " + text) };
            ZNetScene.instance = new ZNetScene();
            ObjectDB.instance = new ObjectDB();
            ZoneSystem.instance = new ZoneSystem();
            WorldGenerator.instance = new WorldGenerator();
            Minimap.instance = new Minimap();
            RandEventSystem.instance = new RandEventSystem();
            new GameObject("TextInput").AddComponent<TextInput>();
            Server = new ZNet(1L, true, WorldId);
            Client = single ? Server : new ZNet(2L, false, WorldId);
            if (vanilla) Start(Server);   // a server without the mod: its game starts with no plug-in loaded
            Client.MakeCurrent();
            _player = new GameObject("Player").AddComponent<Player>();
            _player.m_playerID = PlayerId;
            // the player's character: its object carries the player's ID, and the server knows it
            ZDO character = Client.m_zdoMan.CreateNewZDO(Vector3.zero, "Player".GetStableHashCode());
            character.Set(ZDOVars.s_playerID, PlayerId);
            // The same instance, not a copy, is stored in the server's table under its ID, so a
            // change made to it on either peer shows on both.
            Server.m_zdoMan.m_objects[character.m_uid] = character;
            Client.m_self.m_characterID = character.m_uid;
            // Custom data that Quit saved on an earlier run in this folder is read back before the
            // plug-in is added, so state kept in the profile carries over between runs.
            if (File.Exists(_profile)) _player.m_customData = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_profile));
            Player.m_localPlayer = _player;
            Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID = "Player_" + PlayerId;
            // Must be set before the plug-in is added, because its base constructor builds the
            // config file's path from Paths.ConfigPath at that moment.
            Paths.ConfigPath = Path.Combine(folder, "BepInEx", "config");
            PluginObject = new GameObject("PortalList");
            PluginObject.AddComponent<Plugin>();
            // Unless it already started without the mod, the server's game starts only now, after
            // the plug-in exists. With --single, Server and Client are one peer, and Start(Client)
            // starts it exactly once.
            if (!vanilla && !single) Start(Server);
            Start(Client);
            // One frame lets the new behaviours run their first Update and delivers the RPCs sent
            // while the games started.
            Step(1);
        }

        private void Start(ZNet peer)
        {
            peer.MakeCurrent();
            peer.m_game.Start();
            Client?.MakeCurrent();
        }

        // the profile is saved and the plug-in's object destroyed
        public void Quit()
        {
            // The profile is written while the plug-in still lives. The frame after its
            // destruction then runs without it, and Screen prints whatever window is still open.
            File.WriteAllText(_profile, JsonSerializer.Serialize(_player.m_customData));
            UnityEngine.Object.Destroy(PluginObject);
            Step(1);
            Screen();
        }

        public void Step(int frames)
        {
            for (int i = 0; i < frames; i++)
            {
                // Order within a frame: client behaviours react to this frame's input, routed RPCs
                // are delivered, and the server connects portals. Next the client learns and loads
                // objects within Near of the player and portals update. Only then are queued key
                // presses handed to the event system.
                Time.frameCount++;
                Time.unscaledTime += Frame;
                Client.MakeCurrent();
                MonoBehaviour.UpdateAll();
                ZRoutedRpc.Deliver();
                Server.MakeCurrent();
                Server.m_game.ConnectPortals();
                Client.MakeCurrent();
                if (Client != Server) Client.m_zdoMan.Learn(Server.m_zdoMan, _player.transform.position, Near);
                ZNetScene.instance.Load(Client.m_zdoMan, _player.transform.position, Near);
                foreach (TeleportWorld portal in UnityEngine.Object.FindObjectsByType<TeleportWorld>(FindObjectsSortMode.None)) Debug.Safe(portal.UpdatePortal);
                foreach (KeyCode key in ZInput.s_down) EventSystem.Key(key);
                // A key counts as just pressed for one frame only, and a scroll value likewise
                // lasts one frame.
                ZInput.s_down.Clear();
                ZInput.s_scrollWheel = 0f;
            }
        }

        /// <summary>
        /// The first word picks the command, and rest is everything after it, trimmed, so click,
        /// type and set keep their spaces: 'click Open 2' gives rest 'Open 2'. Commands that only
        /// read or do their own stepping (look, where, press, wait, screen, unknown) return early.
        /// All others are followed by six frames, 0.3 s.
        /// </summary>
        public void Run(string line)
        {
            string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) return;
            string rest = line.Trim().Substring(w[0].Length).Trim();
            switch (w[0])
            {
                case "build": Build(w); break;
                case "unbuild":
                    ZDOID gone = Find(w[1]).m_uid;
                    Server.m_zdoMan.m_objects.Remove(gone);
                    Client.m_zdoMan.m_objects.Remove(gone);
                    break;
                case "go": MoveTo(new Vector3(Number(w[1]), 0f, Number(w[2]))); break;
                case "look": Look(Find(w[1])); return;
                case "walk": Walk(Find(w[1])); break;
                case "where":
                    Vector3 p = _player.transform.position;
                    _out.WriteLine("At " + Number(p.x) + ", " + Number(p.y) + ", " + Number(p.z) + (_player.m_crouchToggled ? ", crouching" : ""));
                    return;
                case "press": Press(w[1]); return;
                case "gamepad": ZInput.s_gamepad = w[1] == "on"; break;
                case "stick": ZInput.s_leftStick = new Vector2(Number(w[1]), Number(w[2])); break;
                // The sign is flipped, so 'scroll 1' gives a wheel value of -1. The window driver
                // turns that into a move 60 units further down the list.
                case "scroll": ZInput.s_scrollWheel = -Number(w[1]); break;
                case "click": Click(rest); break;
                case "type":
                    if (TextInput.IsVisible()) TextInput.instance.Type(rest);
                    else if (EventSystem.focused != null) EventSystem.Type(rest);
                    else _out.WriteLine("Nothing takes typing.");
                    break;
                // Seconds become frames: wait 1 steps 20 frames, while wait 0.02 rounds to 0.
                case "wait": Step(Mathf.RoundToInt(Number(w[1]) / Frame)); return;
                case "carry":
                    _player.m_inventory.Clear();
                    if (w[1] != "nothing") _player.m_inventory.Add(ObjectDB.instance.GetItemPrefab(w[1]).GetComponent<ItemDrop>().m_itemData);
                    break;
                // 'global KEY [VALUE]': the key must match the enum name exactly, case included,
                // and a missing value is stored as 0.
                case "global": ZoneSystem.instance.m_globalKeys[Enum.Parse<GlobalKeys>(w[1])] = w.Length > 2 ? Number(w[2]) : 0f; break;
                case "ward": PrivateArea.m_allAreas.Add(new PrivateArea { m_position = new Vector3(Number(w[1]), 0f, Number(w[2])), m_radius = Number(w[3]), m_owner = -1L }); break;
                case "set":
                    string[] setting = rest.Split('=', 2);
                    PluginObject.GetComponent<BaseUnityPlugin>().Config.Find(setting[0].Trim()).SetSerializedValue(setting[1].Trim());
                    break;
                case "screen": Screen(); return;
                default: _out.WriteLine("Unknown command: " + w[0]); return;
            }
            Step(Frames);
        }

        // build NAME X Z [by ID] [shared] [far]: far, only the server knows it until the player comes near
        private void Build(string[] w)
        {
            // Index 0 is the command word itself, so only a later 'by' counts. Example: 'build
            // Home 10 -5 by 2002 shared' makes a portal tagged Home at (10, 0, -5), created by
            // 2002, with the shared flag 1. Since 'far' is absent, the client knows it at once.
            int by = Array.IndexOf(w, "by");
            ZDO zdo = Server.m_zdoMan.CreateNewZDO(new Vector3(Number(w[2]), 0f, Number(w[3])), "portal_wood".GetStableHashCode());
            zdo.Set(ZDOVars.s_tag, w[1]);
            zdo.Set(ZDOVars.s_creator, by > 0 ? long.Parse(w[by + 1], CultureInfo.InvariantCulture) : PlayerId);
            if (w.Contains("shared")) zdo.Set("fentetor_portal_shared", 1);
            // A far portal stays only in the server's table until Step's Learn copies it, once the
            // player is within Near.
            if (!w.Contains("far")) Client.m_zdoMan.m_objects[zdo.m_uid] = zdo;
        }

        private ZDO Find(string name)
        {
            // Searches the server's portal list, so far portals are found too. When two portals
            // share a name, the first in that list wins; no match throws ArgumentException.
            return Server.m_zdoMan.GetPortalList().FirstOrDefault(z => z.GetString(ZDOVars.s_tag, "") == name) ?? throw new ArgumentException("No portal is named " + name);
        }

        private void MoveTo(Vector3 position)
        {
            _player.transform.position = position;
            _player.m_hovering = null;
        }

        private TeleportWorld Loaded(ZDO zdo)
        {
            return ZNetScene.instance.m_instances[zdo].GetComponent<TeleportWorld>();
        }

        // stand 2 m before it, look at it: its hover text and whether it glows
        private void Look(ZDO zdo)
        {
            // Vector3.forward rotated by the portal's rotation is its facing: with identity
            // rotation, a portal at (10, 0, -5) puts the player at (10, 0, -3). The frames let the
            // client load the portal before Loaded reads the scene, and hovering is set after them
            // because MoveTo cleared it.
            MoveTo(zdo.GetPosition() + zdo.GetRotation() * Vector3.forward * 2f);
            Step(Frames);
            TeleportWorld portal = Loaded(zdo);
            _player.m_hovering = portal.gameObject;
            _out.WriteLine(StringExtensionMethods.RemoveRichTextTags(portal.GetHoverText()));
            _out.WriteLine("Glows: " + (portal.m_target_found.activeSelf ? "yes" : "no"));
        }

        private void Walk(ZDO zdo)
        {
            MoveTo(zdo.GetPosition());
            Step(1);
            Debug.Safe(() => Loaded(zdo).Teleport(_player));
        }

        // modifiers go down a frame before the key, as fingers do
        private void Press(string keys)
        {
            // 'LeftControl+F' parses case-insensitively into two codes. Each goes down and is
            // held, with a frame stepped after each, so the modifier is already held when F goes
            // down. All keys are released together before the usual six frames.
            KeyCode[] codes = keys.Split('+').Select(k => Enum.Parse<KeyCode>(k, true)).ToArray();
            foreach (KeyCode key in codes)
            {
                ZInput.s_down.Add(key);
                ZInput.s_held.Add(key);
                Step(1);
            }
            ZInput.s_held.Clear();
            Step(Frames);
        }

        private void Click(string what)
        {
            List<Shown> shown = Elements();
            int n = 1;
            int space = what.LastIndexOf(' ');
            // A trailing number picks among equal matches: 'click Open 2' clicks the second
            // element matching 'Open', unless some element matches 'Open 2' itself. Matching uses
            // the raw name, text or sprite name, not the decorated text Screen prints. A failed
            // TryParse leaves n at 0, and Skip(-1) skips nothing.
            if (!shown.Any(e => e.Is(what)) && space > 0 && int.TryParse(what.Substring(space + 1), out n)) what = what.Substring(0, space);
            Shown target = shown.Where(e => e.Is(what)).Skip(n - 1).FirstOrDefault();
            if (target == null) _out.WriteLine("Nothing shown is " + what);
            else EventSystem.Click(target.Graphic.gameObject);
        }

        // the open window as seen: its lines from top to bottom, each element left to right
        public void Screen()
        {
            if (TextInput.IsVisible()) _out.WriteLine("Text box, " + Localization.instance.Localize(TextInput.instance.m_topic) + ": " + TextInput.instance.m_text + "_");
            List<Shown> shown = Elements();
            if (shown.Count == 0) _out.WriteLine("No window is open.");
            // Elements arrive sorted by Top, measured downward from the panel's top edge. An
            // element starts a new line when its top is at or below the lowest bottom of the
            // current line, within 0.5. For example, a title from 14 to 54 and a subtitle at 62
            // give two lines, while two buttons both at 100 share one line, ordered by X. The
            // appended null flushes the last line.
            float bottom = float.MinValue;
            List<Shown> line = new List<Shown>();
            foreach (Shown e in shown.Append(null))
            {
                if (e == null || e.Top >= bottom - 0.5f)
                {
                    if (line.Count > 0) _out.WriteLine(string.Join("  ", line.OrderBy(x => x.X).Select(x => x.Text)));
                    line.Clear();
                    bottom = float.MinValue;
                }
                if (e == null) break;
                line.Add(e);
                bottom = Math.Max(bottom, e.Bottom);
            }
        }

        private sealed class Shown
        {
            public Graphic Graphic;
            public string Text;
            public float Top, Bottom, X;

            public bool Is(string what)
            {
                return Graphic.name == what || (Graphic as TMP_Text)?.text == what || (Graphic as Image)?.sprite?.name == what;
            }
        }

        // what the player sees of the window, in reading order; the list only inside its view
        private static List<Shown> Elements()
        {
            List<Shown> shown = new List<Shown>();
            Windows.Window window = Windows.Current;
            if (!Windows.IsOpen) return shown;
            Rect panel = window.Panel.WorldRect(), view = window.View.WorldRect();
            foreach (Graphic g in window.Panel.GetComponentsInChildren<Graphic>(false))
            {
                string text = Describe(g);
                Rect r = g.rectTransform.WorldRect(), unit = Unit(g, window.View);
                float middle = unit.y + unit.height / 2f;
                // Graphics with no description are dropped. Graphics inside the list's View are
                // also dropped when the middle of their row lies above or below the View. The
                // title, the hint and other parts of the panel always show.
                if (text == null || IsUnder(g.transform, window.View) && (middle < view.y || middle > view.yMax)) continue;
                shown.Add(new Shown { Graphic = g, Text = text, Top = panel.yMax - r.yMax, Bottom = panel.yMax - r.y, X = r.x });
            }
            return shown.OrderBy(e => e.Top).ThenBy(e => e.X).ToList();
        }

        // a list element shows while the middle of its row (or of its cell in an editor) is inside the view
        private static Rect Unit(Graphic g, Transform view)
        {
            RectTransform unit = g.rectTransform;
            // Climbs from the graphic's parent while each ancestor is a RectTransform at most 60
            // tall and is not the View, keeping the last one. For example, a 20-high label in a
            // 40-high row inside 800-high content gives the row.
            for (Transform t = unit.parent; t != view && t is RectTransform r && r.WorldRect().height <= 60f; t = t.parent) unit = r;
            return unit.WorldRect();
        }

        private static bool IsUnder(Transform t, Transform ancestor)
        {
            for (; !(t is null); t = t.parent)
                if (t == ancestor) return true;
            return false;
        }

        // a text as it reads, a button's label in [ ] (in ( ) when it is off), a field's text in { }, a picture as
        // [sprite], a small coloured patch as |name #colour|; * marks what is outlined
        private static string Describe(Graphic g)
        {
            if (!g.enabled) return null;
            string text;
            Button button = g.transform.parent?.GetComponent<Button>();
            TMP_InputField field = g.transform.parent?.GetComponent<TMP_InputField>();
            if (g is TMP_Text t)
            {
                if (t.text.Length == 0) return null;
                text = StringExtensionMethods.RemoveRichTextTags(t.text);
                if (field != null) text = "{" + text + (field.isFocused ? "_" : "") + "}";
                else if (button != null && g.name == "Label") text = button.interactable ? "[" + text + "]" : "(" + text + ")";
                else if (!Same(t.color, Windows.Body) && !Same(t.color, Windows.Dim) && !Same(t.color, Windows.Gold)) text += "<" + Hex(t.color) + ">";
            }
            else if (g is Image image && image.sprite != null) text = "[" + image.sprite.name + "]";
            else if (g is Image patch && g.color.a >= 0.5f && g.rectTransform.WorldRect().width <= 50f) text = "|" + g.name + " " + Hex(patch.color) + "|";
            else return null;
            // An Outline on the graphic or on its parent, such as a button's, is marked with a
            // leading *.
            return g.GetComponent<Outline>() != null || g.transform.parent?.GetComponent<Outline>() != null ? "*" + text : text;
        }

        private static bool Same(Color a, Color b) { return Hex(a) == Hex(b); }

        private static string Hex(Color c)
        {
            // Each channel is scaled to 0..255, rounded and written as two hex digits, with alpha
            // left out: white gives #FFFFFF.
            return "#" + string.Concat(new[] { c.r, c.g, c.b }.Select(v => ((int)Math.Round(v * 255f)).ToString("X2")));
        }

        private static float Number(string text) { return float.Parse(text, CultureInfo.InvariantCulture); }
        private static string Number(float value) { return value.ToString("0.0", CultureInfo.InvariantCulture); }
    }
}
