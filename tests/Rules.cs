/*
 * xUnit facts that start the example program with a fresh Run, which gets its own temporary
 * folder, feed it player commands and check the text it prints. Each Play is one process: every
 * command goes in on standard input, and the end of input saves the profile into that folder. A
 * Run used for two Plays therefore lets the second process read what the first one saved. Shared
 * setup lines are joined in front of each test's own commands.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using PortalList.Example;
using Xunit;
using static PortalList.Tests.Jobs;

namespace PortalList.Tests
{
    // the rules the jobs rest on
    public class Rules
    {
        /// <summary>
        /// Two portals named A and B, 20 apart along x, used as the starting world by several
        /// facts.
        /// </summary>
        private static readonly string[] TwoPortals = { "build A 0 0", "build B 20 0" };

        /// <summary>
        /// The shared lines come first. For example, TwoPortals with "walk A" becomes three
        /// commands: build A, build B, walk A.
        /// </summary>
        private static string Play(Run run, string[] first, params string[] then) { return run.Play(first.Concat(then).ToArray()); }

        [Fact]
        public void TravelIsRefused()
        {
            // After each refused trip, "where" must still report the spot the trip started from.
            Assert.Contains("Message: $msg_blocked\nAt 0.0, 0.0, 0.0", Play(new Run(), TwoPortals, "global NoPortals", "walk A", "click B", "where"));
            Assert.Contains("Message: $msg_blockedbyboss\nAt 0.0, 0.0, 0.0", Play(new Run(), TwoPortals, "global NoBossPortals", "global activeBosses 1", "walk A", "click B", "where"));
            // The carried item is reported on the list screen before the click, and the click is
            // then refused.
            InOrder(Play(new Run(), TwoPortals, "carry CopperOre", "walk A", "screen", "click B", "where"),
                "You are at: A  - you carry something that cannot go through portals", "Message: $msg_noteleport\nAt 0.0, 0.0, 0.0");
        }

        [Fact]
        public void BackKeyWithoutATrip()
        {
            Assert.Contains("Message: No portal used yet: E opens the list", Play(new Run(), TwoPortals, "look B", "press LeftControl+E"));
            // The trip happened, but A was removed afterwards, so the back key has nowhere to
            // return to.
            Assert.Contains("Message: That portal is gone: E opens the list",
                Play(new Run(), TwoPortals, "walk A", "click B", "unbuild A", "look B", "press LeftControl+E"));
        }

        // the trips come from the saved profile; a portal the client does not know is asked of the server
        [Fact]
        public void BackKeyAfterARestart()
        {
            // The one Run is reused so that its later Plays read the profile.json left in
            // Run.Folder.
            Run run = new Run();
            string[] world = { "build A 500 0", "build B 800 0" };
            // This process's output is discarded; only the trip saved when it quits matters.
            Play(run, world, "walk A", "click B");
            Assert.EndsWith("At 500.0, 1.0, 1.0\nNo window is open.\n", Play(run, world, "look B", "press LeftControl+E", "where"));
            // The same trip is replayed with A marked far, the case the comment above says is
            // asked of the server.
            Assert.EndsWith("At 500.0, 1.0, 1.0\nNo window is open.\n", Play(run, new[] { "build A 500 0 far", "build B 800 0" }, "look B", "press LeftControl+E", "where"));
        }

        // Ctrl counts on either side; with a controller alt + Use; the crouch from Ctrl is undone
        [Fact]
        public void BackKeyModifiers()
        {
            string[] trip = { "build A 0 0", "build B 20 0", "walk A", "click B", "look B" };
            Assert.EndsWith("At 0.0, 1.0, 1.0\nNo window is open.\n", Play(new Run(), trip, "press RightControl+E", "where"));
            // LeftControl still works after the key is rebound to E with RightControl.
            Assert.EndsWith("At 0.0, 1.0, 1.0\nNo window is open.\n", Play(new Run(), trip, "set Back to last portal key = E + RightControl", "press LeftControl+E", "where"));
            Assert.EndsWith("At 0.0, 1.0, 1.0\nNo window is open.\n", Play(new Run(), trip, "gamepad on", "press LeftShift+E", "where"));
            // Control pressed alone leaves the player crouching where they stand, with no trip
            // taken.
            Assert.EndsWith("At 20.0, 0.0, 2.0, crouching\nNo window is open.\n", Play(new Run(), trip, "press LeftControl", "where"));
        }

        // the server answers with the player's own, the shared and the unowned portals
        [Fact]
        public void WhoSeesAPortal()
        {
            string seen = new Run().Play("build A 0 0", "build Mine 600 0 far", "build Theirs 700 0 by 2002 far", "build Open 800 0 by 2002 shared far",
                "build Nobody 900 0 by 0 far", "walk A", "screen");
            // Other players' portals are checked only if they are shared or unowned; Theirs has
            // neither and must not appear.
            InOrder(seen, "Mine", "Nobody", "Open");
            Assert.DoesNotContain("Theirs", seen);
        }

        // one owner's portals pair, and two open ones; a pair made private is cut
        [Fact]
        public void WhichPortalsPair()
        {
            string seen = new Run().Play("set Open the list when walking into a portal = false", "build X 0 0", "build X 30 0 by 2002", "walk X", "where",
                "build Z 0 60 by 0", "build Z 30 60 by 2002 shared", "walk Z", "where",
                "build Y 0 120 shared", "build Y 30 120 by 2002 shared", "walk Y", "where", "look Y", "press E", "click Shared", "press Escape", "walk Y", "where");
            // In each pair, "where" shows whether the walk crossed to the twin portal or stayed
            // put. The last pair stays at 0, 0, 120 once Shared has been clicked off.
            InOrder(seen, "At 0.0, 0.0, 0.0", "At 30.0, 1.0, 61.0", "At 30.0, 1.0, 121.0", "At 0.0, 0.0, 120.0");
        }

        // anyone edits an unowned portal or a loaded one outside a foreign ward; only the owner shares
        [Fact]
        public void WhoMayEditAndShare()
        {
            string seen = new Run().Play("build A 0 0", "build B 20 0 by 2002 shared", "build C 40 0 by 2002 shared", "build D 60 0", "build E 80 0 by 0",
                "build F 900 0 by 2002 shared far", "ward 40 0 5", "ward 60 0 5", "click A - Z", "walk A", "click A - Z", "screen");
            // Parentheses instead of brackets mark C, which sits inside the ward at 40, 0, and the
            // far portal F.
            InOrder(seen, "B  Meadows  [portal_wood]  20 m  [Edit]", "C  Meadows  [portal_wood]  40 m  (Edit)", "D  Meadows  [portal_wood]  60 m  [Private]  [Edit]",
                "E  Meadows  [portal_wood]  80 m  [Edit]", "F  Meadows  [portal_wood]  900 m  (Edit)");
        }

        // favourites and at most 200 recent trips, under this world's key; another world's stay as they were
        [Fact]
        public void ProfileTextForm()
        {
            Run run = new Run();
            string key = "fentetor.portallist." + Host.WorldId;
            // Builds 250 old trips, r:0.0,0.0,9.0:1000 through r:249.0,0.0,9.0:1249. The z of 9
            // keeps them apart from the new trip out of A.
            string trips = string.Concat(Enumerable.Range(0, 250).Select(i => "r:" + i + ".0,0.0,9.0:" + (1000 + i) + ";"));
            // The profile is written before the first start, with a second world's key that must
            // come back unchanged.
            File.WriteAllText(Path.Combine(run.Folder, "profile.json"), JsonSerializer.Serialize(new Dictionary<string, string> { [key] = "p:20.0,0.0,0.0;" + trips, ["fentetor.portallist.7"] = "p:1.0,0.0,0.0;" }));
            Play(run, TwoPortals, "walk A", "click B");
            Dictionary<string, string> saved = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(run.Folder, "profile.json")));
            // The trailing ';' would leave an empty last piece, and RemoveEmptyEntries drops it.
            string[] parts = saved[key].Split(';', System.StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(new[] { "p:20.0,0.0,0.0" }, parts.Where(p => p.StartsWith("p:")));
            // The file held 250 old trips, and one new trip was added, yet only 200 remain.
            Assert.Equal(200, parts.Count(p => p.StartsWith("r:")));
            // The new trip starts at A (0, 0, 0). Its z of 0 tells it apart from the old
            // "r:0.0,0.0,9.0" entry.
            Assert.Contains(parts, p => p.StartsWith("r:0.0,0.0,0.0:"));
            Assert.DoesNotContain(parts, p => p.StartsWith("r:50.0,0.0,9.0:"));
            Assert.Equal("p:1.0,0.0,0.0;", saved["fentetor.portallist.7"]);
        }

        // the portal's own icon, locations, pins and portal pieces, items; the trophies after the Fader's; none hidden or missing
        [Fact]
        public void IconPicker()
        {
            string seen = Play(new Run(), TwoPortals, "walk A", "click Edit 2", "screen");
            InOrder(seen, "Icon  *[portal_wood]  [StartTemple]  [Eikthyrnir]  [GDKing]  [Bonemass]  [Boss]  [Icon0]", "[Hildir1]  [portal]",
                "[FlametalNew]  [FlametalOre]  [TrophyBoar]  [TrophyDeer]  [TrophyEikthyr]  [TrophyFader]  [TrophySkeletonHildir]  [TrophyGhost]\n");
            // These names must appear nowhere in the icon picker's output.
            foreach (string never in new[] { "[Flametal]", "[Flametal_Frags]", "[GoblinTotem1]", "[portal_stone]" }) Assert.DoesNotContain(never, seen);
        }

        // Favourites on top, then the rest, then Hidden; while a row is edited the list keeps its order
        [Fact]
        public void SectionsAndFrozenOrder()
        {
            // Gamma becomes a favourite and Hid is hidden through the edit panel. After that, Del
            // is renamed to Delz while its row is still being edited.
            string seen = new Run().Play("build A 0 0", "build Del 20 0", "build Delta 40 0", "build Gamma 60 0", "build Hid 80 0", "walk A", "click A - Z",
                "click ☆ 4", "click Edit 5", "scroll 3", "click Shown", "press Escape", "walk A", "screen",
                "click Edit 3", "click Del 2", "type z", "wait 1", "scroll 9", "screen", "press Escape", "click Close", "screen");
            // Three screens in turn: the sections, then the unchanged order during the edit, then
            // the re-sorted order after Close.
            InOrder(seen, "Favourites\n★  [portal_wood]  Gamma", "All portals, A - Z\n☆  [portal_wood]  Del  ", "Delta  ", "Hidden (1)  click to open",
                "Delz  ", "Delta  ", "Hidden", "Delta  ", "Delz  ", "Hidden");
        }
    }
}
