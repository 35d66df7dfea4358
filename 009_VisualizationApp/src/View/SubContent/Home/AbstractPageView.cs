using System.Windows.Controls;

namespace Visualization.App.View.SubContent.Home
{
	/// <summary>
	/// A base class for all main page views.
	/// </summary>
	public abstract class AbstractPageView : System.Windows.Controls.UserControl
	{
		#region Properties

		/// <summary>
		/// Gets or sets the name of the database schema that is in use by the page view.
		/// </summary>
		public string SchemaName { get; set; }

		#endregion


		#region Constructors

		/// <summary>
		/// Creates a new instance.
		/// </summary>
		protected AbstractPageView()
			: base()
		{

		}

		#endregion
	}
}
