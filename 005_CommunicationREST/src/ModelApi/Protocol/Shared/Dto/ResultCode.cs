/*
 * Undefined is 0 in both enums, so an unset result reads as Undefined.
 */
namespace Communication.REST.ModelApi.Protocol.Shared.Dto
{
    enum ResultCode
    {
        Undefined,
        Success,
        Failure,
        NotReady
    }

    enum ResultType
    {
        Undefined,
        None,
        Info,
        Critical
    }
}
