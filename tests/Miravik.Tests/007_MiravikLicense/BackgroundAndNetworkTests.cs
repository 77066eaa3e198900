/*
 * Checks that the background token-refresh coordinator and the token-change notifier start and
 * stop promptly with nobody signed in, and never ask the AuthStandIn server for a token. It also
 * checks that the cross-process refresh lock is held by one process id at a time. The shared
 * fixture arrives through the MiravikLicense collection, whose tests never run in parallel, so
 * counting the server's logged lines before a step isolates the lines that step caused.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using Miravik.License;
using Miravik.Model;
using Xunit;

namespace Miravik.Tests.MiravikLicense
{
    [Collection("MiravikLicense")]
    public class BackgroundAndNetworkTests
    {
        private readonly AuthStandIn _server;

        public BackgroundAndNetworkTests(AuthStandIn server) => _server = server;

        [Fact]
        public async Task TokenRefreshAndChangeWatchers_StartAndStop_WhenSignedOut()
        {
            // before is the number of request lines already logged, so the final check looks only
            // at lines logged after it.
            int calls = 0, before = _server.Requests().Length;
            var clock = Stopwatch.StartNew();
            TokenRefreshCoordinator.Start(StorageKey.IxmeZo);
            IDisposable subscription = TokenChangedNotifier.Start(StorageKey.Miravik, () => calls++);
            Assert.NotNull(subscription);
            // The 1.5 s pause lets both background parts run; with no signed-in user the callback
            // must not fire, so calls stays 0.
            await Task.Delay(1500);

            subscription.Dispose();
            TokenRefreshCoordinator.ReleaseHost(StorageKey.IxmeZo);
            // The 15 s bound covers disposing the subscription and ReleaseHost together.
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(15), "stopping took " + clock.Elapsed);
            Assert.Equal(0, calls);
            Assert.False(UserSession.IsLoggedIn);
            Assert.DoesNotContain(_server.Requests().Skip(before), r => r.Contains("/connect/token"));
        }

        [Fact]
        public void RefreshLock_IsHeldByOneProcessAtATime()
        {
            int me = Process.GetCurrentProcess().Id;
            Assert.True(TokenRefreshLockManager.TryAcquireLock(me, "miravik"));
            try
            {
                // IsLocked(pid) reports the lock as held only for a pid other than the holder, so
                // me + 1 sees it locked and me does not; a second pid's TryAcquireLock fails while
                // it is held.
                Assert.True(TokenRefreshLockManager.IsLocked(me + 1));
                Assert.False(TokenRefreshLockManager.IsLocked(me));
                Assert.False(TokenRefreshLockManager.TryAcquireLock(me + 1, "word"));
            }
            finally
            {
                // Releasing in finally keeps a failed assertion from leaving the lock held for
                // later tests, and the parameterless IsLocked then reports it free.
                TokenRefreshLockManager.ReleaseLock(me);
            }
            Assert.False(TokenRefreshLockManager.IsLocked());
        }

    }
}
