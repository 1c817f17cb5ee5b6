// Stand-in of Unity Authentication (Unity.Services.Authentication): anonymous sign-in succeeds locally when the
// project is linked (Application.cloudProjectId set); nothing is contacted.
using System;
using System.Threading.Tasks;
using UnityEngine;

namespace Unity.Services.Authentication
{
    public interface IAuthenticationService
    {
        bool IsSignedIn { get; }
        Task SignInAnonymouslyAsync();
    }

    public static class AuthenticationService
    {
        static readonly LocalAuthentication s_Instance = new LocalAuthentication();

        public static IAuthenticationService Instance => s_Instance;

        sealed class LocalAuthentication : IAuthenticationService
        {
            public bool IsSignedIn { get; private set; }

            /// <summary>
            /// Unlike Unity Authentication, this skips the check that Unity Services were
            /// initialized, and it fails with InvalidOperationException rather than
            /// AuthenticationException.
            /// </summary>
            public Task SignInAnonymouslyAsync()
            {
                if (string.IsNullOrEmpty(Application.cloudProjectId))
                    return Task.FromException(new InvalidOperationException("Unauthorized: this project is not linked to a Unity Cloud project."));
                IsSignedIn = true;
                return Task.CompletedTask;
            }
        }
    }
}
