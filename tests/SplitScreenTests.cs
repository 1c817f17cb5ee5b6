/*
 * Starts local split-screen runs by clicking through the menus with TestHost's typed commands,
 * then checks that each seat gets its own camera viewport, lives readout and input device. Each
 * test finds the rigs sorted by seat and snapshots the live projectiles. It then sends key, axis,
 * mouse or touch commands and compares positions, new shots, scores and screen text. Shots and
 * Shooters work as a pair: the snapshot taken before an input lets Shooters count only the shots
 * fired after it. Every test disposes its host, which resets the engine loop.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VRShooter.Core;
using VRShooter.InputSystem;
using VRShooter.Player;
using Xunit;

namespace VRShooter.Tests
{
    /// <summary>
    /// Local split-screen and the control schemes, from the main menu as a player reaches them:
    /// MULTIPLAYER, SPLIT SCREEN, START, then in-game with each seat's own device.
    /// </summary>
    public class SplitScreenTests
    {
        /// <summary>
        /// Two players is where split screen starts, and each MORE PLAYERS click adds one. For 4
        /// players the loop runs for n=2 and n=3, which makes two clicks. The count is checked on
        /// screen before START, and the state must read Playing after a 3-second wait. The caller
        /// owns the returned host and must dispose it.
        /// </summary>
        static TestHost StartSplit(int players)
        {
            var host = new TestHost();
            host.Run("click MULTIPLAYER", "click SPLIT SCREEN");
            for (int n = 2; n < players; n++) host.Run("click MORE PLAYERS");
            Assert.Contains(players + " PLAYERS", host.Screen());
            Assert.Contains("state=Playing", host.Run("click START", "wait 3", "state"));
            return host;
        }

        /// <summary>The rigs in the scene, seat 0 first.</summary>
        static PlayerController[] Rigs() => Object.FindObjectsOfType<PlayerController>()
            .OrderBy(p => p.GetComponent<PlayerHealth>().Seat).ToArray();

        /// <summary>
        /// Copy the live set right before an input, so that shots already in flight are not blamed
        /// on that input.
        /// </summary>
        static HashSet<PlayerProjectile> Shots() => new HashSet<PlayerProjectile>(PlayerProjectile.Live);

        /// <summary>The rig whose lane a new shot left from: the one nearest its x.</summary>
        static PlayerController[] Shooters(HashSet<PlayerProjectile> before, PlayerController[] rigs) =>
            PlayerProjectile.Live.Where(s => s != null && !before.Contains(s))
                .Select(s => rigs.OrderBy(r => Mathf.Abs(r.transform.position.x - s.transform.position.x)).First())
                .Distinct().ToArray();

        [Fact]
        public void TwoPlayerRunHasTwoRigsEachOnHalfTheScreen()
        {
            using var host = StartSplit(2);
            PlayerController[] rigs = Rigs();
            Assert.Equal(2, rigs.Length);
            Assert.NotSame(rigs[0].playerCamera, rigs[1].playerCamera);
            // Viewport rects are normalized. Seat 0 takes the top half (y 0.5, height 0.5) and
            // seat 1 the bottom half (y 0).
            Assert.Equal(new Rect(0f, 0.5f, 1f, 0.5f), rigs[0].playerCamera.rect);
            Assert.Equal(new Rect(0f, 0f, 1f, 0.5f), rigs[1].playerCamera.rect);
            string screen = host.Screen();
            // Each seat's readout starts at x3, the count that three hits later take to zero.
            Assert.Contains("PLAYER 1  x3", screen);
            Assert.Contains("PLAYER 2  x3", screen);
        }

        [Fact]
        public void EachSeatMovesAndFiresWithItsOwnDevice()
        {
            using var host = StartSplit(2);
            PlayerController[] rigs = Rigs();
            var before = Shots();
            // Mouse0 must fire only from seat 0's lane, and Joystick1Button5 only from seat 1's.
            host.Run("press Mouse0");
            Assert.Equal(new[] { rigs[0] }, Shooters(before, rigs));
            before = Shots();
            host.Run("press Joystick1Button5");
            Assert.Equal(new[] { rigs[1] }, Shooters(before, rigs));

            float x1 = rigs[0].transform.position.x, x2 = rigs[1].transform.position.x;
            host.Run("hold D", "wait 0.5", "release D", "wait 0.3");
            Assert.True(rigs[0].transform.position.x > x1 + 1f);
            // Exact equality: the keyboard must not nudge the pad seat at all.
            Assert.Equal(x2, rigs[1].transform.position.x);
            // Re-read after the keyboard move, so the pad check compares against seat 0's new
            // resting spot.
            x1 = rigs[0].transform.position.x;
            host.Run("axis J1Horizontal -1", "wait 0.5", "axis J1Horizontal 0");
            Assert.True(rigs[1].transform.position.x < x2 - 1f);
            Assert.Equal(x1, rigs[0].transform.position.x); // the pad moves its own seat only
        }

        [Fact]
        public void TwoKeyboardSeatsEachReadOnlyTheirOwnKeys()
        {
            using var host = StartSplit(2);
            PlayerController[] rigs = Rigs();
            // Rebinding seat 1 to the right side of the keyboard after start means both seats read
            // one keyboard. Holding RightControl and RightArrow must then move only seat 1.
            rigs[1].input.binding = InputBinding.KeyboardRight;
            var body = rigs[0].GetComponent<CapsuleCollider>();
            float standing = body.height, x1 = rigs[0].transform.position.x, x2 = rigs[1].transform.position.x;
            host.Run("hold RightControl", "hold RightArrow", "wait 0.3");
            Assert.True(rigs[1].transform.position.x > x2 + 1f);
            Assert.Equal(x1, rigs[0].transform.position.x);
            // Seat 0's capsule keeps its standing height to two decimal places, so RightControl
            // did not reach seat 0 either.
            Assert.Equal(standing, body.height, 2);
        }

        [Fact]
        public void PointsGoToTheSeatThatShot()
        {
            using var host = StartSplit(2);
            var seats = GameManager.Instance.Seats;
            host.Run("hold Joystick1Button5");
            // Holds seat 1's fire and polls in one-second steps, at most 20 times, until seat 1
            // has points. Seat 0 never fired, so its score must stay 0.
            for (int t = 0; t < 20 && seats.GetScore(1) == 0; t++) host.Run("wait 1");
            host.Run("release Joystick1Button5");
            Assert.True(seats.GetScore(1) > 0);
            Assert.Equal(0, seats.GetScore(0));
        }

        [Fact]
        public void OneSeatOutTheOtherPlaysOnAndTheOutSeatStealsALife()
        {
            using var host = StartSplit(2);
            PlayerController[] rigs = Rigs();
            var health = rigs[0].GetComponent<PlayerHealth>();
            // Three hits eliminate seat 0. After each hit the inner loop waits until the seat is
            // no longer downed or invulnerable, at most 40 rounds of half a second, and stops at
            // once on elimination.
            for (int hit = 0; hit < 3; hit++)
            {
                health.TakeHit();
                // The kill cam replays each death; two presses skip it.
                for (int w = 0; w < 40 && (health.IsDowned || health.IsInvulnerable) && !health.IsEliminated; w++)
                    host.Run("wait 0.5", "press Return", "press Return");
            }
            Assert.True(health.IsEliminated);
            // The final death's kill cam is skipped the same way before the screen is read.
            string screen = host.Run("wait 1", "press Return", "press Return", "wait 0.5", "screen");
            Assert.Contains("PLAYER 1  OUT", screen);
            Assert.Contains("PLAYER 1 IS OUT - HOLD FIRE + START TO STEAL A LIFE", screen);

            float x2 = rigs[1].transform.position.x;
            // With seat 0 out, the run stays Playing and seat 1's pad still moves it.
            Assert.Contains("state=Playing", host.Run("axis J1Horizontal -1", "wait 0.5", "axis J1Horizontal 0", "state"));
            Assert.True(rigs[1].transform.position.x < x2 - 1f);

            // Holding seat 0's fire button (mouse) while pressing Escape steals a life instead of
            // pausing. Seat 2 goes from x3 to x2, and seat 1 comes back with x1.
            screen = host.Run("mousedown", "press Escape", "mouseup", "wait 0.5", "screen");
            Assert.Contains("PLAYER 1  x1", screen);
            Assert.Contains("PLAYER 2  x2", screen);
            Assert.DoesNotContain("IS OUT", screen);
            Assert.False(health.IsEliminated);
            Assert.False(GameManager.Instance.IsPaused);
        }

        [Fact]
        public void FourPlayerRunMakesFourQuadrants()
        {
            using var host = StartSplit(4);
            PlayerController[] rigs = Rigs();
            // Quadrants follow seat order: top-left, top-right, bottom-left, bottom-right.
            Assert.Equal(new[] { new Rect(0f, 0.5f, 0.5f, 0.5f), new Rect(0.5f, 0.5f, 0.5f, 0.5f),
                                 new Rect(0f, 0f, 0.5f, 0.5f), new Rect(0.5f, 0f, 0.5f, 0.5f) },
                rigs.Select(r => r.playerCamera.rect));
            // Seat 0 keeps the keyboard, and seats 1 to 3 take joysticks 1 to 3. A rig without
            // input maps to Auto, so the comparison fails instead of throwing.
            Assert.Equal(new[] { InputBinding.KeyboardLeft, InputBinding.Joystick1, InputBinding.Joystick2, InputBinding.Joystick3 },
                rigs.Select(r => r.input != null ? r.input.binding : InputBinding.Auto));
        }

        [Fact]
        public void TouchSchemeStickAndButtonsDriveTheShip()
        {
            using var host = new TestHost();
            // Each click on the controls button steps the scheme on: from AUTO through KEYBOARD +
            // MOUSE and GAMEPAD to TOUCH.
            host.Run("click OPTIONS", "click CONTROLS:  AUTO", "click CONTROLS:  KEYBOARD + MOUSE");
            Assert.Contains("[CONTROLS:  TOUCH]", host.Run("click CONTROLS:  GAMEPAD", "screen"));
            host.Run("click BACK", "click START", "wait 3");
            // Single() also asserts that a one-player start spawns exactly one rig.
            PlayerController ship = Rigs().Single();
            var body = ship.GetComponent<CapsuleCollider>();
            float standing = body.height;

            float x = ship.transform.position.x;
            // The finger is dragged 130 px right, past the 70 px range, so the knob ends clamped.
            host.Run("touch down 1 300 300", "touch move 1 430 300");
            // The knob, a child of the stick's base, stands knobRange (70) from it towards the finger.
            Assert.Equal(new Vector2(70f, 0f), ((RectTransform)GameObject.Find("Stick Knob").transform).anchoredPosition);
            host.Run("wait 0.5", "touch up 1");
            Assert.True(ship.transform.position.x > x + 1f);

            // FIRE, then a finger resting on the aiming half: each fires while down and stops when lifted.
            foreach (string finger in new[] { "2 1760 160", "6 1200 600" })
            {
                var before = Shots();
                host.Run("touch down " + finger, "wait 0.5");
                Assert.NotEmpty(Shooters(before, new[] { ship }));
                // The finger id is the first field, so only that finger is lifted. The 0.2 s wait
                // lets firing stop before the new snapshot.
                host.Run("touch up " + finger.Split(' ')[0], "wait 0.2");
                before = Shots();
                host.Run("wait 1");
                Assert.Empty(Shooters(before, new[] { ship }));
            }

            // A tap at 1560,160 lifts the ship above y 1.5 within 0.15 s.
            host.Run("touch down 3 1560 160", "touch up 3", "wait 0.15");
            Assert.True(ship.transform.position.y > 1.5f);

            host.Run("wait 2", "touch down 4 1360 160", "wait 0.5");
            // Holding finger 4 at 1360,160 shrinks the capsule below 70% of its standing height.
            // Lifting the finger restores it.
            Assert.True(body.height < standing * 0.7f);
            host.Run("touch up 4", "wait 0.5");
            Assert.Equal(standing, body.height, 2);

            // A tap near the top-right corner (1810,990) pauses the run.
            Assert.Contains("state=Paused", host.Run("touch down 5 1810 990", "touch up 5", "wait 0.2", "state"));
        }
    }
}
