using System.Windows.Controls;

namespace Visualization.App.View.SubContent.TrendSystem.ContextMenu
{
	/// <summary>
	/// Represents the main context menu in sub content of the trend system.
	/// </summary>
	public partial class TrendSystemSubContentMainContextMenu : System.Windows.Controls.ContextMenu
	{
		#region Constructors

		/// <summary>
		/// Creates a new Instance.
		/// </summary>
		public TrendSystemSubContentMainContextMenu()
		{
			// Loads the export, import and configuration items declared in the XAML file; they bind
			// to the commands of the menu's data context.
			InitializeComponent();
		}

		#endregion
	}
}
