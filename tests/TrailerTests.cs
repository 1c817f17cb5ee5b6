/*
 * Checks the trailer capture end to end. StartWithConfig writes a TrailerConfig.json into a fresh
 * home folder before the host starts, so the program finds it on launch. With the config enabled,
 * level one must play, score and save its frames without input. With it disabled, the main menu
 * must stay and no frames folder may appear.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace VRShooter.Tests
{
    /// <summary>The trailer capture: a TrailerConfig.json beside the data folder turns a start into an unattended recorded run.</summary>
    public class TrailerTests
    {
        static TestHost StartWithConfig(string json)
        {
            string home = Path.Combine(Path.GetTempPath(), "vrshooter-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            // "OUT" becomes the frames path with forward slashes, so Windows backslashes do not
            // turn into JSON escape sequences.
            File.WriteAllText(Path.Combine(home, "TrailerConfig.json"), json.Replace("OUT", Path.Combine(home, "frames").Replace("\\", "/")));
            return new TestHost(home);
        }

        [Fact]
        public void ConfigPlaysLevelOneByItselfAndRecordsTheFrames()
        {
            using var host = StartWithConfig("{\"enabled\": true, \"seconds\": 3, \"fps\": 10, \"outDir\": \"OUT\"}");
            Screen.SetResolution(320, 180, false); // a small screen keeps the 30 real JPEG encodes quick
            // The rig's own input strafes and walks the player while it records.
            var at = new System.Collections.Generic.List<Vector3>();
            // The callback only collects every rig's position and returns false, so it never ends
            // the wait early.
            Pilot.Wait(4f, () => { at.AddRange(UnityEngine.Object.FindObjectsOfType<VRShooter.Player.PlayerController>().Select(p => p.transform.position)); return false; });
            Assert.True(at.Max(p => p.x) - at.Min(p => p.x) > 1f, "strafed");
            Assert.True(at.Max(p => p.z) - at.Min(p => p.z) > 1f, "moved in depth");
            string state = host.Run("state");
            Assert.Contains("scene=Game state=Playing level=1 ", state);
            Assert.True(int.Parse(Regex.Match(state, @"score=(\d+)").Groups[1].Value) > 0, state);
            // Capture runs at a fixed 10 fps.
            Assert.Equal(10, Time.captureFramerate);

            string dir = Path.Combine(host.Home, "frames");
            Assert.True(File.Exists(Path.Combine(dir, "DONE.txt")));
            // 3 seconds at 10 fps gives 30 files, numbered f_00000 to f_00029.
            Assert.Equal(30, Directory.GetFiles(dir, "f_*.jpg").Length);
            byte[] last = File.ReadAllBytes(Path.Combine(dir, "f_00029.jpg"));
            // JPEG files begin with FF D8 (start of image) and end with FF D9 (end of image).
            Assert.True(last[0] == 0xFF && last[1] == 0xD8 && last[^2] == 0xFF && last[^1] == 0xD9);

            host.Run("quit");
            // Quitting hands the frame rate back to real time.
            Assert.Equal(0, Time.captureFramerate);
        }

        [Fact]
        public void DisabledConfigLeavesTheMenu()
        {
            using var host = StartWithConfig("{\"enabled\": false, \"outDir\": \"OUT\"}");
            Assert.Contains("scene=MainMenu", host.Run("wait 1", "state"));
            // No frames folder means nothing was recorded.
            Assert.False(Directory.Exists(Path.Combine(host.Home, "frames")));
        }
    }
}
