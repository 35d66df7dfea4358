using Communication.Common.Client;
using Xunit;

namespace Visualization.Tests.App
{
    /// <summary>
    /// The connect dialog shows a connect error only for a result that is one: not before the first
    /// attempt (Init), nor after success or cancel.
    /// </summary>
    public class ConnectResultTests
    {
        [Theory]
        [InlineData(ConnectResultCode.Init, false)]
        [InlineData(ConnectResultCode.Success, false)]
        [InlineData(ConnectResultCode.Cancelled, false)]
        [InlineData(ConnectResultCode.InvalidLoginCredentials, true)]
        [InlineData(ConnectResultCode.NotReachable, true)]
        public void OnlyFailedAttemptsAreErrors(ConnectResultCode code, bool isError)
        {
            Assert.Equal(isError, code.IsError());
        }
    }
}
