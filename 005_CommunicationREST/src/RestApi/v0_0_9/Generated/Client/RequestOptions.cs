namespace Communication.REST.RestApi.v0_0_9.Generated.Client
{
    /// <summary>
    /// Headers, query parameters and body of one request.
    /// </summary>
    internal class RequestOptions
    {
        public Multimap<string, string> HeaderParameters { get; } = new Multimap<string, string>();

        public Multimap<string, string> QueryParameters { get; } = new Multimap<string, string>();

        /// <summary>
        /// The body, sent as JSON; null sends none.
        /// </summary>
        public object Data { get; set; }
    }
}
