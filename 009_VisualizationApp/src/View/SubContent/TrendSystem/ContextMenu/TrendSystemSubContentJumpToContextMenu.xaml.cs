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
			// Builds the jump-to items declared in the XAML file; they bind to the commands of the
			// menu's data context.
			InitializeComponent();
		}

		#endregion
	}
}
