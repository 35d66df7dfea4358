/*
 * Kind of change an event reports: addition or removal.
 */
namespace Visualization.App.Model.SystemSchema.Events
{
    internal enum ChangeType { Added, Removed }
}
