namespace Communication.REST.ModelApi.Protocol.v0_0_1.Messages.Def
{
    /// <summary>
    /// Addresses one property (member) of one model (parent); two accessors with the same ids are
    /// equal.
    /// </summary>
    internal readonly record struct Accessor(string ParentId, string MemberName);

    /// <summary>
    /// A value for the property an accessor addresses.
    /// </summary>
    internal sealed record Property(Accessor Accessor, object Value);
}
