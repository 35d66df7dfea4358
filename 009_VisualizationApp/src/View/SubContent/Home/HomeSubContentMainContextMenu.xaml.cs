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
			// Loads the XAML definition, which declares no items of its own.
			InitializeComponent();
		}

		#endregion
	}
}
