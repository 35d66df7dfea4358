/*
 * Item font sizes; names match the schema file's FontSize strings.
 */
namespace Visualization.App.Model.SystemSchema.PageData
{
    internal enum FontSize
    {
        Default,
        Small,
        ExtraSmall,
        Large,
        ExtraLarge
    }
}
