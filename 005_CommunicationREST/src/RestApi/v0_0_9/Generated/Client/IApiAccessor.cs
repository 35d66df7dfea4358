namespace Communication.REST.RestApi.v0_0_9.Generated.Client
{
    /// <summary>
    /// Common members of the generated API classes.
    /// </summary>
    internal interface IApiAccessor
    {
        IReadableConfiguration Configuration { get; set; }

        string GetBasePath();

        ExceptionFactory ExceptionFactory { get; set; }
    }
}
