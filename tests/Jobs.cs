/*
 * Each test plays a script of text commands through Run, or through Host in Load, and checks the
 * screen text that comes back. InOrder requires the expected fragments to appear in sequence.
 * Parallel runs are turned off because the tests share static state, such as EventSystem.focused
 * and the peer chosen by MakeCurrent.
 */
using System.IO;
using PortalList.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PortalList.Tests
{
    // one short test a job of ../shared/jobs.md, started as the player starts it
    public class Jobs
    {
        /// <summary>
        /// Each search starts where the previous match ended, so the parts must occur in this order
        /// without overlapping. For example, with text "ab ab" and parts "ab", "ab", the first
        /// match is at 0 and the next search starts at 2, so the second match is at 3. A part
        /// listed twice needs two occurrences. On failure, the whole text is printed after the
        /// missing part.
        /// </summary>
        public static void InOrder(string text, params string[] parts)
        {
            int at = 0;
            foreach (string part in parts)
            {
                int found = text.IndexOf(part, at, System.StringComparison.Ordinal);
                Assert.True(found >= 0, "not found in order: " + part + "\n" + text);
                at = found + part.Length;
            }
        }

        // the only plug-in this test process loads
        [Fact]
        public void Load()
        {
            // A fresh temporary folder means the config file is created by this run and is not
            // carried over from an earlier one.
            string folder = Directory.CreateTempSubdirectory("portallist").FullName;
            StringWriter output = new StringWriter();
            Host host = new Host(output, folder);
            foreach (ZNet peer in new[] { host.Server, host.Client })
            {
                // Each peer is made current before its game starts, so each one must register all
                // three RPCs by their stable hash.
                peer.MakeCurrent();
                peer.m_game.Start();
                foreach (string rpc in new[] { "Fentetor_PortalList_Ask", "Fentetor_PortalList", "Fentetor_PortalList_Edit" })
                    Assert.True(peer.m_routedRpc.m_functions.Contains(rpc.GetStableHashCode()));
            }
            Assert.Contains("Open the list when walking into a portal = true", File.ReadAllText(Path.Combine(folder, "BepInEx", "config", "PortalList.cfg")));
            host.Run("build A 0 0");
            host.Run("walk A");
            host.Run("screen");
            Assert.Contains("You are at: A", output.ToString());
        }

        [Fact]
        public void WalkInOpensTheList()
        {
            // The expected rows show a distance from A at 0: the other A at 30 reads "30 m", and C
            // at 1500 reads "1.5 km".
            string seen = new Run().Play("build A 0 0", "build A 30 0", "build C 1500 0", "walk A", "screen", "where");
            InOrder(seen, "Portals", "You are at: A", "(Recent)  [A - Z]  [Nearest]  [Biome]  {Search a name or biome...}",
                "A  Meadows  ·  linked by name  [portal_wood]  30 m", "C  Black Forest  [portal_wood]  1.5 km", "At 0.0, 0.0, 0.0");
        }

        [Fact]
        public void EOpensTheList()
        {
            // With opening on walk-in turned off, E opens the list, and walking into A after
            // Escape goes straight to the other A at 30.
            string seen = new Run().Play("build A 0 0", "build A 30 0", "set Open the list when walking into a portal = false",
                "look A", "press E", "screen", "press Escape", "walk A", "where");
            InOrder(seen, "You are at: A", "At 30.0, 1.0, 1.0");
        }

        [Fact]
        public void Travel()
        {
            // Clicking B moves the player to 20 and closes the window, and B's hover text then
            // offers the way back to A.
            string seen = new Run().Play("build A 0 0", "build B 20 0", "walk A", "click B", "where", "screen", "look B");
            InOrder(seen, "At 20.0, 1.0, 1.0", "No window is open.", "[Ctrl + E] Back to A");
        }

        [Fact]
        public void BackToTheLastPortal()
        {
            string seen = new Run().Play("build A 0 0", "build B 20 0", "walk A", "click B", "look B", "press LeftControl+E", "where");
            // The script's output lines end in "\n", so the check ends with the last "where" and
            // the closed window.
            Assert.EndsWith("At 0.0, 1.0, 1.0\nNo window is open.\n", seen);
        }

        [Fact]
        public void HoverText()
        {
            string seen = new Run().Play("build A 0 0", "build B 20 0", "look A", "walk A", "click B", "look B", "set Light mode = true", "look B");
            Assert.DoesNotContain("Set tag\n[E] Portal list", seen);
            // The last part of the check shows that light mode swaps the keys: E sets the tag and
            // Shift+E opens the list.
            InOrder(seen, "Tag: \"A\"\n[E] Portal list  (or walk in)\nGlows", "[E] Portal list  (or walk in)\n[Ctrl + E] Back to A\n",
                "[E] Set tag\n[Shift + E] Portal list\n");
        }

        [Fact]
        public void Glow()
        {
            // Carrying CopperOre stops the glow, and so does the setting once the ore is put down.
            string seen = new Run().Play("build A 0 0", "look A", "carry CopperOre", "look A", "carry nothing", "set Portals glow without a matching tag = false", "look A");
            InOrder(seen, "Glows: yes", "Glows: no", "Glows: no");
        }

        [Fact]
        public void Sort()
        {
            Run run = new Run();
            string seen = run.Play("build A 0 0", "build Mu 3500 0", "build Beta 1500 0", "build Delta 2500 0", "build Alpha 500 0", "walk A",
                "click A - Z", "screen", "click A - Z", "screen", "click Nearest", "screen", "click Biome", "screen");
            // A second click on A - Z reverses the order. Nearest sorts by distance from A at 0.
            // Biome groups the portals under headings in the expected order Meadows, Black Forest,
            // Swamp, Mountain. The chosen sort is saved to the config.
            InOrder(seen, "(A - Z)", "Alpha", "Beta", "Delta", "Mu", "(Z - A)", "Mu", "Delta", "Beta", "Alpha",
                "(Nearest)", "Alpha", "Beta", "Delta", "Mu", "(Biome)", "Meadows\n", "Alpha", "Black Forest\n", "Beta", "Swamp\n", "Delta", "Mountain\n", "Mu");
            Assert.Contains("Sort = Biome", File.ReadAllText(Path.Combine(run.Folder, "BepInEx", "config", "PortalList.cfg")));
        }

        [Fact]
        public void Search()
        {
            // Typing "swa" matches Delta by its Swamp biome and not by name. Appending x leaves no
            // match.
            string seen = new Run().Play("build A 0 0", "build Beta 20 0", "build Delta 2500 0", "walk A", "click Search a name or biome...",
                "type swa", "screen", "type x", "screen");
            InOrder(seen, "{swa_}", "Delta  Swamp", "Click a portal", "No portal matches \"swax\".");
            Assert.DoesNotContain("Beta", seen);
        }

        [Fact]
        public void Favourites()
        {
            Run run = new Run();
            // The same Run plays twice, so the favourite marked in the first play must still be
            // there in the second.
            run.Play("build A 0 0", "build Beta 20 0", "build Gamma 40 0", "walk A", "click ☆ 3");
            string seen = run.Play("build A 0 0", "build Beta 20 0", "build Gamma 40 0", "walk A", "screen");
            InOrder(seen, "Favourites\n★  [portal_wood]  Gamma", "All portals, last visited first\n☆  [portal_wood]  Beta");
        }

        [Fact]
        public void Edit()
        {
            // The expected text requires the typed Zed to be appended to the name, colour 3 and
            // the TrophyBoar icon to be applied, and Reset to restore the plain name, no colour
            // and the wood icon. It also expects W, built by 2002 and shared, to offer Edit once
            // "ward 40 0 5" has run.
            string seen = new Run().Play("build A 0 0", "build Beta 20 0", "walk A", "click Edit 2", "click Beta 2", "type Zed", "wait 1",
                "click Colour 3", "click TrophyBoar", "screen", "click Reset", "screen", "press Escape", "build W 40 0 by 2002 shared", "ward 40 0 5", "walk A", "screen");
            InOrder(seen, "|Colour #F1B63F|  ☆  [TrophyBoar]  BetaZed<#F1B63F>", "*|Colour 3 #F1B63F|", "*[TrophyBoar]",
                "☆  [portal_wood]  Beta  Meadows", "*none", "*[portal_wood]", "W  Meadows  [portal_wood]  40 m  (Edit)");
        }

        [Fact]
        public void Share()
        {
            // After B is switched to Shared, walking into it leads to the other player's shared B
            // at 40.
            string seen = new Run().Play("build A 0 0", "build B 20 0", "build B 40 0 by 2002 shared", "walk A", "click Private 2", "screen",
                "set Open the list when walking into a portal = false", "walk B", "where");
            InOrder(seen, "B  Meadows  [portal_wood]  20 m  [Shared]", "At 40.0, 1.0, 1.0");
        }

        [Fact]
        public void EditAFarPortal()
        {
            Run run = new Run();
            // A portal built with "far" still keeps the colour set from the list.
            string seen = run.Play("build A 0 0", "build F 600 0 far", "walk A", "click Edit 2", "click Colour 5", "press Escape", "walk A", "screen");
            Assert.Contains("|Colour #3FA76C|  ☆  [portal_wood]  F<#3FA76C>  Meadows  [portal_wood]  600 m", seen);
        }

        [Fact]
        public void ServerWithoutTheMod()
        {
            // Without the mod on the server, the list falls back to the portals the client knows,
            // so the far F is never listed.
            string seen = new Run("--vanilla-server").Play("build A 0 0", "build B 20 0", "build F 600 0 far", "walk A", "screen", "wait 4", "screen");
            InOrder(seen, "Asking the server for every portal...", "The server does not have Portal List: these are the portals your game knows", "B  Meadows");
            Assert.DoesNotContain("F  Meadows", seen);
        }

        [Fact]
        public void MapPins()
        {
            // Hiding C's pin gathers it under a "Hidden (1)" group, which opens and closes on
            // click.
            string seen = new Run().Play("build A 0 0", "build B 20 0", "build C 40 0", "walk A", "click Edit 2", "scroll 3", "click Shown", "click Close",
                "screen", "click Hidden (1)", "screen");
            InOrder(seen, "C  Meadows", "Hidden (1)  click to open", "Hidden (1)  click to close", "B  Meadows");
        }

        [Fact]
        public void Closing()
        {
            // W closes the list, except while the search field is focused, where it is typed
            // instead. Escape then only ends the editing and leaves the window open, and the stick
            // closes it.
            string seen = new Run().Play("build A 0 0", "walk A", "press Escape", "screen", "walk A", "press W", "screen",
                "walk A", "click Search a name or biome...", "press W", "press Escape", "screen", "stick 1 0", "screen");
            InOrder(seen, "No window is open.", "No window is open.", "{w}", "No window is open.");
        }

        [Fact]
        public void LightMode()
        {
            // In light mode, E opens a tag field and Return confirms the typed name. Shift+E then
            // opens the list, and Ctrl+E returns to the tagged Hall.
            string seen = new Run().Play("set Light mode = true", "build A 0 0", "build B 20 0", "build X 200 0", "build X 260 0", "walk X", "where",
                "look A", "press E", "type Hall", "press Return", "look Hall", "press LeftShift+E", "click B", "where", "screen",
                "press Escape", "press Escape", "press LeftControl+E", "screen");
            InOrder(seen, "At 260.0, 1.0, 1.0", "Tag: \"Hall\"", "At 0.0, 0.0, 2.0", "B  Meadows  [portal_wood]  20 m  [Private]  [Close]", "Name  {B}",
                "You are at: Hall");
        }

        [Fact]
        public void Unload()
        {
            Assert.EndsWith("Esc or walking closes.\nNo window is open.\n", new Run().Play("build A 0 0", "walk A", "screen"));
        }
    }
}
