using System;
using System.IO;
using PortalList.Example;

// the player's actions, one a line, from standard input; the end of input or "quit" saves the profile and unloads the plug-in
Host host = new Host(Console.Out, Directory.GetCurrentDirectory(), args);
string line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
{
    try { host.Run(line); }
    catch (Exception e) { Console.WriteLine("Cannot do that: " + e.Message); }
}
host.Quit();
