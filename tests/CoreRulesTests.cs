/*
 * Checks the campaign's rules call by call, without playing: lives, bonus lives and life stealing
 * in PlayerSeats, the bonus stage schedule, the save file's unlocks and high scores, the mushroom
 * patterns, the voxel shell and distance walking on a FlightPath. The save and voxel tests go
 * through the engine world and call EngineLoop.Reset before using it.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using VRShooter.Core;
using VRShooter.Mushrooms;
using VRShooter.Paths;
using Xunit;

namespace VRShooter.Tests
{
    /// <summary>The rules the campaign rests on: seats and lives, the bonus schedule, saved progress, the field, paths.</summary>
    public class CoreRulesTests
    {
        [Fact]
        public void SeatSpendsLivesToEliminationAndExtraLifeStopsAtTheCap()
        {
            var seats = new PlayerSeats();
            seats.ResetRun(2, 1000, 500);
            Assert.True(seats.Spend(0));
            Assert.False(seats.Spend(0));
            Assert.True(seats.IsEliminated(0));
            Assert.True(seats.AllEliminated);

            seats.ResetRun(3, 1000, 500);
            seats.AddScore(1, 2100, 4);          // crosses 1000 and 1500, 2000 would pass the cap of 4
            Assert.Equal(4, seats.Get(1));
            seats.AddScore(1, 400, 9);           // the 2500 threshold moved on although the cap held it back
            Assert.Equal(5, seats.Get(1));
            seats.ApplyReplicated(2, 3, false);  // seated first by the host's state
            seats.AddScore(2, 100, 9);
            Assert.Equal(3, seats.Get(2));
        }

        [Fact]
        public void LifeStealTakesFromTheRichestSeatThatKeepsOne()
        {
            var seats = new PlayerSeats();
            seats.ResetRun(1, 0, 0);
            seats.EnsureSeat(1);
            seats.Spend(0);
            Assert.False(seats.CanSteal(0));     // the only donor is on its last life
            seats.Grant(1, 2, 9);
            // Seat 2 is added only after seat 1's grant, so seat 1 holds the most lives and is the
            // donor, left with 2 after giving one.
            seats.EnsureSeat(2);
            Assert.True(seats.TrySteal(0, 9, out int donor));
            Assert.Equal(1, donor);
            Assert.Equal(2, seats.Get(1));
            Assert.False(seats.IsEliminated(0));
            Assert.False(seats.TrySteal(1, 9, out _)); // a living seat can't steal
        }

        [Fact]
        public void DemoBonusStagesFollowLevelsOneAndTwoButNeverTheBoss()
        {
            Assert.Equal(BonusStageType.GoldFever, BonusStageSchedule.After(1));
            Assert.Equal(BonusStageType.ChallengeSwarm, BonusStageSchedule.After(2));
            // Level 3 and level 0 lie outside the schedule and give None.
            Assert.Equal(BonusStageType.None, BonusStageSchedule.After(3));
            Assert.Equal(BonusStageType.None, BonusStageSchedule.After(0));
        }

        [Fact]
        public void SaveKeepsUnlocksPerDifficultyAndPlacesHighScores()
        {
            // A new folder per run under the temp path, so no earlier run's save is read.
            string home = Path.Combine(Path.GetTempPath(), "vrshooter-save-" + System.Guid.NewGuid().ToString("N"));
            EngineLoop.Reset();
            EngineLoop.SetDataPaths(home, home);
            SaveSystem.Load();
            Assert.False(SaveSystem.IsLevelUnlocked(2, Difficulty.Hard));
            SaveSystem.UnlockLevel(9, Difficulty.Hard);
            // Asking for level 9 stops at StandardLevels + 1 on Hard, and Easy's unlocks are kept
            // apart.
            Assert.Equal(GameFlavor.StandardLevels + 1, SaveSystem.GetUnlockedLevel(Difficulty.Hard));
            Assert.False(SaveSystem.IsLevelUnlocked(2, Difficulty.Easy));

            // Fills the table with 100, 200, up to 100 × MaxHighScores: once it is full, a tie
            // with the lowest, 100, does not place, while 150 does.
            for (int i = 1; i <= SaveSystem.MaxHighScores; i++) SaveSystem.SubmitScore(i * 100, 1, Difficulty.Medium, "ab" + i);
            Assert.False(SaveSystem.WouldPlace(100));
            Assert.True(SaveSystem.WouldPlace(150));
            // A placing score returns its rank, 0 for the top, and one that does not place gives
            // -1.
            Assert.Equal(0, SaveSystem.SubmitScore(5000, 2, Difficulty.Medium, "zed"));
            Assert.Equal(-1, SaveSystem.SubmitScore(50, 1, Difficulty.Medium));

            SaveSystem.Load();                   // read back from the file
            Assert.Equal(5000, SaveSystem.GetBestScore());
            // The name went in as zed and reads back upper-cased, and the table stays at
            // MaxHighScores after the extra entry.
            Assert.Equal("ZED", SaveSystem.GetHighScores()[0].name);
            Assert.Equal(SaveSystem.MaxHighScores, SaveSystem.GetHighScores().Count);
            Assert.Equal(GameFlavor.StandardLevels + 1, SaveSystem.GetUnlockedLevel(Difficulty.Hard));
        }

        [Fact]
        public void EveryMushroomPatternLaysExactlyTheCountInsideTheField()
        {
            PlayfieldBounds b = PlayfieldBounds.Default;
            foreach (MushroomPatternType type in System.Enum.GetValues(typeof(MushroomPatternType)))
                foreach (int count in new[] { 0, 7, 24, 60 })
                {
                    // Counts 0, 7, 24 and 60 on every pattern with one fixed seed; a point's y
                    // holds its depth, so it is checked between nearZ and farZ.
                    List<Vector2> points = MushroomPatternGenerator.Generate(type, count, b, 7919);
                    Assert.Equal(count, points.Count);
                    foreach (Vector2 p in points)
                    {
                        Assert.InRange(p.x, b.minX, b.maxX);
                        Assert.InRange(p.y, b.nearZ, b.farZ);
                    }
                }
        }

        [Fact]
        public void VoxelShellOfARendererWithNoMeshToReadCoversItUnderADiagonalRoot()
        {
            EngineLoop.Reset();
            var root = new GameObject("Enemy");
            root.transform.rotation = Quaternion.Euler(0f, 45f, 0f);
            var marker = new GameObject("Marker").AddComponent<SpriteRenderer>();
            marker.transform.SetParent(root.transform, false);
            // A 32 pixel sprite at 16 pixels per unit is 2 units wide; the 45 degree root turn
            // lays it diagonally, and the span check allows one cell of slack.
            marker.sprite = Sprite.Create(new Texture2D(32, 32, TextureFormat.RGBA32, false), new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f), 16f);
            VoxelShatterSampler.VoxelModel model = VoxelShatterSampler.Get(root.transform, root.GetInstanceID());
            // The sprite is 2 units wide along the root's x, and its shell must be too.
            Assert.True(model.Cells.Max(c => c.x) - model.Cells.Min(c => c.x) >= 2f - model.CellSize);
        }

        [Fact]
        public void FlightPathMeasuresAndWalksByDistance()
        {
            // Two 10 unit legs up y: distance 10 is the middle point, 99 stops at the end, and at
            // 5 the heading is +y.
            var path = new FlightPath(new List<Vector2> { new Vector2(0, 0), new Vector2(0, 10), new Vector2(0, 20) });
            Assert.Equal(20f, path.TotalLength, 1);
            Vector2 half = path.GetPointAtDistance(10f);
            Assert.Equal(0f, half.x, 2);
            Assert.Equal(10f, half.y, 1);
            Assert.Equal(20f, path.GetPointAtDistance(99f).y, 2);   // clamped at the end
            Assert.Equal(1f, path.GetDirectionAtDistance(5f).y, 2);
        }
    }
}
