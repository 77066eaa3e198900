/*
 * Carries a browser launch address and two flags, settable only inside this assembly.
 */
using System;

namespace Miravik.License
{
    public sealed class BrowserIdentityLaunch
    {
        public Uri Address { get; internal set; }
        public bool UsesHandoff { get; internal set; }

        public bool RequiresLogin { get; internal set; }
    }
}
