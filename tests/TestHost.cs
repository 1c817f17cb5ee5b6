using System;
using System.IO;
using UnityEngine;
using VRShooter.Core;
using VRShooter.Host;

namespace VRShooter.Tests
{
    /// <summary>
    /// Starts the program as the host does, in this process, on a fresh home folder; drives it with
    /// the host's own typed commands and reads what they print.
    /// </summary>
    public sealed class TestHost : IDisposable
    {
        public readonly string Home;
        readonly StringWriter _output = new StringWriter();
        readonly Commands _commands;

        public TestHost(string home = null)
        {
            Home = home ?? Path.Combine(Path.GetTempPath(), "vrshooter-test-" + Guid.NewGuid().ToString("N"));
            EngineLoop.Reset();
            EngineLoop.SetDataPaths(Path.Combine(Home, "persistent"), Path.Combine(Home, "Game_Data"));
            SaveSystem.Load();
            Program.Start(Home);
            _commands = new Commands(_output);
        }

        /// <summary>Runs the commands, one a line, and returns what they printed.</summary>
        public string Run(params string[] lines)
        {
            _output.GetStringBuilder().Clear();
            foreach (string line in lines) _commands.Run(line);
            return _output.ToString();
        }

        public string Screen() => Run("screen");

        /// <summary>Quits the program and starts it again on the same home, as a player restarting it.</summary>
        public TestHost Restart()
        {
            EngineLoop.Quit();
            return new TestHost(Home);
        }

        public void Dispose() => EngineLoop.Reset();
    }
}
