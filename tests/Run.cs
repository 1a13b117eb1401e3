using System.Diagnostics;
using System.IO;
using System.Text;
using PortalList.Example;

namespace PortalList.Tests
{
    // the example started as a player starts it, in a folder of its own: commands in, what the player sees out
    public sealed class Run
    {
        public readonly string Folder = Directory.CreateTempSubdirectory("portallist").FullName;
        private readonly string _flags;

        public Run(string flags = "") { _flags = flags; }

        public string Play(params string[] commands)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet", "\"" + typeof(Host).Assembly.Location + "\" " + _flags)
            {
                WorkingDirectory = Folder, RedirectStandardInput = true, RedirectStandardOutput = true, StandardInputEncoding = new UTF8Encoding(false)
            };
            using Process process = Process.Start(start);
            process.StandardInput.Write(string.Join("\n", commands) + "\n");
            process.StandardInput.Close();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }
    }
}
