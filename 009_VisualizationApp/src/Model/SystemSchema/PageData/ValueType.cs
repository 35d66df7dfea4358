/*
 * Kinds of item value; the schema file spells Boolean as Bool.
 */
namespace Visualization.App.Model.SystemSchema.PageData
{
    public enum ValueType
    {
        Unknown,
        Integer,
        Float,
        Boolean,
        Digital
    }
}
