namespace Visualization.App.View.Controls
{
	using System;
	using System.Collections.Generic;
	using System.Runtime.InteropServices;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Input;
	using System.Windows.Media;

	using CDE.MVVM.Command;

	using Visualization.App.ViewModel.Dialog.Connections;

	/// <summary>
	/// Interaction logic for ConnectionsListBoxControl.xaml
	/// </summary>
	internal partial
		class ConnectionsListBoxControl
	{
		// ReSharper disable InconsistentNaming
		public static readonly DependencyProperty ConnectionsProperty = DependencyProperty.Register(
			"Connections", typeof( IList<ConnectionEntryViewModel> ), typeof( ConnectionsListBoxControl ), new FrameworkPropertyMetadata( default( PropertyChangedCallback ) ) );

		public static readonly DependencyProperty QuickConnectCommandProperty = DependencyProperty.Register(
			"QuickConnectCommand", typeof( IAsyncCommand<ConnectionEntryViewModel> ), typeof( ConnectionsListBoxControl ), new FrameworkPropertyMetadata( default( PropertyChangedCallback ) ) );

		/// <summary>
		/// Cached after the first successful lookup; stays 0 until then, and 0 means not yet known.
		/// </summary>
		private static int _DoubleClickTime;

		// ReSharper restore InconsistentNaming

		public
			ConnectionsListBoxControl()
		{
			this.InitializeComponent();
		}

		public
			IList<ConnectionEntryViewModel> Connections
		{
			get
			{
				return (IList<ConnectionEntryViewModel>)this.GetValue( ConnectionsProperty );
			}
			set
			{
				this.SetValue( ConnectionsProperty, value );
			}
		}

		public
			IAsyncCommand<ConnectionEntryViewModel> QuickConnectCommand
		{
			get
			{
				return (IAsyncCommand<ConnectionEntryViewModel>)this.GetValue( QuickConnectCommandProperty );
			}
			set
			{
				this.SetValue( QuickConnectCommandProperty, value );
			}
		}

		private
			void OnListBoxMouseDoubleClick( object sender, MouseButtonEventArgs e )
		{
			var quickConnectCommand = this.QuickConnectCommand;

			if ( quickConnectCommand == null )
				return;

			// Walks up the visual tree from the clicked element to find the item that was hit.
			// Reaching the ListBox first means the click was on blank area, not on an entry.
			var dObj = e.OriginalSource as DependencyObject;

			while ( dObj != null )
			{
				if ( dObj is ListBox )
					return; // ignore double clicks on the listbox blank area

				if ( dObj is ListBoxItem lbi )
				{
					// The command is started and not awaited, so the UI thread is not blocked
					// while connecting.
					if ( lbi.DataContext is ConnectionEntryViewModel connectionEntryViewModel )
						quickConnectCommand.ExecuteAsync( connectionEntryViewModel )
							.FireAndForgetSafeAsync();
					return;
				}

				// GetParent throws InvalidOperationException for elements that are not visuals,
				// such as text content elements; the walk then stops.
				try
				{
					dObj = VisualTreeHelper.GetParent( dObj );
				}
				catch ( InvalidOperationException )
				{
					dObj = null;
				}
			}
		}

		private void
			OnListBoxPreviewLeftMouseButtonDown( object sender, MouseButtonEventArgs e )
		{
			// this allows the second click on a selected item to de-select it after some delay

			var dObj = e.OriginalSource as DependencyObject;

			if ( dObj == null )
				return;

			ListBox parentListBox = null;
			ListBoxItem selectedListBoxItem = null;

			var keepScanning = true;

			while ( keepScanning )
			{
				if ( dObj == null )
					return; // just exit, we are done

				// Clicks that start on an icon button, such as the remove button, are left to that
				// button and never deselect anything.
				if ( dObj is IconButtonBase )
				{
					// it could be the X to remove an item from the list
					return; // just exit, we are done, because we originated on the remove button
				}

				if ( dObj is ListBox listBox )
				{
					parentListBox	= listBox;
					keepScanning	= false; // drop out as soon as possible
				}
				else if ( dObj is ListBoxItem listBoxItem )
				{
					if ( !listBoxItem.IsSelected )
					{
						// The time when an item is first clicked is kept in Tag; the next click on
						// the same item is measured against it.
						listBoxItem.Tag = DateTime.Now;
						return; // nothing to clear as we have just selected a new item
					}

					selectedListBoxItem = listBoxItem;

					// do not drop out because the ListBox may be before this and we are only here to check if it is already selected
				}

				// Keeps climbing until both a selected item and its ListBox are found. The loop
				// ends only when a ListBox is reached, a return is taken, or the tree runs out.
				if ( parentListBox == null || selectedListBoxItem == null )
				{
					try
					{
						dObj = VisualTreeHelper.GetParent( dObj );
					}
					catch ( InvalidOperationException )
					{
						dObj = null; // exit loop
					}
				}
			}

			// we only clear if there is only one item previously selected, otherwise we break multi-select

			if ( selectedListBoxItem == null )
				return; // no selected items

			// Deselecting is skipped when several items are selected, so a click does not break a
			// multi-selection.
			if ( parentListBox.SelectedItems.Count != 1 )
				return; // multi-select has more than one item selected

			// Ok this is confusing, we check if the second click on a single selected
			// item is greater than the Double Click Time, and if it is we assume it was
			// not a double click so we un-select it

			if ( _DoubleClickTime <= 0 )
			{
				try
				{
					// Reads the system double-click interval in milliseconds; if the call fails or
					// returns a value that is not positive, 500 ms is used.
					_DoubleClickTime = GetDoubleClickTime();
				}
				catch ( Exception ) { } // ignore

				if ( _DoubleClickTime <= 0 )
					_DoubleClickTime = 500; // default to 1/2 second
			}

			var selectedDateTime = selectedListBoxItem.Tag;

			if ( selectedDateTime is DateTime )
			{
				var lastDateTime = (DateTime)selectedDateTime;
				var clickTime = DateTime.Now.Subtract( lastDateTime ).TotalMilliseconds;

				// A second click arriving within the double-click interval is left to the
				// double-click handler. A later click deselects the item and marks the event
				// handled so the ListBox does not select it again.
				if ( clickTime >= _DoubleClickTime )
				{
					selectedListBoxItem.IsSelected = false; // un-select it since it did not execute as a double click
					selectedListBoxItem.Tag        = null;
					e.Handled                      = true;
				}
			}
		}

		[ DllImport( "user32.dll" ) ]
		public static extern int GetDoubleClickTime();
	}
}
