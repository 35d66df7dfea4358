/*
 * Builds the view model for a message dialog that shows a severity, a description, optional
 * details, optional exception information and a chosen set of buttons, along with a fluent builder
 * that assembles its settings. Callers start from an empty builder or one of the static presets
 * (unhandled exception, error, warning, info), adjust fields with chained setters and call Build
 * to get the view model. Each button command marks the dialog dismissed and asks an overridable
 * hook whether to proceed. If the hook agrees, it sets the dialog result on Completion; if it
 * declines, the dismissed flag is reset. Bindable properties raise change notifications only when
 * the new value differs from the stored one.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using CDE.MVVM.Command;
using Visualization.App.Model.Common.Exceptions;
using Visualization.App.Model.Common.Localization;
using Visualization.App.View.Dialog;

namespace Visualization.App.ViewModel.Dialog.Generic {
	internal class GenericDialogViewModel : AbstractDialogViewModel {

		/// <summary>
		/// A non-null failureCause is reduced to three strings: its type name, its message and the
		/// details produced by ExceptionsUtil. Without one, FailureCause stays null, which is the
		/// signal CopyStackTraceToClipboardCommand checks.
		/// </summary>
		public GenericDialogViewModel(string windowTitle, Severity messageSeverity, string description, MessageBoxButton displayButtons, string details = "", Exception failureCause = null, bool doDarkenBackground = true, bool allowMinimize = false) {
			WindowTitle = windowTitle;
			MessageSeverity = messageSeverity;
			Description = description;
			Details = details;
			DisplayButtons = displayButtons;
			DoDarkenBackground = doDarkenBackground;
			AllowMinimize = allowMinimize;
			if (failureCause != null)
			{
				FailureCause = failureCause.GetType().Name;
				FailureCauseMessage = failureCause.Message;
				FailureCauseDetails = ExceptionsUtil.GetExceptionDetails(failureCause);
			}
			else
			{
				FailureCause = null;
				FailureCauseDetails = String.Empty;
				FailureCauseMessage = String.Empty;
			}
		}

		/// <summary>
		/// Takes exception information that is already flattened into strings and fixes severity to
		/// Exception with only an OK button. Details and AllowMinimize are not assigned here, so
		/// Details stays null.
		/// </summary>
		public GenericDialogViewModel(string windowTitle, string description, string exceptionName, string exceptionMessage, string exceptionDetails) {
			WindowTitle = windowTitle;
			Description = description;
			MessageSeverity = Severity.Exception;
			DisplayButtons = MessageBoxButton.OK;
			DoDarkenBackground = true;
			FailureCause = exceptionName;
			FailureCauseMessage = exceptionMessage;
			FailureCauseDetails = exceptionDetails;
		}

		public static GenericDialogViewModelBuilder Builder() {
			return new GenericDialogViewModelBuilder();
		}

		public static GenericDialogViewModelBuilder FromUnhandledException(Exception e) {
			return GenericDialogViewModelBuilder.FromUnhandledException(e);
		}

		public static GenericDialogViewModelBuilder FromError(string title, string description) {
			return GenericDialogViewModelBuilder.FromError(title, description);
		}

		public static GenericDialogViewModelBuilder FromWarning(string title, string description) {
			return GenericDialogViewModelBuilder.FromWarning(title, description);
		}

		public static GenericDialogViewModelBuilder FromInfo(string title, string description) {
			return GenericDialogViewModelBuilder.FromInfo(title, description);
		}

		/// <summary>
		/// Logs the title with the severity appended; a title "Save failed" with Severity.Error
		/// logs "Save failed (Error)".
		/// </summary>
		public override Task OnResumeAsync() {
			LogOnResume(WindowTitle + $" ({MessageSeverity})");
			return Task.CompletedTask;
		}

		public override Task OnSuspendAsync() {
			LogOnSuspend(WindowTitle + $" ({MessageSeverity})");
			return Task.CompletedTask;
		}

		public override string WindowTitle { get; }

		/// <summary>
		/// Every setter below returns early on an equal value, so bindings are notified only on a
		/// real change.
		/// </summary>
		private Severity _MessageSeverity;
		public Severity MessageSeverity {
			get => _MessageSeverity;
			set {
				if (_MessageSeverity == value) return;
				_MessageSeverity = value;
				RaisePropertyChanged();
			}
		}
		
		private string _Description;
		public string Description {
			get => _Description;
			set {
				if (_Description == value) return;
				_Description = value;
				RaisePropertyChanged();
			}
		}
		
		private string _Details;
		public string Details {
			get => _Details;
			set {
				if (_Details == value) return;
				_Details = value;
				RaisePropertyChanged();
			}
		}
		
		/// <summary>
		/// Set only in the constructors; a null FailureCause means the dialog carries no exception.
		/// </summary>
		public string FailureCause { get; }
		public string FailureCauseMessage { get; }
		public string FailureCauseDetails { get; }

		public MessageBoxButton DisplayButtons { get; }

		/// <summary>
		/// The enable flags all start true, so each displayed button is usable until a caller turns
		/// it off.
		/// </summary>
		private bool _IsOkOrYesButtonEnabled = true;
		public bool IsOkOrYesButtonEnabled {
			get => _IsOkOrYesButtonEnabled;
			set {
				if (_IsOkOrYesButtonEnabled == value) return;
				_IsOkOrYesButtonEnabled = value;
				RaisePropertyChanged();
			}
		}
		private bool _IsCancelButtonEnabled = true;
		public bool IsCancelButtonEnabled {
			get => _IsCancelButtonEnabled;
			set {
				if (_IsCancelButtonEnabled == value) return;
				_IsCancelButtonEnabled = value;
				RaisePropertyChanged();
			}
		}
		private bool _IsNoButtonEnabled = true;
		public bool IsNoButtonEnabled {
			get => _IsNoButtonEnabled;
			set {
				if (_IsNoButtonEnabled == value) return;
				_IsNoButtonEnabled = value;
				RaisePropertyChanged();
			}
		}
		
		/// <summary>
		/// Captions are read from the localization manager when the view model is created; OK uses
		/// BTN_OK while Yes and No use TXT_ keys.
		/// </summary>
		private string _OkButtonText = ViewLocalizationManager.Instance.BTN_OK;
		public string OkButtonText {
			get => _OkButtonText;
			set {
				if (_OkButtonText == value) return;
				_OkButtonText = value;
				RaisePropertyChanged();
			}
		}
		
		private string _YesButtonText = ViewLocalizationManager.Instance.TXT_YES;
		public string YesButtonText {
			get => _YesButtonText;
			set {
				if (_YesButtonText == value) return;
				_YesButtonText = value;
				RaisePropertyChanged();
			}
		}
		
		private string _NoButtonText = ViewLocalizationManager.Instance.TXT_NO;
		public string NoButtonText {
			get => _NoButtonText;
			set {
				if (_NoButtonText == value) return;
				_NoButtonText = value;
				RaisePropertyChanged();
			}
		}

		/// <summary>
		/// Only the button commands change this, through the private setter.
		/// </summary>
		private bool _IsDismissed;
		public bool IsDismissed {
			get => _IsDismissed;
			private set {
				if (value == _IsDismissed) return;
				_IsDismissed = value;
				RaisePropertyChanged();
			}
		}

		private IAsyncCommand _OkOrYesCommand;
		/// <summary>
		/// Created on first access and cached. IsDismissed is raised before the hook runs; if
		/// OnOkOrYesPressed returns false, the flag is restored and Completion is left unset, so no
		/// result is delivered.
		/// </summary>
		public IAsyncCommand OkOrYesCommand => _OkOrYesCommand ?? (_OkOrYesCommand = new AsyncCommand(() => {
			IsDismissed = true; 
			if (!OnOkOrYesPressed()) {
				IsDismissed = false;
				return;
			}
			Completion.SetResult(CDE.MVVM.Navigation.DialogResult.OkOrYes);
		}, this));

		private IAsyncCommand _NoCommand;
		/// <summary>
		/// Same flow as OkOrYesCommand, gated by OnNoPressed and delivering DialogResult.No.
		/// </summary>
		public IAsyncCommand NoCommand => _NoCommand ?? (_NoCommand = new AsyncCommand(() => {
			IsDismissed = true;
			if (!OnNoPressed()) {
				IsDismissed = false;
				return;
			}
			Completion.SetResult(CDE.MVVM.Navigation.DialogResult.No);
		}, this));

		private IAsyncCommand _CancelCommand;
		/// <summary>
		/// Same flow again, gated by OnCancelPressed and delivering DialogResult.Cancel.
		/// </summary>
		public IAsyncCommand CancelCommand => _CancelCommand ?? (_CancelCommand = new AsyncCommand(() => {
			IsDismissed = true;
			if (!OnCancelPressed()) {
				IsDismissed = false;
				return;
			}
			Completion.SetResult(CDE.MVVM.Navigation.DialogResult.Cancel);
		}, this));

		private IAsyncCommand _CopyStackTraceToClipboardCommand;
		/// <summary>
		/// Copies FailureCauseDetails rather than the message. With no exception it only logs a
		/// warning and leaves the clipboard untouched.
		/// </summary>
		public IAsyncCommand CopyStackTraceToClipboardCommand => _CopyStackTraceToClipboardCommand ?? (_CopyStackTraceToClipboardCommand = new AsyncCommand(() => {
			if(FailureCause == null) {
				Logger.Warn("Tried to copy stacktrace of a null exception.");
				return;
			}

			Clipboard.SetText(FailureCauseDetails);
		}, this));

		/// <summary>
		/// Each hook returns true by default, so any button ends the dialog; an override returning
		/// false keeps it open.
		/// </summary>
		protected virtual bool OnCancelPressed() { return true; }
		protected virtual bool OnOkOrYesPressed() { return true; }
		protected virtual bool OnNoPressed() { return true; }
	}

	/// <summary>
	/// Defaults are empty strings, a darkened background and no minimizing. Severity and buttons
	/// stay at their enum defaults unless they are set.
	/// </summary>
	internal class GenericDialogViewModelBuilder {
		private string _Description = string.Empty;
		private string _Details = string.Empty;
		private bool _DoDarkenBackground = true;
		private Severity _MessageSeverity;
		private Exception _FailureCause;
		private MessageBoxButton _DisplayButtons;
		private string _WindowTitle = string.Empty;
		private bool _AllowMinimize = false;

		/// <summary>
		/// Uses localized title and description texts, Exception severity and an OK button only,
		/// keeping the exception for Build to flatten.
		/// </summary>
		public static GenericDialogViewModelBuilder FromUnhandledException(Exception e) {
			return new GenericDialogViewModelBuilder()
				.SetSeverity(Severity.Exception)
				.SetException(e)
				.SetTitle(ViewLocalizationManager.Instance.TXT_DIAG_UNHANDLED_TITLE)
				.SetDescription(ViewLocalizationManager.Instance.TXT_DIAG_UNHANDLED_DESC)
				.SetDoDarkenBackground(true)
				.SetDisplayButtons(MessageBoxButton.OK);
		}

		/// <summary>
		/// The three text presets differ only in severity; none of them sets details or an
		/// exception.
		/// </summary>
		public static GenericDialogViewModelBuilder FromError(string title, string description) {
			return new GenericDialogViewModelBuilder()
				.SetSeverity(Severity.Error)
				.SetTitle(title)
				.SetDescription(description)
				.SetDoDarkenBackground(true)
				.SetDisplayButtons(MessageBoxButton.OK);
		}

		public static GenericDialogViewModelBuilder FromWarning(string title, string description) {
			return new GenericDialogViewModelBuilder()
				.SetSeverity(Severity.Warning)
				.SetTitle(title)
				.SetDescription(description)
				.SetDoDarkenBackground(true)
				.SetDisplayButtons(MessageBoxButton.OK);
		}

		public static GenericDialogViewModelBuilder FromInfo(string title, string description) {
			return new GenericDialogViewModelBuilder()
				.SetSeverity(Severity.Info)
				.SetTitle(title)
				.SetDescription(description)
				.SetDoDarkenBackground(true)
				.SetDisplayButtons(MessageBoxButton.OK);
		}


		public GenericDialogViewModelBuilder SetTitle(string title) {
			this._WindowTitle = title;
			return this;
		}

		public GenericDialogViewModelBuilder SetSeverity(Severity severity) {
			this._MessageSeverity = severity;
			return this;
		}

		public GenericDialogViewModelBuilder SetDescription(string description) {
			this._Description = description;
			return this;
		}

		public GenericDialogViewModelBuilder SetDetails(string details) {
			this._Details = details;
			return this;
		}

		public GenericDialogViewModelBuilder SetException(Exception cause) {
			this._FailureCause = cause;
			return this;
		}

		public GenericDialogViewModelBuilder SetDisplayButtons(MessageBoxButton buttons) {
			this._DisplayButtons = buttons;
			return this;
		}

		public GenericDialogViewModelBuilder SetDoDarkenBackground(bool doDarkenBackground) {
			this._DoDarkenBackground = doDarkenBackground;
			return this;
		}

		public GenericDialogViewModelBuilder SetAllowMinimize(bool allowMinimize) {
			_AllowMinimize = allowMinimize;
			return this;
		}

		/// <summary>
		/// A null, empty or whitespace title is replaced by the localized fallback, so SetTitle("
		/// ") still yields a titled dialog. Each call builds a new view model from the builder's
		/// current fields.
		/// </summary>
		public GenericDialogViewModel Build() {
			return new GenericDialogViewModel(
				(string.IsNullOrWhiteSpace(_WindowTitle) ? ViewLocalizationManager.Instance.TXT_DIAG_FALLBACK_TITLE : _WindowTitle),
				_MessageSeverity,
				_Description,
				_DisplayButtons,
				_Details,
				_FailureCause,
				_DoDarkenBackground,
				_AllowMinimize
			);
		}
	}
}
