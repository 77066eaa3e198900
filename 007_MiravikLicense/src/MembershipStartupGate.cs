/*
 * Lets each product start its startup work at most once per user. TryBegin succeeds the first time
 * a product is seen for a positive user id, and a change of user clears the recorded products.
 */
namespace Miravik.License
{
    internal sealed class MembershipStartupGate
    {
        private readonly object gate = new object();
        private readonly System.Collections.Generic.HashSet<StorageKey> products =
            new System.Collections.Generic.HashSet<StorageKey>();
        private int userId;

        internal void Bind(int currentUserId)
        {
            lock (gate)
            {
                if (userId == currentUserId)
                {
                    return;
                }

                userId = currentUserId;
                products.Clear();
            }
        }

        internal bool TryBegin(StorageKey product, int currentUserId)
        {
            lock (gate)
            {
                // Bind takes the same lock again, which a Monitor allows for the owning thread.
                Bind(currentUserId);
                // Short-circuiting means a user id of zero or below is refused without recording
                // the product.
                return currentUserId > 0
                    && products.Add(product);
            }
        }
    }
}
