/*
 * Permission levels with gaps between them: odd values 1 to 9, Everyone at 0, None apart at
 * int.MaxValue.
 */
namespace Communication.Common.Api.Requests
{
    public enum Permission
    {
        Everyone = 0,
        Customer = 1,
        Expert = 3,
        Service = 5,
        Developer = 7,
        Nobody = 9,

        None = int.MaxValue
    }
}
