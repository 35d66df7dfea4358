/*
 * Set on a drop target ItemsControl through DragDropHelper.DropTargetHandler; it decides on and
 * performs drops and moves within the target.
 */
using System.Threading.Tasks;
using CDE.MVVM.Command;

namespace Visualization.App.View.Helper.DragDrop
{
    internal interface IDropTargetHandler
    {
        /// <summary>
        /// Receives the errors of the drop and move tasks.
        /// </summary>
        IErrorHandler ErrorHandler { get; }

        /// <summary>
        /// Whether the item may be dropped here.
        /// </summary>
        bool CanDrop(object draggedItem);

        /// <summary>
        /// Called before an item from another source is dropped here.
        /// </summary>
        void DropEnter();

        /// <summary>
        /// Called after a drop from another source, whether it succeeded or not.
        /// </summary>
        void DropExit();

        /// <summary>
        /// Inserts the item from another source at the index; false when it could not be added.
        /// </summary>
        Task<bool> OnDropAsync(object draggedItem, int insertionIndex);

        /// <summary>
        /// Moves an item of this target from one index to another; false when it could not be moved.
        /// </summary>
        Task<bool> OnMoveAsync(object draggedItem, int oldIndex, int newIndex);
    }
}
