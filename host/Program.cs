using System;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace VRShooter.Host
{
    /// <summary>
    /// The start: does Unity's part and no more. It points the data folders at a home of its own,
    /// registers the scene builders, loads "MainMenu" (the engine stand-in runs the
    /// [RuntimeInitializeOnLoadMethod]s around that first load, as Unity does),
    /// and ticks the frame loop at 60 frames per simulated second while it reads typed commands
    /// (see README) from a script file or stdin.
    /// </summary>
    public static class Program
    {
        public const float FramesPerSecond = 60f;

        public static int Main(string[] args)
        {
            string script = null;
            string home = Environment.GetEnvironmentVariable("VRSHOOTER_HOME");
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--home" && i + 1 < args.Length) home = args[++i];
                else script = args[i];
            }
            Start(home);

            TextReader input = script != null ? new StreamReader(script) : Console.In;
            var commands = new Commands(Console.Out);
            string line;
            while (!EngineLoop.QuitRequested && (line = input.ReadLine()) != null)
                commands.Run(line);
            if (!EngineLoop.QuitRequested) EngineLoop.Quit();
            return 0;
        }

        /// <summary>Unity's start-up: data folders, scenes, the first scene and its first frame.</summary>
        public static void Start(string home)
        {
            home = Path.GetFullPath(string.IsNullOrEmpty(home) ? Path.Combine(Directory.GetCurrentDirectory(), ".vrshooter") : home);
            string dataPath = Path.Combine(home, "Game_Data");
            string persistent = Path.Combine(home, "persistent");
            Directory.CreateDirectory(dataPath);
            Directory.CreateDirectory(persistent);
            EngineLoop.SetDataPaths(persistent, dataPath);

            Scenes.Register();
            NetScene.Register();
            // Unity loads the game's scripts before the first scene; their [RuntimeInitializeOnLoadMethod]s are found there.
            _ = typeof(VRShooter.Core.GameManager).Assembly;
            SceneManager.LoadScene(Scenes.MainMenu);
            EngineLoop.Frame(1f / FramesPerSecond);
        }
    }
}
