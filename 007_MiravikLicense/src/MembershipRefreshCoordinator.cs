/*
 * Merges concurrent refresh requests for the same user and product, so that at most one refresh
 * delegate call per pair runs at a time and later callers share the running task. A caller that
 * arrives while a call is in progress marks it pending, which makes the loop call the delegate
 * once more before the shared task completes. The flights dictionary is shared by all callers and
 * guarded by one lock object. An entry is removed when its loop returns or throws. MatchesSession
 * is a separate static check of captured session values against current ones.
 */
namespace Miravik.License
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;

    internal sealed class MembershipRefreshCoordinator
    {
        private readonly Func<StorageKey, int, Task<bool>> refresh;
        private readonly object gate = new object();
        private readonly Dictionary<string, Flight> flights =
            new Dictionary<string, Flight>();

        internal MembershipRefreshCoordinator(
            Func<StorageKey, int, Task<bool>> refresh)
        {
            this.refresh = refresh
                ?? throw new ArgumentNullException(nameof(refresh));
        }

        /// <summary>
        /// This is true only for a positive expected user id with an equal current id, a non-empty
        /// token equal under ordinal comparison, and an equal version. For example, user 5 with the
        /// same token but versions 3 and 4 gives false.
        /// </summary>
        internal static bool MatchesSession(
            int expectedUserId,
            string expectedToken,
            int currentUserId,
            string currentToken,
            long expectedVersion,
            long currentVersion)
        {
            return expectedUserId > 0
                && expectedUserId == currentUserId
                && !string.IsNullOrEmpty(expectedToken)
                && string.Equals(
                    expectedToken,
                    currentToken,
                    StringComparison.Ordinal)
                && expectedVersion == currentVersion;
        }

        internal Task<bool> RefreshAsync(
            StorageKey product, int userId)
        {
            // A user id of zero or below gets a completed false task, without calling the delegate
            // or touching the dictionary.
            if (userId <= 0)
            {
                return Task.FromResult(false);
            }

            // Both user id and product go into the key, so different users or different products
            // refresh independently.
            string key = userId + ":" + product;
            Flight flight;
            lock (gate)
            {
                if (flights.TryGetValue(key, out Flight active))
                {
                    // Setting Pending makes the running loop call the delegate again, so the
                    // shared result comes from a call that started after this request.
                    active.Pending = true;
                    return active.Task;
                }

                flight = new Flight();
                flights.Add(key, flight);
                // The body's first lock waits until this outer lock is released, so flight.Task is
                // always set before the entry can be removed.
                flight.Task = Task.Run(async () =>
                {
                    try
                    {
                        while (true)
                        {
                            bool result = await refresh(product, userId)
                                .ConfigureAwait(false);
                            lock (gate)
                            {
                                // Joiners set Pending under the same lock that is used to check
                                // and clear it. A request therefore either triggers another round
                                // or finds no entry and starts a new flight.
                                if (flight.Pending)
                                {
                                    flight.Pending = false;
                                    continue;
                                }

                                // Removing the entry before returning means any request after this
                                // point starts a fresh flight.
                                flights.Remove(key);
                                return result;
                            }
                        }
                    }
                    catch
                    {
                        // On an exception the entry is dropped so that later calls can retry, and
                        // every caller sharing the task observes the same exception.
                        lock (gate)
                        {
                            flights.Remove(key);
                        }
                        throw;
                    }
                });
                return flight.Task;
            }
        }

        /// <summary>
        /// Both fields are written only while gate is held.
        /// </summary>
        private sealed class Flight
        {
            internal bool Pending;
            internal Task<bool> Task;
        }
    }
}
