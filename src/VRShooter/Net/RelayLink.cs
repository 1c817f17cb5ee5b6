using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Unity.Netcode.Transports.UTP;
using Unity.Networking.Transport.Relay;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Relay;
using Unity.Services.Relay.Models;
using UnityEngine;

namespace VRShooter.Net
{
    /// <summary>
    /// Internet co-op through Unity Relay.
    ///
    /// With Relay the host opens no port: both devices dial out to a relay server,
    /// which forwards the traffic between them. The host books an allocation and
    /// gets a join code; the other players join with that code.
    /// </summary>
    public sealed class RelayLink
    {
        /// <summary>
        /// Seconds of unscaled time each services call is given before the coroutine stops waiting.
        /// </summary>
        const float CallTimeout = 20f;

        public Status State { get; private set; }

        /// <summary>Six characters the second player types. Set once the host is through.</summary>
        public string JoinCode { get; private set; }

        /// <summary>What is happening, or what went wrong, in words a player can act on.</summary>
        public string Detail { get; private set; }

        /// <summary>
        /// Callers tell the outcome of a coroutine from this, since the coroutines return nothing.
        /// </summary>
        public enum Status { Idle, Working, Ready, Failed }

        /// <summary>
        /// Whether this install has been bound to a Unity project yet. Without that,
        /// Services calls fail, so this is asked first to say what to do.
        /// </summary>
        public static bool IsConfigured => !string.IsNullOrEmpty(Application.cloudProjectId);

        // DTLS preferred, plain UDP as the fallback.
        static readonly string[] ConnectionTypes = { "dtls", "udp" };

        /// <summary>
        /// Binds this install to the project's services. Safe to call repeatedly; the
        /// sign-in survives between calls for the life of the process.
        /// </summary>
        IEnumerator EnsureSignedIn()
        {
            if (!IsConfigured)
            {
                Fail(SetupInstructions);
                yield break;
            }

            // Initialization is started only from Uninitialized; a call that finds it Initializing
            // waits in the loop below.
            if (UnityServices.State == ServicesInitializationState.Uninitialized)
            {
                Task init;
                try { init = UnityServices.InitializeAsync(); }
                catch (System.Exception e) { Fail("Could not start Unity Services: " + e.Message); yield break; }
                yield return AwaitTask(init);
                if (init.IsFaulted || init.IsCanceled)
                {
                    string why = Explain(init.Exception);
                    // Setup advice is added only when the cause looks like a setup problem.
                    Fail(NeedsSetupAdvice(why) ? why + "  " + SetupInstructions : why);
                    yield break;
                }
            }

            // Covers another caller having started initialization first.
            while (UnityServices.State == ServicesInitializationState.Initializing)
                yield return null;

            var auth = AuthenticationService.Instance;
            if (auth == null) { Fail("Unity Authentication is unavailable."); yield break; }

            if (!auth.IsSignedIn)
            {
                Task signingIn;
                try { signingIn = auth.SignInAnonymouslyAsync(); }
                catch (System.Exception e) { Fail("Could not sign in: " + e.Message); yield break; }

                yield return AwaitTask(signingIn);
                // IsSignedIn is checked too, because a completed task alone does not prove the
                // sign-in took.
                if (signingIn.IsFaulted || signingIn.IsCanceled || !auth.IsSignedIn)
                {
                    Fail("Could not sign in to Unity Services. Check this device is online.");
                    yield break;
                }
            }
        }

        /// <summary>
        /// Opens a relay sized for the table the host is willing to run (up to four),
        /// configures the transport, and yields a code the rest of the table can use.
        /// </summary>
        public IEnumerator Host(UnityTransport transport, int maxPlayers)
        {
            State = Status.Working;
            JoinCode = string.Empty;
            Detail = "Booking a relay...";

            yield return EnsureSignedIn();
            if (State == Status.Failed) yield break;

            // Connections the host holds open - maxPlayers counts the host too.
            int seats = Mathf.Max(1, maxPlayers - 1);

            Allocation allocation;
            Task<Allocation> creating;
            try { creating = RelayService.Instance.CreateAllocationAsync(seats); }
            catch (System.Exception e) { Fail(Explain(e)); yield break; }

            yield return AwaitTask(creating);
            // IsCompleted is checked because AwaitTask returns on timeout with the task still
            // running; reading Result then would block.
            if (!creating.IsCompleted || creating.IsFaulted || creating.IsCanceled || creating.Result == null)
            {
                // On timeout the exception is null, so the message falls back to "The relay did
                // not answer."
                Fail(Explain(creating.Exception));
                yield break;
            }
            allocation = creating.Result;

            Task<string> coding;
            try { coding = RelayService.Instance.GetJoinCodeAsync(allocation.AllocationId); }
            catch (System.Exception e) { Fail(Explain(e)); yield break; }

            yield return AwaitTask(coding);
            if (!coding.IsCompleted || coding.IsFaulted || coding.IsCanceled || string.IsNullOrEmpty(coding.Result))
            {
                Fail(Explain(coding.Exception));
                yield break;
            }

            // Both sides pick from the same preference list, so host and joiner normally agree on
            // the protocol.
            string connection = PickConnectionType(allocation.ServerEndpoints);
            try
            {
                transport.SetRelayServerData(new RelayServerData(allocation, connection));
            }
            catch (System.Exception e) { Fail("Could not configure the relay: " + e.Message); yield break; }

            // Upper-cased to match Join, which upper-cases whatever the player typed.
            JoinCode = coding.Result.ToUpperInvariant();
            State = Status.Ready;
            Detail = "Anyone can join with this code - no port forwarding, no VPN, works on mobile data.";
        }

        /// <summary>
        /// Resolves a join code and configures the transport. Follow with
        /// StartClient; any failure here has already been reported through State.
        /// </summary>
        public IEnumerator Join(UnityTransport transport, string joinCode)
        {
            State = Status.Working;
            Detail = "Finding that game...";

            yield return EnsureSignedIn();
            if (State == Status.Failed) yield break;

            JoinAllocation allocation;
            Task<JoinAllocation> joining;
            // The code is trimmed and upper-cased, so stray spaces or lower case typed by the
            // player still match.
            try { joining = RelayService.Instance.JoinAllocationAsync(joinCode.Trim().ToUpperInvariant()); }
            catch (System.Exception e) { Fail(Explain(e)); yield break; }

            yield return AwaitTask(joining);
            if (!joining.IsCompleted || joining.IsFaulted || joining.IsCanceled || joining.Result == null)
            {
                Fail(Explain(joining.Exception));
                yield break;
            }
            allocation = joining.Result;

            string connection = PickConnectionType(allocation.ServerEndpoints);
            try
            {
                transport.SetRelayServerData(new RelayServerData(allocation, connection));
            }
            catch (System.Exception e) { Fail("Could not configure the relay: " + e.Message); yield break; }

            State = Status.Ready;
            Detail = "Connected to the relay.";
        }

        public void Reset()
        {
            State = Status.Idle;
            JoinCode = string.Empty;
            Detail = string.Empty;
        }

        static string PickConnectionType(List<RelayServerEndpoint> endpoints)
        {
            if (endpoints != null)
            {
                // The preference order comes first, so dtls wins whenever the relay offers both
                // protocols.
                foreach (var want in ConnectionTypes)
                    foreach (var e in endpoints)
                        if (e != null && string.Equals(e.ConnectionType, want,
                                System.StringComparison.OrdinalIgnoreCase))
                            return e.ConnectionType;
            }
            // With no matching endpoint this falls back to dtls rather than failing.
            return ConnectionTypes[0];
        }

        // Polls a task from a coroutine, giving up after CallTimeout seconds.
        static IEnumerator AwaitTask(Task task)
        {
            float waited = 0f;
            // A null task ends the wait at once; the caller then checks the task state itself.
            while (task != null && !task.IsCompleted && waited < CallTimeout)
            {
                waited += Time.unscaledDeltaTime;
                yield return null;
            }
        }

        // True when the reason looks like a problem with the project setup, false
        // when it describes running outside play mode or having no network.
        static bool NeedsSetupAdvice(string message)
        {
            // An empty reason gives no clue, so setup advice is shown by default.
            if (string.IsNullOrEmpty(message)) return true;
            string m = message.ToLowerInvariant();

            if (m.Contains("edit mode")) return false;   // the SDK's own answer to running outside play
            if (m.Contains("online") || m.Contains("network")) return false;   // the relay itself is unreachable

            return true;
        }

        void Fail(string message)
        {
            State = Status.Failed;
            Detail = message;
            Debug.LogWarning("[RelayLink] " + message);
        }

        // Distinguishes the few responses worth acting on - a code that no longer
        // exists is not the same problem as no connectivity.
        static string Explain(System.Exception e)
        {
            // Async services calls report through AggregateException, so the inner
            // exception carries the message that matters.
            if (e is System.AggregateException ae && ae.InnerException != null) e = ae.InnerException;
            string raw = e != null ? e.Message : "";
            string m = raw.ToLowerInvariant();

            // These checks run in order, so a message containing both "invalid" and "network" is
            // reported as a bad code.
            if (m.Contains("not found") || m.Contains("invalid") || m.Contains("join code"))
                return "That code does not match a game. Check for a mistyped character, and that the host is still on the lobby screen.";
            if (m.Contains("unauthor") || m.Contains("forbidden") || m.Contains("project"))
                return SetupInstructions;
            if (m.Contains("network") || m.Contains("timeout") || m.Contains("connection"))
                return "Could not reach the relay. Check this device is online.";
            return string.IsNullOrEmpty(raw) ? "The relay did not answer." : raw;
        }

        public const string SetupInstructions =
            "Relay is not set up yet. In Unity: Edit > Project Settings > Services, " +
            "link a free Unity project, then enable Relay in the Unity Cloud dashboard.";
    }
}
