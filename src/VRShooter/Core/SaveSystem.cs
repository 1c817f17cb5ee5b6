/*
 * Keeps progress, settings and a ten-entry high-score table as one JSON file in the persistent
 * data path, and the demo flavor uses a separate file name. Data loads lazily on first access,
 * trying the main file, then the .bak copy, then a fresh SaveData, and Normalise then pulls every
 * field back into range. Save writes a .tmp file, moves the current file to .bak and moves the
 * temp file into place. If that sequence fails part-way, it moves the backup back. Each mutating
 * helper edits the single shared Data object and saves immediately, and GetHighScores returns that
 * live list.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using System.IO;

namespace VRShooter.Core
{
    [Serializable]
    public class HighScoreEntry
    {
        public string name = "AAA";
        public int score;
        public int levelReached;
        public int difficulty;
        public string date;
    }

    [Serializable]
    public class SaveData
    {
        /// <summary>
        /// Indexed by the Difficulty value cast to int, each entry holds that difficulty's highest
        /// unlocked level, and Normalise clamps it to 1 up to TotalLevels + 1.
        /// </summary>
        public int[] unlockedLevel = {1, 1, 1}; // per difficulty (0-indexed)
        public bool cheatLevelsUnlocked; // Cheat menu unlock; does not touch normal campaign progress
        public List<HighScoreEntry> highScores = new List<HighScoreEntry>();
        public int difficulty = 1;
        public float masterVolume = 1.0f;
        public float musicVolume = 0.7f;
        public float sfxVolume = 1.0f;
        public bool invertY;
        public float lookSensitivity = 3f;
        public int controlScheme;
        public string lastInitials = "AAA";
        public int qualityTier = -1; // -1 means platform default / not chosen yet
        public bool screenShakeEnabled = true;
        public bool gyroEnabled;
    }

    /// <summary>
    /// Holds the player's progress between sessions.
    /// Every caller receives the shared, normalized <see cref="Data"/> instance.
    /// </summary>
    public static class SaveSystem
    {
        public const int MaxHighScores = 10;

        /// <summary>
        /// Stays null until Data or Load is first used; ResetProgress replaces it.
        /// </summary>
        static SaveData _data;

        /// <summary>Most recent filed player score, or -1 when no run has been filed.</summary>
        public static int LastFiledScore { get; private set; } = -1;
        public static int TotalLevels => GameFlavor.StandardLevels;

        static string FilePath
        {
            get
            {
                var name = GameFlavor.IsDemo ? "vrshooter_save_demo.json" : "vrshooter_save.json";
                return Path.Combine(Application.persistentDataPath, name);
            }
        }

        /// <summary>
        /// The temporary and previous-good files used around the final atomic move.
        /// </summary>
        static string BackupPath => FilePath + ".bak";
        static string TempPath => FilePath + ".tmp";

        public static SaveData Data
        {
            get { if (_data == null) Load(); return _data; }
        }

        public static void Load()
        {
            try
            {
                // ReadSave returns null for a missing, blank or unparseable file, so a bad main
                // file falls through to the backup.
                _data = ReadSave(FilePath) ?? ReadSave(BackupPath);
                if (_data == null)
                    _data = new SaveData();
            }
            catch (Exception e)
            {
                Debug.LogWarning("[SaveSystem] Load failed, starting fresh: " + e.Message);
                _data = new SaveData();
            }

            // Runs on every path, including a fresh SaveData, so callers never see out-of-range
            // values.
            Normalise(_data);
        }

        static SaveData ReadSave(string path)
        {
            if (!File.Exists(path))
                return null;

            try
            {
                var json = File.ReadAllText(path);
                if (string.IsNullOrWhiteSpace(json))
                    return null;

                return JsonUtility.FromJson<SaveData>(json);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[SaveSystem] Could not read '{path}': {e.Message}");
                return null;
            }
        }

        static void Normalise(SaveData data)
        {
            if (data == null)
                return;

            // A short array keeps its existing entries and is padded with 1s, so {4} becomes {4,
            // 1, 1}. A longer array is kept whole, and only its first three entries are clamped
            // below.
            if (data.unlockedLevel == null || data.unlockedLevel.Length < 3)
            {
                var migrated = new[] { 1, 1, 1 };
                if (data.unlockedLevel != null)
                {
                    for (var i = 0; i < data.unlockedLevel.Length && i < 3; i++)
                        migrated[i] = data.unlockedLevel[i];
                }
                data.unlockedLevel = migrated;
            }

            for (var i = 0; i < 3; i++)
                data.unlockedLevel[i] = Mathf.Clamp(data.unlockedLevel[i], 1, TotalLevels + 1);

            if (data.highScores == null)
                data.highScores = new List<HighScoreEntry>();

            // Order matters: invalid entries go first, then a descending sort, then the trim to
            // MaxHighScores, so the best ten survive.
            data.highScores.RemoveAll(x => x == null || x.score < 0);
            data.highScores.Sort((a, b) => b.score.CompareTo(a.score));
            if (data.highScores.Count > MaxHighScores)
                data.highScores.RemoveRange(MaxHighScores, data.highScores.Count - MaxHighScores);

            data.lastInitials = Sanitise(data.lastInitials);
            data.difficulty = Mathf.Clamp(data.difficulty, 0, 2);
            data.masterVolume = Mathf.Clamp01(data.masterVolume);
            data.musicVolume = Mathf.Clamp01(data.musicVolume);
            data.sfxVolume = Mathf.Clamp01(data.sfxVolume);
            data.lookSensitivity = Mathf.Clamp(data.lookSensitivity, 0.25f, 10f);
            // With no quality levels defined, the upper bound is Max(-1, -1) = -1, which forces
            // the platform default. With six levels the range is -1 to 5.
            data.qualityTier = Mathf.Clamp(data.qualityTier, -1, Mathf.Max(-1, QualitySettings.names.Length - 1));
            data.controlScheme = Mathf.Clamp(data.controlScheme, 0, 3);
        }

        public static void Save()
        {
            var temp = TempPath;
            try
            {
                var directory = Path.GetDirectoryName(FilePath);
                if (!string.IsNullOrEmpty(directory))
                    Directory.CreateDirectory(directory);

                // The temp file is written first, so a failed write leaves the current save and
                // backup untouched.
                File.WriteAllText(temp, JsonUtility.ToJson(Data, true));

                if (File.Exists(BackupPath))
                    File.Delete(BackupPath);

                // Between this move and the next one no main file exists, and that gap is the case
                // the catch block repairs.
                if (File.Exists(FilePath))
                    File.Move(FilePath, BackupPath);

                File.Move(temp, FilePath);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[SaveSystem] Save failed: " + e.Message);
                try
                {
                    // Restores only when the main file is gone and a backup exists, so a save that
                    // failed before the rotation leaves the main file alone.
                    if (!File.Exists(FilePath) && File.Exists(BackupPath))
                        File.Move(BackupPath, FilePath);
                }
                catch (Exception restore)
                {
                    Debug.LogWarning("[SaveSystem] Backup restore failed: " + restore.Message);
                }
            }
            finally
            {
                // Removes any leftover temp file whether or not the save succeeded; errors here
                // are ignored.
                try { if (File.Exists(temp)) File.Delete(temp); }
                catch { }
            }
        }

        public static int GetUnlockedLevel(Difficulty d)
        {
            return Mathf.Clamp(Data.unlockedLevel[(int)d], 1, TotalLevels + 1);
        }

        /// <summary>True when the cheat menu has unlocked every level, independent of campaign progress.</summary>
        public static bool AllLevelsUnlocked => Data.cheatLevelsUnlocked;

        /// <summary>
        /// Sets the cheat unlock; returns false when it was already set.
        /// </summary>
        public static bool UnlockAllLevels()
        {
            if (Data.cheatLevelsUnlocked)
                return false;

            Data.cheatLevelsUnlocked = true;
            Save();
            return true;
        }

        public static void LockCheatLevels()
        {
            if (!Data.cheatLevelsUnlocked)
                return;

            Data.cheatLevelsUnlocked = false;
            Save();
        }

        public static bool IsLevelUnlocked(int level, Difficulty d)
        {
            // The cheat flag overrides campaign progress without changing unlockedLevel.
            return AllLevelsUnlocked || level <= GetUnlockedLevel(d);
        }

        public static void UnlockLevel(int level, Difficulty d)
        {
            var di = (int)d;
            // Only ever raises the stored level and saves only when it changes. Storing 5 over 3
            // saves; storing 2 over 3 does nothing.
            if (level > Data.unlockedLevel[di])
            {
                Data.unlockedLevel[di] = Mathf.Min(level, TotalLevels + 1);
                Save();
            }
        }

        /// <summary>Submits a high score and returns its zero-based rank in the table.</summary>
        public static int SubmitScore(int score, int levelReached, Difficulty d, string name = "AAA")
        {
            var safeName = Sanitise(name);
            var entry = new HighScoreEntry
            {
                name = safeName,
                score = Mathf.Max(0, score),
                levelReached = Mathf.Clamp(levelReached, 1, TotalLevels + 1),
                difficulty = Mathf.Clamp((int)d, 0, 2),
                date = System.DateTime.UtcNow.ToString("yyyy-MM-dd")
            };

            Data.lastInitials = safeName;
            LastFiledScore = entry.score;
            Data.highScores.Add(entry);
            // A new entry that sorts below the tenth place is trimmed away, so IndexOf returns -1.
            // List.Sort does not fix where a tied entry lands among equal scores.
            Data.highScores.Sort((a, b) => b.score.CompareTo(a.score));

            if (Data.highScores.Count > MaxHighScores)
                Data.highScores.RemoveRange(MaxHighScores, Data.highScores.Count - MaxHighScores);

            Save();
            return Data.highScores.IndexOf(entry);
        }

        public static int GetBestScore()
        {
            // Relies on the descending order kept by Normalise and SubmitScore.
            return Data.highScores.Count > 0 ? Data.highScores[0].score : 0;
        }

        public static List<HighScoreEntry> GetHighScores()
        {
            return Data.highScores;
        }

        /// <summary>
        /// A score must beat the tenth entry strictly, so a tie with it does not place, and zero or
        /// less never places even when the table has room.
        /// </summary>
        public static bool WouldPlace(int score)
        {
            if (score <= 0)
                return false;

            var scores = Data.highScores;
            return scores.Count < MaxHighScores || score > scores[scores.Count - 1].score;
        }

        /// <summary>
        /// Returns the first index holding a strictly lower score, so a new score ranks after
        /// existing equal scores. With [900, 500, 500], 500 gives 3 and 600 gives 1.
        /// </summary>
        public static int ProvisionalRank(int score)
        {
            var scores = Data.highScores;
            for (var i = 0; i < scores.Count; i++)
            {
                if (score > scores[i].score)
                    return i;
            }
            return scores.Count;
        }

        public static string LastInitials
        {
            get
            {
                var raw = Data.lastInitials;
                return string.IsNullOrWhiteSpace(raw) ? "AAA" : raw;
            }
            set
            {
                Data.lastInitials = Sanitise(value);
                Save();
            }
        }

        /// <summary>
        /// Trims, upper-cases, then cuts or pads with 'A' to exactly three characters: " jo "
        /// becomes "JOA" and "abcd" becomes "ABC". Characters are not restricted to letters.
        /// </summary>
        public static string Sanitise(string name)
        {
            var value = string.IsNullOrWhiteSpace(name)
                ? "AAA"
                : name.Trim().ToUpperInvariant();

            if (value.Length > 3)
                value = value.Substring(0, 3);

            while (value.Length < 3)
                value += 'A';
            return value;
        }

        public static void ResetProgress()
        {
            LastFiledScore = -1;
            // Replaces the whole SaveData, so settings, high scores and the cheat unlock reset
            // along with the level unlocks.
            _data = new SaveData();
            Save();
        }
    }
}
