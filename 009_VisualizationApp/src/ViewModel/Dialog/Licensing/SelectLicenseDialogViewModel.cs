/*
 * Backs the licence dialog. Message and MessageSeverity start from the constructor text as a
 * warning, and SelectLicenseFileCommand loads a chosen file through the licence handler, turning
 * the message into an error when the check fails. The handler is fetched from the IoC container on
 * each use rather than held, so IsDemoAvailable and AreAllFieldsValid ask it afresh on every read.
 * The dialog ends with OK from a valid file, from the demo mode, or from the base OkCommand once
 * CheckLicense reports Valid.
 */
using CDE.MVVM.Command;
using CDE.MVVM.Navigation;
using GalaSoft.MvvmLight.Ioc;
using Microsoft.Win32;
using Visualization.App.Model.Common.Licensing;
using Visualization.App.Model.Common.Localization;
using Visualization.App.ViewModel.Dialog.Generic;

namespace Visualization.App.ViewModel.Dialog.Licensing
{
    /// <summary>
    /// Asks for a software licence file, or the demo mode where it is available. The dialog ends with
    /// <see cref="DialogResult.OK"/> only once a valid licence is loaded; Cancel leaves the licence as it is.
    /// </summary>
    internal class SelectLicenseDialogViewModel : AbstractConfirmDialogViewModel
    {
        private IAsyncCommand _SelectLicenseFileCommand;
        private IAsyncCommand _UseDemoModeCommand;
        private string _BackingFieldMessage;
        /// <summary>
        /// Starts as Warning, so the constructor's message is shown as a warning until a failed
        /// load switches it to Error.
        /// </summary>
        private Severity _BackingFieldMessageSeverity = Severity.Warning;

        public SelectLicenseDialogViewModel(string message)
        {
            _BackingFieldMessage = message;
        }

        public override string WindowTitle => ViewLocalizationManager.Instance.TXT_PROGRAM_LICENSE;

        public string Message
        {
            get => _BackingFieldMessage;
            set
            {
                _BackingFieldMessage = value;
                RaisePropertyChanged();
            }
        }

        public Severity MessageSeverity
        {
            get => _BackingFieldMessageSeverity;
            set
            {
                _BackingFieldMessageSeverity = value;
                RaisePropertyChanged();
            }
        }

        public bool IsDemoAvailable => SimpleIoc.Default.GetInstance<ISoftwareLicenseHandler>().IsDemoAvailable();

        public override bool AreAllFieldsValid => SimpleIoc.Default.GetInstance<ISoftwareLicenseHandler>().CheckLicense() == LicenseResult.Valid;

        /// <summary>
        /// Loads the chosen licence file; a valid licence is saved and ends the dialog.
        /// </summary>
        public IAsyncCommand SelectLicenseFileCommand => _SelectLicenseFileCommand ??= new AsyncCommand(() =>
        {
            var dialog = new OpenFileDialog
            {
                Filter = ViewLocalizationManager.Instance.PATH_DIALOG_FILTER_LIC_FILES + " (.lic)|*.lic|" + ViewLocalizationManager.Instance.PATH_DIALOG_FILTER_ALL_FILES + " (*.*)|*.*"
            };

            // Anything but OK from the file picker, such as cancelling it, leaves the message and
            // the dialog as they are.
            if (dialog.ShowDialogCentered() != DialogResult.OK)
            {
                return;
            }

            var licenseHandler = SimpleIoc.Default.GetInstance<ISoftwareLicenseHandler>();
            licenseHandler.LoadLicense(dialog.FileName);
            // The file is loaded before it is checked, and it is saved into the system only after
            // the check returns Valid.
            LicenseResult result = licenseHandler.CheckLicense();
            if (result != LicenseResult.Valid)
            {
                MessageSeverity = Severity.Error;
                // Expired gets its own text; every other result that is not Valid is reported as
                // invalid content.
                Message = result == LicenseResult.Expired
                    ? ViewLocalizationManager.Instance.TXT_LOGIN_ERR_LICENSE_EXPIRED
                    : ViewLocalizationManager.Instance.TXT_LOGIN_ERR_LICENSE_INVALID_CONTENT;
                return;
            }

            licenseHandler.SaveLicenseInSystem();
            Completion?.TrySetResult(DialogResult.OK);
        }, this);

        /// <summary>
        /// Starts the demo mode, where the licence handler offers it.
        /// </summary>
        public IAsyncCommand UseDemoModeCommand => _UseDemoModeCommand ??= new AsyncCommand(() =>
        {
            // When UseDemoMode returns false, the dialog stays open and the message does not
            // change.
            if (SimpleIoc.Default.GetInstance<ISoftwareLicenseHandler>().UseDemoMode())
            {
                Completion?.TrySetResult(DialogResult.OK);
            }
        }, this);
    }
}
