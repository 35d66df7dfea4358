/*
 * Tests how a response maps a StatusCode to its base ResponseState code and success flag. Also
 * checks that a request processed without an api client answers with its own response type instead
 * of throwing.
 */
using System;
using Communication.Common.Api.Requests;
using Communication.Common.Api.Requests.System;
using Communication.Common.Api.Requests.Values;
using Communication.Legacy.Ibn.Data;
using Xunit;
using static Communication.Common.Api.Requests.ResponseState;

namespace Visualization.Tests.CommunicationCommon
{
    public class RequestTests
    {
        /// <summary>
        /// Success gives code 0 and the only true flag in these cases. The other two statuses pass
        /// different codes to the base.
        /// </summary>
        [Theory]
        [InlineData(StatusCode.Success, 0, true)]
        [InlineData(StatusCode.Forbidden, 10, false)]
        [InlineData(StatusCode.ServiceUnavailable, 9, false)]
        public void ResponseStateHandsItsStatusToTheBaseCode(StatusCode status, int code, bool successful)
        {
            var response = new GetValuesResponse(status);

            Assert.Equal(code, response.State.Code);
            Assert.Equal(status, response.StatusCode);
            Assert.Equal(successful, response.WasSuccessful);
        }

        [Fact]
        public void AFailingRequestAnswersWithItsOwnResponseAndUnknownError()
        {
            // Without an api client Process throws; ProcessRequest turns that into a response.
            var response = new GetValuesRequest("temp.1").ProcessRequest();

            var typed = Assert.IsType<GetValuesResponse>(response);
            Assert.Equal(StatusCode.UnknownError, typed.StatusCode);
            Assert.False(typed.WasSuccessful);
        }

        [Fact]
        public void AFailingSystemConfigurationRequestAnswersWithItsOwnResponse()
        {
            // An empty entry list is enough, since only the response type of the failing set
            // request is checked.
            var configuration = new IbnConfiguration(Array.Empty<IbnFileMenuEntry>(), null);

            Assert.IsType<GetSystemConfigurationResponse>(new GetSystemConfigurationRequest().ProcessRequest());
            Assert.IsType<SetSystemConfigurationResponse>(new SetSystemConfigurationRequest(configuration, null).ProcessRequest());
        }
    }
}
