/*
 * Expert is 1 here but 3 in ReadPermission, so map roles by name rather than by number.
 */
namespace Communication.REST.ModelApi.Data.v0_2_5.Generated
{
    enum UserRole
    {
        Customer,
        Expert,
        Service,
        Developer,
    }
}
