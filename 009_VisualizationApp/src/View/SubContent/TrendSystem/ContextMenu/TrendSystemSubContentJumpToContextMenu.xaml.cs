using System.Windows.Controls;

namespace Visualization.App.View.SubContent.TrendSystem.ContextMenu
{
	/// <summary>
	/// Represents the jump-to context menu in sub content of the trend system.
	/// </summary>
	public partial class TrendSystemSubContentJumpToContextMenu : System.Windows.Controls.ContextMenu
	{
		#region Constructors

		/// <summary>
		/// Creates a new Instance.
		/// </summary>
		public TrendSystemSubContentJumpToContextMenu()
		{
			// Builds the menu declared in the XAML file, which declares no items, so a new menu
			// starts empty.
			InitializeComponent();
		}

		#endregion
	}
}
