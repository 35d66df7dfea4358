using Common.Email;
using Visualization.App.Model.Common.Localization;
using Visualization.App.ViewModel.Dialog.Mail;

namespace Visualization.App.ViewModel.Dialog.SystemConfiguration
{
    /// <summary>
    /// Asks by mail for the last system configuration file of a plant.
    /// </summary>
    internal class SystemConfigurationRequestDialogViewModel : MailSendDialogViewModel
    {
        public SystemConfigurationRequestDialogViewModel()
        {
            Recipients = OutlookMailer.REQUEST_LAST_CONFIGURATION_FILE_RECIPIENT;
            Subject = ViewLocalizationManager.Instance.TXT_SYSTEMCONFIG_REQUEST_HEADER;
        }

        public override string WindowTitle => ViewLocalizationManager.Instance.BTN_REQUEST_SYSTEM_CONFIG;
    }
}
