/*
 * Response carrying the boiler software version and the installed display software versions. The
 * success constructor stores both as passed. The error constructor fills in
 * Data.Version.ZeroVersion and an empty list, so the list is never null after a failure.
 */
using System.Collections.Generic;

using Communication.Common.Data;

namespace Communication.Common.Api.Requests.System
{
    /// <summary>
    /// A response for <see cref="GetVersionsRequest"/>
    /// </summary>
    public sealed class GetVersionsResponse : AbstractResponse
    {
        /// <summary>
        /// Gets the version of the software which is running on the boiler
        /// </summary>
        public Data.Version BoilerSoftwareVersion { get; }

        /// <summary>
        /// Gets the versions of the display software which are installed on the boiler
        /// </summary>
        public IReadOnlyCollection<Data.Version> DisplaySoftwareVersions { get; }

        /// <summary>
        /// Creates a new instance of <see cref="GetVersionsResponse"/>
        /// </summary>
        /// <param name="boilerSoftwareVersion">The version of the software which is running on the boiler</param>
        /// <param name="displaySoftwareVersions">The versions of the display software which are'nstalled on the boiler</param>
        public GetVersionsResponse(Data.Version boilerSoftwareVersion, IReadOnlyCollection<Data.Version> displaySoftwareVersions) : base()
        {
            // No null checks; the success path relies on the caller for both arguments.
            BoilerSoftwareVersion = boilerSoftwareVersion;
            DisplaySoftwareVersions = displaySoftwareVersions;
        }

        /// <summary>
        /// Creates a new instance of <see cref="GetVersionsResponse"/> to represent an error
        /// </summary>
        /// <param name="responseCode">the code of the error</param>
        public GetVersionsResponse(ResponseState.StatusCode responseCode) : base(responseCode)
        {
            // After a failure the version is Data.Version.ZeroVersion; check the status before
            // treating it as the boiler's version.
            BoilerSoftwareVersion = Data.Version.ZeroVersion;
            // An empty list with capacity 0, so enumerating it after a failure yields nothing.
            DisplaySoftwareVersions = new List<Data.Version>(0);
        }
    }
}
