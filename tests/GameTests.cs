/*
 * Plays the game end to end as a player would: each test makes a TestHost, gives it typed commands
 * such as click, press, hold, type, wait, state and screen, and reads back the state line and
 * screen text. Between commands Pilot stands in for the player's hands, stepping EngineLoop one
 * 1/60 s frame at a time while it turns the mouse onto a target through InputDriver, works the
 * fire button and notes which sound events are playing. Helpers spawn skulls, shields and other
 * pickups before the player to steer a run to the outcome a test needs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VRShooter.Core;
using VRShooter.Enemies;
using VRShooter.InputSystem;
using VRShooter.Mushrooms;
using VRShooter.Player;
using VRShooter.UI;
using Xunit;

namespace VRShooter.Tests
{
    /// <summary>
    /// A player's hands in a test: turns the mouse towards a target frame by frame and works the
    /// fire button, as a player aiming at the screen would. Also listens to the sound voices.
    /// </summary>
    static class Pilot
    {
        /// <summary>
        /// Where each target stood at the previous Aim call, so the next call can see how far it
        /// moved in one frame; entries are keyed by transform and kept across tests.
        /// </summary>
        static readonly Dictionary<Transform, Vector3> s_Last = new Dictionary<Transform, Vector3>();
        /// <summary>The sound events heard so far: ProceduralArcadeAudio's clips ("Fallback_&lt;event&gt;") on AudioManager's voices.</summary>
        public static readonly HashSet<AudioEvent> Heard = new HashSet<AudioEvent>();

        public static Camera Cam => Camera.main;

        /// <summary>
        /// Among live, active targets within 100 degrees of the camera's forward, picks the one
        /// with the smallest squared distance to the camera; with no camera or no such target it
        /// gives null, and Aim then does nothing.
        /// </summary>
        static Transform Nearest(IEnumerable<Component> targets)
        {
            Camera cam = Cam;
            if (cam == null) return null;
            return targets.Where(c => c != null && c.gameObject.activeInHierarchy).Select(c => c.transform)
                .Where(t => Vector3.Angle(cam.transform.forward, t.position - cam.transform.position) < 100f)
                .OrderBy(t => (t.position - cam.transform.position).sqrMagnitude)
                .FirstOrDefault();
        }

        /// <summary>The nearest live enemy, bonus target or boss weak point in front of the camera.</summary>
        public static Transform NearestEnemy() =>
            Nearest(EnemyBase.LiveEnemies.Where(e => e != null && e.IsAlive)
                .Concat<Component>(UnityEngine.Object.FindObjectsOfType<BonusFlyer>().Where(f => !f.Claimed))
                .Concat(UnityEngine.Object.FindObjectsOfType<BossWeakPoint>()));

        /// <summary>
        /// Weak points come first, so a boss fight aims at them; when none is in view the nearest
        /// enemy or bonus target is used.
        /// </summary>
        public static Transform NearestWeakPoint() =>
            Nearest(UnityEngine.Object.FindObjectsOfType<BossWeakPoint>()) ?? NearestEnemy();

        public static Transform NearestMushroom() => Nearest(UnityEngine.Object.FindObjectsOfType<Mushroom>());

        /// <summary>Mouse motion that turns the view onto the target, leading a moving one a little.</summary>
        public static void Aim(Transform target)
        {
            Camera cam = Cam;
            if (cam == null || target == null) return;
            Vector3 point = target.position;
            // Leads a target that moved since the last call: its move in one frame times 60 is its
            // speed per second at 60 frames, scaled by distance over 38; a target 19 m off that
            // moved 0.05 m is aimed 0.05 × 60 × 0.5 = 1.5 m ahead.
            if (s_Last.TryGetValue(target, out Vector3 last))
                point += (point - last) * 60f * ((point - cam.transform.position).magnitude / 38f);
            s_Last[target] = target.position;
            Quaternion q = Quaternion.LookRotation(point - cam.transform.position);
            // Yaw and pitch still to turn, as signed shortest angles in degrees between the
            // camera's rotation and the look rotation onto the point.
            float yaw = Mathf.DeltaAngle(cam.transform.eulerAngles.y, q.eulerAngles.y);
            float pitch = Mathf.DeltaAngle(cam.transform.eulerAngles.x, q.eulerAngles.x);
            // Turns degrees into mouse pixels on the premise that one pixel turns the view 0.1 ×
            // mouseSensitivity degrees, so at sensitivity 2 a 10 degree yaw is 50 pixels; pitch is
            // negated because a positive Euler x looks down while a positive mouse y is to look
            // up.
            float perPixel = 0.1f * InputService.Instance.mouseSensitivity;
            InputDriver.MoveMouse(new Vector2(yaw / perPixel, -pitch / perPixel));
        }

        /// <summary>
        /// Plays for up to the given time (or until the condition holds), aiming at what target()
        /// names each frame and pulling the mouse trigger (released a frame in every ten, so presses
        /// register as presses too, e.g. to skip the kill cam).
        /// </summary>
        public static bool Play(float seconds, Func<Transform> target = null, bool fire = true, Func<bool> until = null)
        {
            // With no target given, it aims at the nearest enemy, chosen anew each frame.
            target ??= NearestEnemy;
            bool done = false;
            // One frame per 1/60 s of the given time; the condition is checked before each frame
            // and kept in done, so the loop stops as soon as it holds, before another frame runs.
            for (int i = 0; i < seconds * 60f && !(done = until?.Invoke() ?? false); i++)
            {
                // The trigger is up on every tenth frame (i = 9, 19, ...), so a held fire button
                // also yields fresh presses.
                InputDriver.SetMouseButton(0, fire && i % 10 != 9);
                Aim(target());
                EngineLoop.Frame(1f / 60f);
                Listen();
            }
            // Releases the trigger and runs one more frame, so the next Play or host command
            // starts with the button up.
            InputDriver.SetMouseButton(0, false);
            EngineLoop.Frame(1f / 60f);
            // True when the condition held during the loop or holds after the last frame; with no
            // condition the result is always true.
            return done || (until?.Invoke() ?? true);
        }

        /// <summary>Simulated time passing with the hands off the controls.</summary>
        public static bool Wait(float seconds, Func<bool> until = null) => Play(seconds, () => null, false, until);

        static void Listen()
        {
            // Only voices playing at this frame are seen, so a clip that starts and stops between
            // two frames is not heard; Substring(9) drops the nine-character Fallback_ prefix, and
            // names that do not parse as an AudioEvent are skipped.
            if (AudioManager.Instance == null) return;
            foreach (AudioSource voice in AudioManager.Instance.GetComponentsInChildren<AudioSource>())
                if (voice.isPlaying && voice.clip != null && voice.clip.name.StartsWith("Fallback_")
                    && Enum.TryParse(voice.clip.name.Substring(9), out AudioEvent e)) Heard.Add(e);
        }
    }

    /// <summary>The campaign's jobs, through the host's Game scene, typed commands and simulated input and time.</summary>
    public class GameTests
    {
        static GameManager Gm => GameManager.Instance;
        static Transform Player => Gm.playerTransform;
        static PlayerHealth Health => Player.GetComponent<PlayerHealth>();
        static WeaponController Weapon => Player.GetComponentInChildren<WeaponController>();
        static bool Playing => Gm != null && Gm.State == GameState.Playing;
        /// <summary>
        /// A point the given metres along the player's forward from the camera, raised 0.3 m;
        /// pickups are spawned there to be shot.
        /// </summary>
        static Vector3 Ahead(float metres) => Pilot.Cam.transform.position + Player.forward * metres + Vector3.up * 0.3f;

        /// <summary>A fresh program, seeded so the swarm flies the same way each run, with START clicked (or a level picked).</summary>
        static TestHost Begin(params string[] menu) => Begin(1, menu);

        static TestHost Begin(int unlocked, params string[] menu)
        {
            // The level is unlocked on Medium before the menu commands run, so LEVEL SELECT can
            // offer it; seed 7 makes the swarm repeat, and the state line is the failure message
            // if Playing is not reached within 8 s.
            var host = new TestHost();
            SaveSystem.UnlockLevel(unlocked, Difficulty.Medium);
            UnityEngine.Random.InitState(7);
            host.Run(menu.Length > 0 ? menu : new[] { "click START" });
            Assert.True(Pilot.Wait(8f, () => Playing), host.Run("state"));
            return host;
        }

        /// <summary>Shoots a cursed skull in front of the player until the run is over.</summary>
        static void LoseAllLives()
        {
            SkullTrapPickup skull = null;
            Assert.True(Pilot.Play(60f, () =>
            {
                // A new skull is spawned only once the last is gone and the player is playing,
                // standing and not invulnerable; a destroyed skull compares equal to null through
                // Unity's equality.
                if (skull == null && Playing && !Health.IsDowned && !Health.IsInvulnerable) skull = SkullTrapPickup.Spawn(Ahead(6f));
                return skull != null ? skull.transform : null;
            }, until: () => Gm.State == GameState.GameOver));
        }

        /// <summary>The target each frame, with a shield kept up as the field's shield drops allow.</summary>
        static Func<Transform> Shielded(Func<Transform> target) => () =>
        {
            // A shield pickup is dropped on the player's own position, to be walked into, whenever
            // the shield is down, the player is standing and no shield pickup is already lying in
            // the field.
            if (Playing && !Health.HasShield && !Health.IsDowned && UnityEngine.Object.FindObjectOfType<ShieldPickup>() == null)
                ShieldPickup.Spawn(Player.position);
            return target();
        };

        /// <summary>Earns a few points on the nearest mushroom, so the run places on the table.</summary>
        static void ScoreOnAMushroom()
        {
            int before = Gm.Score;
            Assert.True(Pilot.Play(6f, Pilot.NearestMushroom, until: () => Gm.Score > before));
        }

        [Fact]
        public void StartLoadsGameWithIntroCardMushroomFieldAndWavesThatFlyInAndDive()
        {
            using var host = new TestHost();
            // Half a second in, the game is still on the intro card, whose screen text names
            // Sector 1.
            string intro = host.Run("click START", "wait 0.5", "state", "screen");
            Assert.Contains("scene=Game state=LevelIntro level=1", intro);
            Assert.Contains("Sector 1", intro);
            Assert.True(Pilot.Wait(8f, () => Playing));
            Assert.True(UnityEngine.Object.FindObjectsOfType<Mushroom>().Length >= 10);

            // Waves shoot from level 4 on (EnemyBase.ShootingUnlocked): in this campaign the boss does.
            bool flewIn = false, dived = false;
            // Each enemy's position at the last check; an enemy counts as flying in once it is
            // Entering and has moved since it was last seen.
            var seen = new Dictionary<EnemyBase, Vector3>();
            Pilot.Wait(25f, () =>
            {
                foreach (EnemyBase e in EnemyBase.LiveEnemies)
                {
                    if (e.State == EnemyState.Entering && seen.TryGetValue(e, out Vector3 was) && was != e.transform.position) flewIn = true;
                    seen[e] = e.transform.position;
                    dived |= e.State == EnemyState.Diving;
                }
                return flewIn && dived;
            });
            Assert.True(flewIn, "no enemy flew in along its path");
            Assert.True(dived, "no enemy dived");
        }

        [Fact]
        public void AFieldReformedAgainWhileStillFormingStandsOnceAtEachPlace()
        {
            using var host = Begin();
            // The second reform starts 0.4 s into the first, while its mushrooms are still
            // forming, and then has 3 s to finish; 20 mushrooms with 20 different placement
            // indexes means no place got two.
            MushroomField.Instance.RestartReform(2, MushroomPatternType.Grid, 20, Gm.bounds);
            Pilot.Wait(0.4f);
            MushroomField.Instance.RestartReform(2, MushroomPatternType.Grid, 20, Gm.bounds);
            Pilot.Wait(3f);
            Mushroom[] standing = UnityEngine.Object.FindObjectsOfType<Mushroom>();
            Assert.Equal(20, standing.Length);
            Assert.Equal(20, standing.Select(m => m.placementIndex).Distinct().Count());
        }

        [Fact]
        public void PlayerStrafesMovesInDepthJumpsCrouchesAndLooks()
        {
            using var host = Begin();
            Vector3 start = Player.position;
            // D moves along +x and W along +z from the starting spot; after a jump the player is
            // back at the start height within a second, to two decimal places.
            host.Run("hold D", "wait 0.4", "release D");
            Assert.True(Player.position.x > start.x + 1f, "strafe");
            host.Run("hold W", "wait 0.4", "release W");
            Assert.True(Player.position.z > start.z + 1f, "depth");
            host.Run("press Space", "wait 0.2");
            Assert.True(Player.position.y > start.y + 0.5f, "jump");
            host.Run("wait 1");
            Assert.Equal(start.y, Player.position.y, 2);

            var capsule = Player.GetComponent<CapsuleCollider>();
            float standing = capsule.height;
            // C crouches while held, bringing the capsule below 70% of its standing height;
            // release restores it.
            host.Run("hold C", "wait 0.3");
            Assert.True(capsule.height < standing * 0.7f, "crouch");
            host.Run("release C", "wait 0.3");
            Assert.Equal(standing, capsule.height, 2);

            float yaw = Player.eulerAngles.y;
            // The cursor moves 100 pixels right and 30 up between the two positions: the body must
            // turn right by more than 5 degrees and the camera pitch up by more than 1.
            host.Run("mouse 400 300", "mouse 500 330");
            Assert.True(Mathf.DeltaAngle(yaw, Player.eulerAngles.y) > 5f, "look right");
            Assert.True(Mathf.DeltaAngle(0f, Pilot.Cam.transform.localEulerAngles.x) < -1f, "look up");
        }

        [Fact]
        public void ShotsHitEnemiesAndMushroomsAndKillsScoreWithTheComboOnTheHud()
        {
            using var host = Begin();
            int mushrooms = UnityEngine.Object.FindObjectsOfType<Mushroom>().Length;
            Assert.True(Pilot.Play(8f, Pilot.NearestMushroom,
                until: () => UnityEngine.Object.FindObjectsOfType<Mushroom>().Length < mushrooms), "a mushroom shot down");

            // Each score change is recorded as a delta, and each kill compares the last delta with
            // points × (1 + 0.22 × combo), the combo capped at 32: 100 points at a combo of 3 must
            // pay 166. This relies on the score change for a kill being reported before
            // OnEnemyKilled fires.
            int last = Gm.Score, bestCombo = 0;
            var deltas = new List<int>();
            var paid = new List<(int expected, int got)>();
            Gm.OnScoreChanged += s => { deltas.Add(s - last); last = s; };
            EnemyEvents.OnEnemyKilled += Check;
            void Check(EnemyBase e, int points)
            {
                paid.Add((Mathf.RoundToInt(points * (1f + Mathf.Min(Gm.Combo, 32) * 0.22f)), deltas.Last()));
                bestCombo = Math.Max(bestCombo, Gm.Combo);
            }
            // The kill handler is taken off in finally, since the event is static and would
            // otherwise keep firing into later tests.
            try { Pilot.Play(25f, until: () => bestCombo >= 3); }
            finally { EnemyEvents.OnEnemyKilled -= Check; }
            Assert.True(bestCombo >= 3, "a chain of kills");
            Assert.All(paid, kill => Assert.Equal(kill.expected, kill.got));

            string screen = host.Run("wait 2", "screen");
            // The HUD shows the score zero-padded to six digits, the lives as x and the count, and
            // the chain only from a combo of 2.
            Assert.True(screen.Contains(Gm.Score.ToString("D6")), screen + Gm.Score);
            Assert.Contains("x" + Gm.Lives, screen);
            Assert.Contains("LEVEL 1", screen);
            if (Gm.Combo >= 2) Assert.Contains(Gm.Combo + "x CHAIN", screen);

            // Over the field, a shot mushroom now and then leaves a pickup behind.
            Assert.True(Pilot.Play(60f, Shielded(Pilot.NearestMushroom), until: () =>
                UnityEngine.Object.FindObjectOfType<ExtraLifePickup>() != null || UnityEngine.Object.FindObjectOfType<SkullTrapPickup>() != null));
        }

        [Fact]
        public void PickupsApplyWhenShotOrTouched()
        {
            using var host = Begin();
            WeaponPowerUpPickup gun = WeaponPowerUpPickup.Spawn(WeaponType.FireGun, Ahead(7f));
            // The FireGun pickup is shot from 7 m and switches the weapon, in Spread mode; the
            // weapon then goes back to the Raygun after powerUpDuration, checked to the nearest
            // second.
            Assert.True(Pilot.Play(3f, () => gun != null ? gun.transform : null, until: () => Weapon.CurrentWeaponType == WeaponType.FireGun));
            Assert.Equal(WeaponMode.Spread, Weapon.CurrentMode);
            float taken = Time.time;
            Assert.True(Pilot.Wait(40f, () => Weapon.CurrentWeaponType == WeaponType.Raygun));
            Assert.Equal(Weapon.powerUpDuration, Time.time - taken, 0);

            // Waits until the player is playing, standing and not invulnerable before the lives
            // are counted for the pickups below.
            Pilot.Wait(10f, () => Playing && !Health.IsDowned && !Health.IsInvulnerable);
            int lives = Gm.Lives;
            ExtraLifePickup life = ExtraLifePickup.Spawn(Ahead(7f));
            Assert.True(Pilot.Play(3f, () => life != null ? life.transform : null, until: () => life == null));
            Assert.Equal(lives + 1, Gm.Lives);

            ShieldPickup.Spawn(Player.position);                   // walked into
            Assert.True(Pilot.Wait(1f, () => Health.HasShield), "shield touched");
            SkullTrapPickup skull = SkullTrapPickup.Spawn(Ahead(6f));
            Assert.True(Pilot.Play(3f, () => skull != null ? skull.transform : null, until: () => skull == null));
            Assert.Equal(lives + 1, Gm.Lives);                     // the shield took the skull's hit
            Assert.False(Health.IsDowned);

            Health.GrantShield(0.01f);                             // the shield's time runs out
            Pilot.Wait(0.5f);
            // With no shield left, the next skull costs a life, which takes the count back to
            // where it stood before the extra life.
            skull = SkullTrapPickup.Spawn(Ahead(6f));
            Assert.True(Pilot.Play(3f, () => skull != null ? skull.transform : null, until: () => skull == null));
            Assert.Equal(lives, Gm.Lives);
        }

        [Fact]
        public void TwentyThousandPointsGiveTheExtraLife()
        {
            using var host = Begin();
            Gm.AddScore(19_900);
            // Lives are sampled each frame until the award fires, so a life lost on the way is not
            // taken for the bonus; the award must come at exactly 20,000 and raise the sampled
            // count by one.
            int lives = Gm.Lives, awardedAt = 0, livesAfter = 0;
            Gm.OnExtraLifeAwarded += at => { awardedAt = at; livesAfter = Gm.Lives; };
            Assert.True(Pilot.Play(20f, until: () => { if (awardedAt == 0) lives = Gm.Lives; return Gm.Score >= 20_000; }));
            Assert.Equal(20_000, awardedAt);
            Assert.Equal(lives + 1, livesAfter);
            Assert.Contains("BONUS LIFE AT 20,000", host.Screen());
        }

        [Fact]
        public void HitCostsALifeWithTheKillCamReplayThenRespawn()
        {
            using var host = Begin();
            int lives = Gm.Lives;
            // The player stands still with the trigger up for up to 60 s until an enemy costs a
            // life.
            Assert.True(Pilot.Wait(60f, () => Gm.Lives < lives), "an enemy got the player");
            Assert.Equal(lives - 1, Gm.Lives);
            Assert.True(Pilot.Wait(4f, () => KillCam.IsPlaying), "the kill cam replays the hit");
            string replay = host.Run("wait 0.6", "screen");
            Assert.Contains("KILLED BY", replay);
            Assert.Contains("PRESS FIRE TWICE TO SKIP", replay);
            // The card's two fire presses are given as two LeftControl presses; play then resumes
            // with the player back up and the skip prompt gone.
            host.Run("press LeftControl", "press LeftControl");
            Assert.True(Pilot.Wait(6f, () => !KillCam.IsPlaying && !Health.IsDowned && Playing), "respawned");
            Assert.DoesNotContain("TO SKIP", host.Screen());
        }

        [Fact]
        public void ADivingGroundEnemyThatReachesThePlayerCostsALife()
        {
            using var host = Begin();
            int lives = Gm.Lives;
            // Only the ground swarm is left to get through: the fliers are cleared as they come.
            Assert.True(Pilot.Wait(60f, () =>
            {
                // Flying enemies are destroyed every frame, so only a ground enemy can cost the
                // life, and the replay must name one of the catalogue's ground enemies.
                foreach (EnemyBase e in EnemyBase.LiveEnemies.ToArray())
                    if (e.definition.isFlying) UnityEngine.Object.Destroy(e.gameObject);
                return Gm.Lives < lives;
            }), "a ground diver got the player");
            Assert.True(Pilot.Wait(4f, () => KillCam.IsPlaying));
            string replay = host.Run("wait 0.6", "screen");
            Assert.Contains("CONTACT", replay);
            Assert.Contains(UnityEngine.Object.FindObjectOfType<WaveDirector>().enemyCatalogue.Where(d => !d.isFlying),
                d => replay.Contains("KILLED BY  " + d.displayName.ToUpperInvariant()));

            // One that comes straight through, level, hits as well: a shield takes it without stalling play, then it hits.
            Assert.True(Pilot.Wait(20f, () => Playing && !Health.IsDowned && !Health.IsInvulnerable && EnemyBase.LiveEnemies.Any(e => e.IsAlive && !e.definition.isFlying)));
            lives = Gm.Lives;
            EnemyBase ant = EnemyBase.LiveEnemies.First(e => e.IsAlive && !e.definition.isFlying);
            bool Through()
            {
                // Each frame the ground enemy is put on the player's x and z at its own height and
                // with the identity rotation, so it passes straight through, level.
                ant.transform.SetPositionAndRotation(new Vector3(Player.position.x, ant.transform.position.y, Player.position.z), Quaternion.identity);
                return Gm.Lives < lives;
            }
            // A 1 s shield: for the first 0.6 s no life may go, and more than 0.45 s must really
            // pass, so the blocked hit does not hold up play; after the shield runs out, the next
            // second must bring the hit.
            Health.GrantShield(1f);
            float shielded = Time.time;
            Assert.False(Pilot.Wait(0.6f, Through));
            Assert.True(Time.time - shielded > 0.45f, "play stalled: " + (Time.time - shielded));
            Assert.True(Pilot.Wait(1f, Through));
        }

        [Fact]
        public void EscapePausesAndResumeRetryRestartAndQuitDoWhatTheySay()
        {
            // Level 3 is unlocked before the menu, so LEVEL SELECT offers BOSS, which starts level
            // 3; the boss's meter names THE STINGER.
            using var host = Begin(3, "click LEVEL SELECT", "click BOSS");
            Assert.Equal(3, Gm.CurrentLevelNumber);
            Assert.True(Pilot.Wait(10f, () => host.Screen().Contains("THE STINGER")), "the boss meter");
            string paused = host.Run("press Escape", "wait 0.4", "state", "screen");
            Assert.Contains("state=Paused", paused);
            Assert.Contains("RETRY LEVEL", paused);
            Assert.Contains("state=Playing", host.Run("click RESUME", "state"));
            // Up wraps round to QUIT TO MAIN MENU and down comes back to RESUME: Enter takes the highlighted row.
            Assert.Contains("state=Playing", host.Run("press Escape", "wait 0.4", "press UpArrow", "press DownArrow", "wait 0.2", "press Return", "state"));

            // The keyboard way: a key held a few frames goes down one row to RETRY LEVEL, then Enter.
            Assert.Contains("state=BossIntro level=3", host.Run("press Escape", "wait 0.4", "hold DownArrow", "wait 0.1", "release DownArrow", "press Return", "state"));
            // RESTART GAME goes back to level 1, where the boss meter is gone, and QUIT TO MAIN
            // MENU leaves the Game scene.
            Assert.True(Pilot.Wait(8f, () => Playing));
            Assert.Contains("state=LevelIntro level=1", host.Run("press Escape", "wait 0.4", "click RESTART GAME", "state"));
            Assert.True(Pilot.Wait(8f, () => Playing));
            Assert.DoesNotContain("THE STINGER", host.Screen());
            Assert.Contains("scene=MainMenu", host.Run("press Escape", "wait 0.4", "click QUIT TO MAIN MENU", "wait 0.2", "state"));
        }

        [Fact]
        public void LastLifeEndsInGameOverTheScoreIsFiledAndTheMenuRetriesRestartsAndQuits()
        {
            using var host = Begin("click DIFFICULTY:  MEDIUM", "click START");   // Hard: two lives
            ScoreOnAMushroom();
            LoseAllLives();
            int score = Gm.Score;
            Assert.Contains("GAME OVER", host.Run("wait 0.3", "screen"));
            // The initials prompt comes within 5 s; ONE is typed and entered with Return, and the
            // first run is the table's only entry.
            Assert.True(Pilot.Wait(5f, () => host.Screen().Contains("ENTER YOUR INITIALS")));
            host.Run("wait 0.5", "type ONE", "press Return", "wait 1.5");
            Assert.Single(SaveSystem.Data.highScores);

            // RETRY LEVEL starts level 1 again with 2 lives, and that run is filed as TWO.
            Assert.Contains("state=LevelIntro level=1", host.Run("click RETRY LEVEL", "state"));
            Assert.Equal(2, Gm.Lives);
            Assert.True(Pilot.Wait(8f, () => Playing));
            ScoreOnAMushroom();
            LoseAllLives();
            Assert.True(Pilot.Wait(5f, () => host.Screen().Contains("ENTER YOUR INITIALS")));
            host.Run("wait 0.5", "type TWO", "press Return", "wait 1.5");
            Assert.Equal(2, SaveSystem.Data.highScores.Count);
            Assert.Contains(SaveSystem.Data.highScores, e => e.name == "TWO");

            // RESTART GAME zeroes the score; the run that follows is lost without scoring, and
            // only the menu's QUIT TO MAIN MENU row is waited for.
            Assert.Contains("state=LevelIntro level=1 score=0", host.Run("click RESTART GAME", "state"));
            Assert.True(Pilot.Wait(8f, () => Playing));
            LoseAllLives();
            Assert.True(Pilot.Wait(5f, () => host.Screen().Contains("QUIT TO MAIN MENU")));
            // Up wraps round from RETRY LEVEL to QUIT TO MAIN MENU, and Enter takes it.
            Assert.Contains("scene=MainMenu", host.Run("wait 0.4", "press UpArrow", "press Return", "wait 0.2", "state"));
            string table = host.Run("wait 0.5", "click HIGH SCORES", "screen");
            // score was read right after the first run ended, so the ONE row must show it
            // zero-padded to seven digits, two spaces after the initials.
            Assert.Contains("ONE  " + score.ToString("D7"), table);
            Assert.Contains("TWO  ", table);
        }

        [Fact]
        public void ALastLifeLostInTheClearDelayEndsTheRunThere()
        {
            using var host = Begin("click DIFFICULTY:  MEDIUM", "click START");   // Hard: two lives
            // A 30 s clear delay holds the level in Playing after the last wave, long enough to
            // lose every life in it; the last wave counts as down once no live enemy has been seen
            // for 4 s.
            Gm.CurrentLevel.clearDelay = 30f;
            float quietSince = Time.time;
            Assert.True(Pilot.Play(120f, Shielded(Pilot.NearestEnemy), until: () =>
            {
                if (EnemyBase.LiveEnemies.Any(e => e != null && e.IsAlive)) quietSince = Time.time;
                return Time.time - quietSince > 4f;
            }), "the last wave is down");
            Assert.Equal(GameState.Playing, Gm.State);
            // The 0.01 s shield lets the skull hits through; 30 s later the run must still be in
            // GameOver, and level 2 must still be locked on Hard.
            Health.GrantShield(0.01f);
            LoseAllLives();
            Pilot.Wait(30f);
            Assert.Equal(GameState.GameOver, Gm.State);
            Assert.False(SaveSystem.IsLevelUnlocked(2, Difficulty.Hard));
        }

        [Fact]
        public void ClearingLevelOnePaysTheClearBonusUnlocksLevelTwoAndItsBonusRoundPlaysToItsResult()
        {
            using var host = Begin();
            Assert.False(SaveSystem.IsLevelUnlocked(2, Difficulty.Medium));
            int atClear = -1;
            // The score is taken as the state turns to LevelClear, before the clear bonus; a tenth
            // of a second later it must be 500 more plus 250 per life left, e.g. 1250 more with
            // three lives.
            Gm.OnStateChanged += s => { if (s == GameState.LevelClear) atClear = Gm.Score; };
            Assert.True(Pilot.Play(90f, Shielded(Pilot.NearestEnemy), until: () => atClear >= 0), host.Run("state"));
            host.Run("wait 0.1");
            Assert.Equal(atClear + 500 + Gm.Lives * 250, Gm.Score);
            Assert.True(SaveSystem.IsLevelUnlocked(2, Difficulty.Medium));

            // The bonus stage after level 1 is the GoldFever round, with its FIND THE GOLD ANT
            // card.
            Assert.True(Pilot.Wait(10f, () => Gm.InBonusStage), "the schedule's bonus stage follows");
            Assert.Equal(BonusStageType.GoldFever, BonusStageSchedule.After(1));
            Assert.Contains("FIND THE GOLD ANT", host.Run("wait 4", "screen"));
            int before = Gm.Score;
            string result = null;
            // The result card: the headline over a tally line that starts with the ants caught.
            Assert.True(Pilot.Play(40f, until: () => (result = host.Screen()).Split('\n').Any(l => l.Trim().StartsWith("ANTS "))));
            // [1-9] needs a first digit other than 0 after ANTS, so at least one ant was caught.
            Assert.Matches(@"\n +ANTS [1-9]", result);
            Assert.True(Gm.Score > before, "the round paid its catches");
            Assert.True(Pilot.Wait(15f, () => host.Screen().Contains("PICK YOUR WEAPON")), "a catch earns the weapon draft");
            // A click on a card that is not highlighted takes that card; the cards stand at x 520, 960 and 1400.
            List<string> lines = host.Run("wait 0.5", "screen").Split('\n').Select(l => l.Trim()).ToList();
            // The line starting TAKING names the highlighted card, and the three card names follow
            // it on every other line; the first card not named there is picked, and its index
            // gives x = 520 + 440 × index, e.g. 960 for the middle card.
            int timer = lines.FindIndex(l => l.StartsWith("TAKING "));
            int card = Enumerable.Range(0, 3).First(i => !lines[timer].StartsWith("TAKING " + lines[timer + 1 + 2 * i] + " IN"));
            host.Run("mouse " + (520 + 440 * card) + " 518", "mousedown", "mouseup");
            // The draft ends the bonus stage, and level 2 begins with the weapon whose display
            // name was on the clicked card.
            Assert.True(Pilot.Wait(10f, () => !Gm.InBonusStage && Gm.CurrentLevelNumber == 2), host.Run("state"));
            Assert.Equal(lines[timer + 1 + 2 * card], BonusPowerUpChoiceUI.DisplayName(Weapon.CurrentWeaponType));
        }

        [Fact]
        public void SoundsArePlayedThroughAudioManagerForEachEvent()
        {
            // Heard is static and shared by all tests, so it is emptied before this run's 20 s of
            // play.
            Pilot.Heard.Clear();
            using var host = Begin();
            Pilot.Play(20f);
            foreach (AudioEvent e in new[] { AudioEvent.LevelIntro, AudioEvent.MushroomFieldForm, AudioEvent.EnemySpawn,
                         AudioEvent.PlayerShoot, AudioEvent.EnemyHit, AudioEvent.EnemyDeath, AudioEvent.EnemyDive })
                Assert.True(Pilot.Heard.Contains(e), e + " not heard; heard " + string.Join(",", Pilot.Heard));
        }

        [Fact]
        public void TheBossFightsInPhasesWithAttacksAndWeakPointsAndItsDefeatEndsInVictory()
        {
            using var host = new TestHost();
            UnityEngine.Random.InitState(7);
            SaveSystem.UnlockLevel(3, Difficulty.Easy);
            // Level 3 is unlocked on Easy, and the difficulty button is clicked from MEDIUM and
            // then from HARD before LEVEL SELECT picks BOSS, which opens on a WARNING card.
            host.Run("click DIFFICULTY:  MEDIUM", "click DIFFICULTY:  HARD", "click LEVEL SELECT", "click BOSS");
            Assert.Contains("WARNING", host.Run("wait 0.5", "screen"));
            Assert.True(Pilot.Wait(10f, () => Playing && BossController.Active != null));
            BossController boss = BossController.Active;
            var phases = new List<string>();
            // biggestHit keeps the largest single drop in the health fraction between two
            // OnHealthChanged calls.
            float biggestHit = 0f, last = boss.HealthFraction;
            boss.OnPhaseChanged += (i, phase) => phases.Add(phase.label);
            boss.OnHealthChanged += f => { biggestHit = Mathf.Max(biggestHit, last - f); last = f; };
            bool shotAt = false;

            Assert.True(Pilot.Play(150f, Shielded(() =>
            {
                // Any live enemy projectile during the fight counts as the boss shooting at the
                // player.
                shotAt |= EnemyProjectile.Live.Count > 0;
                return Pilot.NearestWeakPoint();
            }), until: () => Gm.State == GameState.Victory || Gm.State == GameState.GameOver), host.Run("state"));
            Assert.Equal(GameState.Victory, Gm.State);
            // The first two distinct phase labels must be Swarm then Frenzy; the largest hit in
            // health points times 0.75 must reach 2.5, i.e. a single hit of at least 3.33 points.
            Assert.Equal(new[] { "Swarm", "Frenzy" }, phases.Distinct().Take(2));
            Assert.True(shotAt, "the boss shot at the player");
            Assert.True(biggestHit * boss.maxHealth * 0.75f >= 2.5f, "a weak point takes triple damage");
            Assert.True(Pilot.Wait(5f, () => host.Screen().Contains("DEMO COMPLETE")));
            // No bonus target that was not already there may appear in the 16 s after victory;
            // Wait gives false when the condition never held.
            BonusTarget[] before = UnityEngine.Object.FindObjectsOfType<BonusTarget>();
            Assert.False(Pilot.Wait(16f, () => UnityEngine.Object.FindObjectsOfType<BonusTarget>().Except(before).Any()), "a bonus after the boss fell");
        }

        [Fact]
        public void AnEnemyShotTakesTheMaterialsItMadeWithItWhenItGoes()
        {
            using var host = Begin();
            // A shot spawned 20 m ahead; its renderers' shared materials are collected while it
            // lives.
            EnemyProjectile shot = EnemyProjectile.Spawn(VRShooter.Host.Prefabs.EnemyShot(), Ahead(20f), Vector3.up, 10f, true, ShotAim.Body, Player);
            Material[] made = shot.GetComponentsInChildren<Renderer>().Select(r => r.sharedMaterial).ToArray();
            Assert.NotEmpty(made);
            Assert.True(Pilot.Wait(8f, () => shot == null));
            // Once the shot is destroyed, each collected material must compare equal to null,
            // which Unity's == gives for a destroyed object.
            Assert.All(made, m => Assert.True(m == null));
        }
    }
}
