/*
 * Tests online co-op between two processes on loopback. Peer starts the built host as a child
 * dotnet process and talks to it by text lines; this process runs its own TestHost, and either
 * side can be the one hosting. Neither side advances unless told to wait, so Until, Shoot and the
 * explicit loops step both a little at a time. The static constructor points route probing, SSDP
 * and STUN at loopback and clears the cloud project id. The router tests swap in UpnpGateway and
 * StunServer ports, the relay tests set a project id, and each puts its values back in a finally
 * block.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Unity.Netcode;
using UnityEngine;
using VRShooter.Core;
using VRShooter.Net;
using VRShooter.NetServers;
using VRShooter.Player;
using Xunit;

namespace VRShooter.Tests
{
    /// <summary>
    /// The program started a second time on this machine, as a friend would start it: the built host
    /// (VRShooter.Host.dll beside the tests) on a home of its own, taking typed commands on stdin.
    /// </summary>
    sealed class Peer : IDisposable
    {
        /// <summary>
        /// Owned by this Peer and ended in Dispose.
        /// </summary>
        readonly Process _process;
        /// <summary>
        /// Filled from the output reader thread. Run takes lines in arrival order until it meets a
        /// state line.
        /// </summary>
        readonly BlockingCollection<string> _lines = new BlockingCollection<string>();
        /// <summary>
        /// A fresh temp folder per peer, so its save starts empty. Dispose deletes it.
        /// </summary>
        public readonly string Home = Path.Combine(Path.GetTempPath(), "vrshooter-peer-" + Guid.NewGuid().ToString("N"));

        public Peer(IDictionary<string, string> environment)
        {
            // Runs the host dll under dotnet with stdin and stdout redirected. UseShellExecute
            // must be false for redirection and for the Environment entries to apply.
            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                StandardOutputEncoding = Encoding.UTF8
            };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "VRShooter.Host.dll"));
            start.ArgumentList.Add("--home");
            start.ArgumentList.Add(Home);
            // These entries override the inherited environment for this child only.
            foreach (var pair in environment) start.Environment[pair.Key] = pair.Value;
            _process = Process.Start(start);
            // The handler is attached before BeginOutputReadLine so no line is missed. A null Data
            // marks the end of the stream and is dropped.
            _process.OutputDataReceived += (s, e) => { if (e.Data != null) _lines.Add(e.Data); };
            _process.BeginOutputReadLine();
        }

        /// <summary>Runs the commands and returns what they printed, up to and with the closing "state" line.</summary>
        public string Run(params string[] commands)
        {
            // A state command is sent after the caller's commands, and its reply marks the end of
            // this batch's output.
            foreach (string command in commands) _process.StandardInput.WriteLine(command);
            _process.StandardInput.WriteLine("state");
            _process.StandardInput.Flush();
            var output = new StringBuilder();
            var deadline = DateTime.UtcNow.AddSeconds(30);
            // Each wait gets the time left to one 30-second deadline, clamped at zero. Without the
            // clamp a negative value could reach TryTake, where -1 means wait forever.
            while (_lines.TryTake(out string line, Math.Max(0, (int)(deadline - DateTime.UtcNow).TotalMilliseconds)))
            {
                output.AppendLine(line);
                if (line.StartsWith("state:", StringComparison.Ordinal)) return output.ToString();
            }
            // The message carries the partial output, showing how far the peer got.
            throw new TimeoutException("The peer did not answer: " + output);
        }

        /// <summary>
        /// Returns the screen dump followed by the state line.
        /// </summary>
        public string Screen() => Run("screen");

        public void Dispose()
        {
            try
            {
                // Asks the program to quit and closes stdin, then waits five seconds and kills the
                // whole process tree if it is still running. An exception on the way also ends in
                // a kill.
                _process.StandardInput.WriteLine("quit");
                _process.StandardInput.Close();
                if (!_process.WaitForExit(5000)) _process.Kill(true);
            }
            catch (Exception) { try { _process.Kill(true); } catch (Exception) { } }
            _process.Dispose();
            // The home is deleted only after the process is gone. A failed delete is ignored.
            try { Directory.Delete(Home, true); } catch (Exception) { }
        }
    }

    /// <summary>
    /// Online co-op between two processes on loopback: this test process is one side (TestHost) and a
    /// second start of the program the other. Every outside address the code dials is pointed at this
    /// machine, and the router and STUN server are the stand-ins of stubs/NetServers.
    /// </summary>
    public class OnlineTests
    {
        const ushort Port = 7777; // MultiplayerMenuUI hosts on it and dials it for a typed address

        /// <summary>
        /// Every Peer receives these, and the static constructor gives them to this process. They
        /// aim probing and discovery at loopback and leave the cloud project id empty.
        /// </summary>
        static readonly Dictionary<string, string> Loopback = new Dictionary<string, string>
        {
            ["VRSHOOTER_ROUTE_PROBE"] = "127.0.0.1",
            ["VRSHOOTER_SSDP"] = "127.0.0.1:9",
            ["VRSHOOTER_STUN"] = "127.0.0.1:9",
            ["UNITY_CLOUD_PROJECT_ID"] = ""
        };

        /// <summary>
        /// Runs before the first test touches this class, so TestHost instances here see the same
        /// values as the peers.
        /// </summary>
        static OnlineTests()
        {
            foreach (var pair in Loopback) Environment.SetEnvironmentVariable(pair.Key, pair.Value);
        }

        /// <summary>Runs both sides in small steps until the condition holds, for at most 60 steps.</summary>
        static void Until(Func<bool> condition, TestHost local, Peer peer, string what)
        {
            // Each of the 60 rounds checks first, then advances the peer and this process by 0.1
            // seconds of game time each, then sleeps 20 ms. peer may be null when only this side
            // needs to run.
            for (int i = 0; i < 60; i++)
            {
                if (condition()) return;
                peer?.Run("wait 0.1");
                local.Run("wait 0.1");
                System.Threading.Thread.Sleep(20);
            }
            Assert.Fail("Timed out waiting until " + what);
        }

        /// <summary>
        /// Takes the first run of three four-character blocks of digits and capitals joined by
        /// dashes. It gives an empty string when the screen has none.
        /// </summary>
        static string CodeOf(string screen) => Regex.Match(screen, @"\b[0-9A-Z]{4}-[0-9A-Z]{4}-[0-9A-Z]{4}\b").Value;

        /// <summary>
        /// Returns the host still on its lobby page, with the name set before HOST was clicked.
        /// </summary>
        static TestHost HostLobby(string name)
        {
            var host = new TestHost();
            host.Run("click MULTIPLAYER", "set NameField " + name, "click HOST OVER WI-FI");
            return host;
        }

        static void Join(Peer guest, TestHost host, string code)
        {
            // The guest is always named BOB. The wait needs the joined banner plus both names, so
            // a host whose name is not ALICE would time out here.
            guest.Run("click MULTIPLAYER", "set NameField BOB", "click JOIN A FRIEND", "set CodeField " + code, "click CONNECT");
            // The condition stores each dump in screen, so all three checks read the same page.
            string screen = "";
            Until(() => (screen = guest.Screen()).Contains("YOU ARE IN THE GAME") && screen.Contains("ALICE") && screen.Contains("BOB"),
                host, guest, "the guest is in with both names");
        }

        [Fact]
        public void HostShowsAFriendCodeAndAGuestJoinsByIt()
        {
            using var host = HostLobby("ALICE");
            string page = host.Screen();
            string shown = CodeOf(page);
            // The code shown on the page must decode to the hosting port.
            Assert.True(FriendCode.TryDecode(shown, out string address, out ushort port), page);
            Assert.Equal(Port, port);
            // START stays locked while only the host is in the lobby.
            Assert.Contains("[WAITING FOR A FRIEND] (locked)", page);

            using var guest = new Peer(Loopback);
            // A slip of one character: the code's check fails and the page says why, and nothing connects.
            string slip = shown.Substring(0, 13) + (shown[13] == '0' ? '1' : '0');
            string said = guest.Run("click MULTIPLAYER", "set NameField BOB", "click JOIN A FRIEND", "set CodeField " + slip, "click CONNECT", "wait 0.5", "screen");
            Assert.Contains("Relay is not set up yet", said);
            // The host's connected list still holds one id, its own.
            Assert.Single(NetworkManager.Singleton.ConnectedClientsIds);

            // The same code for this machine's loopback address (its own addresses are not dialled in tests).
            guest.Run("click BACK", "click JOIN A FRIEND");
            Join(guest, host, FriendCode.Encode("127.0.0.1", Port));
            // START unlocks once the second player is in.
            Until(() => host.Screen().Contains("[START THE GAME]"), host, guest, "START unlocks on the host");
            page = host.Screen();
            Assert.Contains("PLAYERS  2 / 4", page);
            Assert.Contains("ALICE  (YOU)  (HOST)", page);
            Assert.Contains("BOB", page);
            Assert.Contains("BOB  (YOU)", guest.Screen());
        }
    
        /// <summary>A host started in the second process, this process joined as its guest, and START pressed: both in Game.</summary>
        static (Peer host, TestHost guest) PlayTogether()
        {
            // Here the peer hosts, and this process is the guest, typing the bare loopback address
            // into the code field.
            var host = new Peer(Loopback);
            host.Run("click MULTIPLAYER", "set NameField ALICE", "click HOST OVER WI-FI");
            var guest = new TestHost();
            guest.Run("click MULTIPLAYER", "set NameField BOB", "click JOIN A FRIEND", "set CodeField 127.0.0.1", "click CONNECT");
            // Until takes the local side first, so in this method that is the guest.
            Until(() => host.Screen().Contains("[START THE GAME]"), guest, host, "the host can start");
            host.Run("click START THE GAME");
            // The guest counts as in Game once its GameManager exists.
            Until(() => GameManager.Instance != null, guest, host, "the guest loads Game");
            return (host, guest);
        }

        /// <summary>
        /// Sends only the closing state command and keeps its state and level part, in the same
        /// form GuestState builds.
        /// </summary>
        static string HostState(Peer host) => Regex.Match(host.Run(), @"state=\w+ level=\d+").Value;

        /// <summary>
        /// Builds the same string from this process's GameManager so the two sides compare as plain
        /// text.
        /// </summary>
        static string GuestState() => "state=" + GameManager.Instance.State + " level=" + GameManager.Instance.CurrentLevelNumber;

        /// <summary>
        /// First throws if the named player has no row in the shared standings.
        /// </summary>
        static PlayerSlot Row(string name) => NetworkGameState.Instance.Standings().First(r => r.Name.ToString() == name);

        /// <summary>The host's enemies as this guest sees them: spawned copies, moved by the host.</summary>
        static EnemyNetworkSync[] Replicas() => UnityEngine.Object.FindObjectsOfType<EnemyNetworkSync>()
            .Where(e => e.IsSpawned && e.GetComponent<VRShooter.Enemies.EnemyBase>() != null).ToArray();

        /// <summary>The guest plays: aims at the nearest copy in front and holds fire, while the host runs too.</summary>
        static void Shoot(Peer host, Func<bool> until, string what)
        {
            // Up to 200 rounds. Each round fires over 12 frames with the button up on the sixth
            // and twelfth (f = 5 and 11) so the fire restarts, then the host runs for 0.2 s.
            for (int i = 0; i < 200 && !until(); i++)
            {
                Camera view = Pilot.Cam; // none while the kill cam replays a hit
                // With no camera, both sides just run 0.2 seconds and the round ends.
                if (view == null) { host.Run("wait 0.2"); EngineLoop.RunFor(0.2f); continue; }
                Transform cam = view.transform;
                // Picks the nearest copy within 80 degrees of the view direction. The target is
                // null when no copy is in front.
                Transform target = Replicas().Select(e => e.transform)
                    .Where(t => Vector3.Angle(cam.forward, t.position - cam.position) < 80f)
                    .OrderBy(t => (t.position - cam.position).sqrMagnitude).FirstOrDefault();
                for (int f = 0; f < 12; f++)
                {
                    InputDriver.SetMouseButton(0, f % 6 != 5);
                    Pilot.Aim(target);
                    EngineLoop.Frame(1f / 60f);
                }
                host.Run("wait 0.2");
            }
            // Fire is released even when the rounds ran out, and the test then fails if the
            // condition still does not hold.
            InputDriver.SetMouseButton(0, false);
            Assert.True(until(), "Timed out waiting until " + what);
        }

        [Fact]
        public void StartLoadsGameOnBothAndTheGuestFollowsTheHostsRun()
        {
            var (host, guest) = PlayTogether();
            // The nested usings dispose the guest first, then the host.
            using (host) using (guest)
            {
                // Run with no commands returns only the closing state line.
                Assert.Contains("scene=Game", host.Run());
                Assert.Equal("Game", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
                Until(() => HostState(host) == "state=Playing level=1", guest, host, "the host plays level 1");
                // Once the host reaches Playing at level 1, this side's state and level must read
                // the same.
                Until(() => GuestState() == HostState(host), guest, host, "the guest's run follows the host's");
                Assert.Equal(GameState.Playing, NetworkGameState.Instance.State);
            }
        }

        [Fact]
        public void HostsEnemiesAppearAndDieOnBothAndTheGuestsKillsScoreOnTheSharedTable()
        {
            var (host, guest) = PlayTogether();
            using (host) using (guest)
            {
                // Waits for a spawned copy here. The host's find output for that name must not
                // report zero.
                Until(() => Replicas().Length > 0, guest, host, "the host's enemies appear here");
                string name = Replicas()[0].name;
                Assert.DoesNotContain("find " + name + ": 0", host.Run("find " + name));

                // A snapshot of the copies. A destroyed Unity object compares equal to null, so a
                // null entry means that copy was despawned here.
                var seen = new HashSet<EnemyNetworkSync>(Replicas());
                // Passes only when a copy is gone and BOB's row has round points.
                Shoot(host, () => seen.Any(e => e == null) && Row("BOB").RoundPoints > 0, "the guest's kill scores");
            }
        }

        /// <summary>This process hosts (ALICE), a second process joins by address (BOB), and START is pressed.</summary>
        static (TestHost host, Peer guest) HostAGame()
        {
            // Here this process hosts and the peer joins by the bare loopback address.
            var host = HostLobby("ALICE");
            var guest = new Peer(Loopback);
            Join(guest, host, "127.0.0.1");
            host.Run("click START THE GAME");
            // The guest counts as loaded when its state line names scene Game. Both sides must
            // then report Playing.
            Until(() => guest.Run().Contains("scene=Game"), host, guest, "the guest loads Game");
            Until(() => GameManager.Instance.State == GameState.Playing && guest.Run().Contains("state=Playing"), host, guest, "both play");
            return (host, guest);
        }

        /// <summary>
        /// The body this process does not own, which on the host is the guest's player. First
        /// throws if there is none.
        /// </summary>
        static NetworkPlayer GuestBody() => UnityEngine.Object.FindObjectsOfType<NetworkPlayer>().First(p => !p.IsOwner);

        [Fact]
        public void AHitOnEitherCostsFromTheSharedLives()
        {
            var (host, guest) = PlayTogether();
            using (host) using (guest)
            {
                Until(() => GameManager.Instance.State == GameState.Playing, guest, host, "the guest plays");
                Assert.Equal(3, Row("BOB").Lives);
                // A hit on this process's own player must lower BOB's lives from 3 to 2 in the
                // shared table and show as x2 on the host's screen.
                GameManager.Instance.playerTransform.GetComponent<PlayerHealth>().TakeHit();
                Until(() => Row("BOB").Lives == 2, guest, host, "the guest's hit reaches the table");
                Until(() => host.Screen().Contains("BOB  x2"), guest, host, "the host shows the guest's lives");

                // The host's turn: its run goes on until the swarm gets through to it.
                int aliceBefore = Row("ALICE").Lives;
                // Up to 60 rounds of one host second each. The loop stops as soon as the host's
                // row loses a life.
                for (int i = 0; i < 60 && Row("ALICE").Lives == aliceBefore; i++) { host.Run("wait 1"); guest.Run("wait 0.1"); }
                Assert.Equal(aliceBefore - 1, Row("ALICE").Lives);
                Until(() => guest.Screen().Contains("ALICE  x" + (aliceBefore - 1)), guest, host, "the guest shows the host's lives");
            }
        }

        [Fact]
        public void APickupClaimedByOneIsGoneForTheOtherAndAppliesToTheClaimant()
        {
            var (host, guest) = HostAGame();
            using (host) using (guest)
            {
                // A drop right in front of the guest's view: the guest's shots claim it.
                Vector3 ahead = GuestBody().transform.position + new Vector3(0f, 0.7f, 5f);
                // forGuest is the host's own copy. It turning null below means the guest's claim
                // removed it.
                var forGuest = ShieldPickup.Spawn(ahead);
                // The find output contains ": 0" while the peer sees no such object.
                Until(() => !guest.Run("find Shield Power-Up").Contains(": 0"), host, guest, "the guest sees the drop");
                // The peer holds the mouse button down until the host's copy is gone, then
                // releases it.
                guest.Run("mousedown");
                Until(() => forGuest == null, host, guest, "the guest's claim takes the host's copy");
                guest.Run("mouseup");
                Until(() => !guest.Run("find Shield Bubble").Contains(": 0"), host, guest, "the shield is the guest's");
                // The shield must land on the guest: this host's health has none, BOB's row gains
                // at least 150 points, and ALICE's row stays at 0.
                Assert.False(GameManager.Instance.playerTransform.GetComponent<PlayerHealth>().HasShield);
                Assert.True(Row("BOB").TotalPoints >= 150, "the shield's points are the guest's");
                Assert.Equal(0, Row("ALICE").TotalPoints);

                // One the host takes: the guest's copy goes.
                var forHost = ShieldPickup.Spawn(ahead + new Vector3(4f, 0f, 0f));
                Until(() => guest.Run("find Shield Power-Up").Contains(": 1"), host, guest, "the guest sees the second drop");
                forHost.Hurt(1);
                Until(() => guest.Run("find Shield Power-Up").Contains(": 0"), host, guest, "the guest's copy goes");
                Assert.True(GameManager.Instance.playerTransform.GetComponent<PlayerHealth>().HasShield);
            }
        }

        [Fact]
        public void MushroomFieldAndMushroomHitsReachBoth()
        {
            var (host, guest) = PlayTogether();
            using (host) using (guest)
            {
                // Keeps only the mushroom lines, trimmed and sorted, so two find outputs compare
                // regardless of their order.
                string Field(string found) => string.Join("\n", found.Split('\n').Where(l => l.Contains("Mushroom(Clone) at")).Select(l => l.Trim()).OrderBy(l => l));
                string mine = "";
                // The field must be non-empty and identical on both sides.
                Until(() => (mine = Field(guest.Run("find Mushroom(Clone)"))).Length > 0 && mine == Field(host.Run("find Mushroom(Clone)")),
                    guest, host, "the guest's field stands as the host's");

                // Takes the mushroom nearest this process's camera.
                var target = UnityEngine.Object.FindObjectsOfType<VRShooter.Mushrooms.Mushroom>()
                    .OrderBy(m => (m.transform.position - Pilot.Cam.transform.position).sqrMagnitude).First();
                // The position is printed to one decimal. The host's find output must contain the
                // same text, so the same mushroom stands there.
                string spot = target.transform.position.ToString("0.0");
                Assert.Contains(spot, host.Run("find Mushroom(Clone)"));
                // A broken mushroom may be destroyed, which compares equal to null, or only
                // deactivated.
                bool Broken() => target == null || !target.gameObject.activeInHierarchy;
                // Up to 20 hits of 1, with both sides advancing 0.1 s after each hit.
                for (int i = 0; i < 20 && !Broken(); i++) { target.Hurt(1); host.Run("wait 0.1"); guest.Run("wait 0.1"); }
                Assert.True(Broken(), "the guest's hits broke the mushroom here");
                // The host's list must lose that position.
                Until(() => !host.Run("find Mushroom(Clone)").Contains(spot), guest, host, "the host's mushroom breaks too");
            }
        }

        [Fact]
        public void ARoundsCloseShowsTheStandingsOnBoth()
        {
            var (host, guest) = HostAGame();
            using (host) using (guest)
            {
                // The host clears level 1 by itself, as fast as the waves come.
                for (int i = 0; i < 600 && GameManager.Instance.State != GameState.LevelClear; i++)
                {
                    // Iterates a copy of LiveEnemies, skipping null and dead entries.
                    foreach (var enemy in VRShooter.Enemies.EnemyBase.LiveEnemies.ToArray())
                        if (enemy != null && enemy.IsAlive) enemy.Hurt(1000);
                    host.Run("wait 0.5");
                    if (i % 10 == 0) guest.Run("wait 0.1");
                }
                // Each Contains call takes its own screen dump.
                Until(() => host.Screen().Contains("ALICE") && host.Screen().Contains("ROUND"), host, guest, "the host shows the standings");
                string shown = "";
                Until(() => (shown = guest.Screen()).Contains("ROUND"), host, guest, "the guest shows the standings");
                Assert.Contains("ROUND 1 STANDINGS", shown);
                // Requires a row of an asterisk, ALICE, spaces and a score that does not start
                // with zero, possibly with thousands commas.
                Assert.Matches(@"\* ALICE +[1-9][0-9,]* ", shown);
                Assert.Contains("BOB", shown);
                Assert.True(Row("BOB").TotalPoints > 0, "the guest's clear bonus is on its own row");
            }
        }

        [Fact]
        public void TheGuestsBodyKeepsItsSlotColourOnTheHost()
        {
            var (host, guest) = HostAGame();
            using (host) using (guest)
                Assert.True(GuestBody().GetComponent<Renderer>().HasPropertyBlock(), "the slot colour's block");
        }

        [Fact]
        public void TheGuestsPausePausesOnlyItsOwnView()
        {
            var (host, guest) = HostAGame();
            using (host) using (guest)
            {
                // Escape on the peer pauses the guest's view.
                Assert.Contains("PAUSED", guest.Run("press Escape", "screen"));
                float before = Time.time;
                host.Run("wait 1");
                guest.Run("wait 0.5");
                Assert.Equal(GameState.Playing, GameManager.Instance.State);
                // One host second passes. The host stays Playing and its Time.time moves on by
                // more than 0.9, so the guest's pause does not stop the host's clock.
                Assert.True(Time.time > before + 0.9f);
                Assert.DoesNotContain("PAUSED", host.Screen());
                Assert.Contains("PAUSED", guest.Screen());

                // Behind its pause the guest's ship neither moves nor fires.
                string Ship() => Regex.Match(guest.Run("find Player"), @"\n +Player at .*").Value;
                string at = Ship();
                // Holding D and LeftControl for half a second must spawn no player projectile and
                // leave the position text unchanged.
                Assert.Contains("find PlayerProjectile: 0", guest.Run("hold D", "hold LeftControl", "wait 0.5", "release D", "release LeftControl", "find PlayerProjectile"));
                Assert.Equal(at, Ship());
            }
        }

        [Fact]
        public void LeavingOrQuittingToTheMenuEndsTheSessionAndTheOtherSideIsTold()
        {
            using (var host = HostLobby("ALICE"))
            using (var guest = new Peer(Loopback))
            {
                // LEAVE in the waiting room: the host's roster drops back to waiting. Back in by the
                // address typed as it is, three times, so the last connection id is 4.
                Join(guest, host, "127.0.0.1");
                // Each round does three things: LEAVE puts the guest's page back on JOIN A FRIEND,
                // the host's second slot shows waiting, and the guest reconnects.
                for (int i = 0; i < 3; i++)
                {
                    Assert.Contains("JOIN A FRIEND", guest.Run("click LEAVE", "screen"));
                    Until(() => host.Screen().Contains("2. WAITING FOR A FRIEND"), host, guest, "the host is told the guest left");
                    guest.Run("click JOIN A FRIEND", "set CodeField 127.0.0.1", "click CONNECT");
                    Until(() => guest.Screen().Contains("YOU ARE IN THE GAME"), host, guest, "the guest is back in");
                }
                // A rejoin's higher id never takes the host's seat.
                Assert.DoesNotContain(NetworkGameState.Instance.Standings(), r => r.ClientId != 0 && r.Seat == 0);

                // The host's CANCEL sends the guest's page back.
                host.Run("click CANCEL");
                // CANCEL stops the host's NetworkManager listening at once, and the guest's page
                // then falls back to the multiplayer menu.
                Assert.False(NetworkManager.Singleton.IsListening);
                Until(() => guest.Screen().Contains("[HOST OVER WI-FI]"), host, guest, "the guest is told the host left");
            }

            // QUIT TO MAIN MENU in a game: that side's session ends and the host's count and bodies follow.
            var (gameHost, gameGuest) = HostAGame();
            using (gameHost) using (gameGuest)
            {
                // Two bodies, one per player, before the guest leaves.
                Assert.Equal(2, UnityEngine.Object.FindObjectsOfType<NetworkPlayer>().Length);
                Assert.Contains("scene=MainMenu", gameGuest.Run("press Escape", "click QUIT TO MAIN MENU", "wait 0.5"));
                // The host drops to its own client id. After a further 0.2 s it has one body and a
                // player count of 1.
                Until(() => NetworkManager.Singleton.ConnectedClientsIds.Count == 1, gameHost, gameGuest, "the host sees the guest gone");
                gameHost.Run("wait 0.2");
                Assert.Single(UnityEngine.Object.FindObjectsOfType<NetworkPlayer>());
                Assert.Equal(1, NetworkGameState.Instance.PlayerCount);
            }
        }

        static string OwnAddress()
        {
            // Picks the first IPv4 address on any interface that is not loopback. It is null when
            // there is none, which fails the test.
            string own = NetworkInterface.GetAllNetworkInterfaces().SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Select(a => a.Address).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))?.ToString();
            Assert.True(own != null, "the machine needs an address on a network for a router to map");
            return own;
        }

        [Fact]
        public void TheHostPageListsTheRoutersPublicAddressAndLeaveReleasesTheMapping()
        {
            string own = OwnAddress();
            // The gateway reports the given external address and records mappings keyed like "UDP
            // 7777", each mapped to the internal address and port.
            using var router = new UpnpGateway("203.0.113.7");
            try
            {
                // The route probe only picks this machine's own address (a UDP connect sends nothing);
                // discovery goes to the stand-in router on loopback.
                Environment.SetEnvironmentVariable("VRSHOOTER_ROUTE_PROBE", own);
                // Discovery goes to the gateway's SSDP port. The finally block puts both variables
                // back for later tests.
                Environment.SetEnvironmentVariable("VRSHOOTER_SSDP", "127.0.0.1:" + router.SsdpPort);
                using var host = HostLobby("ALICE");
                string page = "";
                // Up to 100 tries, 50 ms apart: clicks SHOW ANOTHER ADDRESS and reads the screen
                // until the page reports the port opened.
                for (int i = 0; i < 100 && !(page = host.Run("click SHOW ANOTHER ADDRESS", "screen")).Contains("opened UDP 7777"); i++)
                    System.Threading.Thread.Sleep(50);
                Assert.Contains("Your router opened UDP 7777 by itself. This code works from anywhere.", page);
                // The code must carry the gateway's external address with port 7777, and the
                // gateway must map that port to this machine's address.
                Assert.True(FriendCode.TryDecode(CodeOf(page), out string address, out ushort port));
                Assert.Equal("203.0.113.7:7777", address + ":" + port);
                Assert.Equal(own + ":7777", router.Mappings["UDP 7777"]);

                // CANCEL must release the mapping, polled up to 100 times at 50 ms intervals.
                host.Run("click CANCEL");
                for (int i = 0; i < 100 && router.Mappings.Count > 0; i++) System.Threading.Thread.Sleep(50);
                Assert.Empty(router.Mappings);
            }
            finally
            {
                Environment.SetEnvironmentVariable("VRSHOOTER_ROUTE_PROBE", Loopback["VRSHOOTER_ROUTE_PROBE"]);
                Environment.SetEnvironmentVariable("VRSHOOTER_SSDP", Loopback["VRSHOOTER_SSDP"]);
            }
        }

        [Fact]
        public void ARouterThatMapsBehindASecondRouterDoesNotCallTheCodeOpen()
        {
            // The router opens the port but reports a private address; STUN sees the outer router's.
            using var router = new UpnpGateway("10.0.0.1");
            // The gateway reports a private external address and STUN reports another. The code
            // must use STUN's address, and the page must say to forward the port to the private
            // one.
            using var stun = new StunServer("203.0.113.7");
            // The peer's environment copies the loopback set and overrides three entries, so only
            // that child uses the gateway and STUN ports.
            using var host = new Peer(new Dictionary<string, string>(Loopback)
            {
                ["VRSHOOTER_ROUTE_PROBE"] = OwnAddress(),
                ["VRSHOOTER_SSDP"] = "127.0.0.1:" + router.SsdpPort,
                ["VRSHOOTER_STUN"] = "127.0.0.1:" + stun.Port
            });
            host.Run("click MULTIPLAYER", "set NameField ALICE", "click HOST OVER WI-FI");
            string page = "";
            // Polls up to 100 times, 50 ms apart, for the opened-port message.
            for (int i = 0; i < 100 && !(page = host.Run("click SHOW ANOTHER ADDRESS", "screen")).Contains("Your router opened UDP 7777"); i++)
                System.Threading.Thread.Sleep(50);
            Assert.True(FriendCode.TryDecode(CodeOf(page), out string address, out _), page);
            Assert.Equal("203.0.113.7", address);
            Assert.Contains("Your router opened UDP 7777, but a second router in front of it did not. Forward UDP 7777 to 10.0.0.1", page);
        }

        [Fact]
        public void AHostWhosePortIsTakenSaysSoAndAModeSwitchKeepsThePage()
        {
            // Holds UDP 7777 on all interfaces so hosting cannot open it. The socket is released
            // at the end of the test.
            using var taken = new UdpClient(new IPEndPoint(IPAddress.Any, Port));
            using var host = HostLobby("ALICE");
            Assert.Contains("Could not open UDP 7777 for hosting.", host.Screen());

            // A relay host that is up, switched to direct: the page stays and says why direct failed.
            Environment.SetEnvironmentVariable("UNITY_CLOUD_PROJECT_ID", "vrshooter-test");
            try
            {
                // CANCEL, host again in relay mode, then switch to direct. The page must stay on
                // HOST A GAME and show the direct port error.
                host.Run("click CANCEL", "click HOST OVER WI-FI", "wait 0.2", "click MODE: ANY NETWORK  (switch to direct)", "wait 0.2");
                string page = host.Screen();
                Assert.Contains("HOST A GAME", page);
                Assert.Contains("Could not open UDP 7777 for hosting.", page);
            }
            finally
            {
                Environment.SetEnvironmentVariable("UNITY_CLOUD_PROJECT_ID", "");
            }
        }

        [Fact]
        public void RelayModeBooksAJoinCodeAndTheGuestJoinsWithIt()
        {
            // The peer receives the project id through its start environment, and this process
            // sets its own for the TestHost.
            var linked = new Dictionary<string, string>(Loopback) { ["UNITY_CLOUD_PROJECT_ID"] = "vrshooter-test" };
            Environment.SetEnvironmentVariable("UNITY_CLOUD_PROJECT_ID", "vrshooter-test");
            try
            {
                using var host = new TestHost();
                host.Run("click MULTIPLAYER", "set NameField ALICE", "click HOST OVER WI-FI");
                string page = "";
                // Advances only this process (peer is null) until the relay heading and a line of
                // six capitals or digits, indented two spaces, appear.
                Until(() => (page = host.Screen()).Contains("FRIEND CODE - WORKS ON ANY NETWORK") && Regex.IsMatch(page, @"\n  [A-Z0-9]{6}\r?\n"), host, null, "a relay is booked");
                // Group 1 is that six-character code.
                string code = Regex.Match(page, @"\n  ([A-Z0-9]{6})\r?\n").Groups[1].Value;

                using var guest = new Peer(linked);
                // An unknown code must give the mismatch message on the guest's page.
                string said = guest.Run("click MULTIPLAYER", "set NameField BOB", "click JOIN A FRIEND", "set CodeField NOSUCH", "click CONNECT", "wait 0.5", "screen");
                Assert.Contains("That code does not match a game. Check for a mistyped character", said);
                // Join then waits for the guest's banner, and the host must count two players.
                Join(guest, host, code);
                Until(() => host.Screen().Contains("PLAYERS  2 / 4"), host, guest, "the host counts the relay guest");
            }
            finally
            {
                Environment.SetEnvironmentVariable("UNITY_CLOUD_PROJECT_ID", "");
            }
        }
    }
}
