using Xunit;

namespace Miravik.Tests.BraneRen
{
    /// <summary>BraneRen (the PowerPoint add-in) started as README says (the checks: <see cref="AddInStartChecks"/>).</summary>
    [Collection("Registry")]
    public class AddInStartTests : AddInStartChecks
    {
        public AddInStartTests() : base("017_BraneRen", "BraneRen", "btnTextStyleLibrary", "文字样式库")
        {
        }
    }
}
