/*
 * A Grid that holds the given number of equally wide star columns; children pick their column
 * with Grid.Column.
 */
using System.Windows;
using System.Windows.Controls;

namespace Visualization.App.View.Controls
{
    internal class AutoColumnGrid : Grid
    {
        /// <summary>
        /// Defaults to zero, so the grid has no column definitions of its own until Columns is set.
        /// </summary>
        public static readonly DependencyProperty ColumnsProperty = DependencyProperty.Register(
            nameof(Columns),
            typeof(int),
            typeof(AutoColumnGrid),
            new FrameworkPropertyMetadata(0, OnColumnsChanged));

        public int Columns
        {
            get => (int)GetValue(ColumnsProperty);
            set => SetValue(ColumnsProperty, value);
        }

        private static void OnColumnsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var grid = (AutoColumnGrid)d;
            // Existing definitions are cleared first, so each change rebuilds the set rather than
            // adding to it, and definitions added elsewhere are lost too. Example: Columns 3 gives
            // three columns of a third of the width each; a negative value leaves none.
            grid.ColumnDefinitions.Clear();
            for (var i = 0; i < (int)e.NewValue; i++)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            }
        }
    }
}
