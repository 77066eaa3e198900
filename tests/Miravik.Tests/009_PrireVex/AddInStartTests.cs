using Xunit;

namespace Miravik.Tests.PrireVex
{
    /// <summary>PrireVex started as README says (the checks: <see cref="AddInStartChecks"/>).</summary>
    [Collection("Registry")]
    public class AddInStartTests : AddInStartChecks
    {
        public AddInStartTests() : base("009_PrireVex", "PrireVex", "btnAutoFormat", "一键排版")
        {
        }
    }
}
