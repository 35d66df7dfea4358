using System.Windows.Controls;

namespace Visualization.App.View.SubContent.Home
{
	/// <summary>
	/// Represents the main context menu in sub content of the home page.
	/// </summary>
	public partial class HomeSubContentMainContextMenu : System.Windows.Controls.ContextMenu
	{
		#region Constructors

		/// <summary>
		/// Creates a new Instance.
		/// </summary>
		public HomeSubContentMainContextMenu()
		{
			// Loads the XAML definition with the schema page items; they bind to the commands of the
			// menu's data context.
			InitializeComponent();
		}

		#endregion
	}
}
