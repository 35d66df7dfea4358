/*
 * Builds an HTML mail that reports a list of error entries and sends it through the shared Mailer
 * using the configured SMTP settings. SendErrorDetectionMailAsync loads an embedded HTML template
 * and looks up each visible text in the resource manager under the UI culture. It then renders the
 * entries as a table and replaces four bracketed markers in the template. Row colour and the
 * localized type and state names come from helpers keyed on the entry's enum values. The only
 * state is the three dependencies passed to the constructor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Resources;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Common;
using Common.Email;
using Common.Settings;
using Common.Util;

namespace Visualization.App.Model.Diagnosis.Errors.Service
{
    public class ErrorLogsMailer
    {
        // Keys for the different components
        private const String TEMPLATE_KEY_EMAIL_SUBJECT = "[EMAIL_SUBJECT]";
        /// <summary>
        /// These markers are searched for in the embedded template, and every occurrence is
        /// replaced with the matching text built in SendErrorDetectionMailAsync.
        /// </summary>
        private const String TEMPLATE_KEY_EMAIL_INTRO = "[EMAIL_INTRO]";
        private const String TEMPLATE_KEY_EMAIL_OUTRO = "[EMAIL_OUTRO]";
        private const String TEMPLATE_KEY_DATA_TABLE = "[DATA_TABLE]";

        // Keys for translations
        private const String RES_KEY_EMAIL_SUBJECT = "EMAIL_SUBJECT";
        private const String RES_KEY_EMAIL_INTRO = "EMAIL_INTRO";
        private const String RES_KEY_EMAIL_OUTRO = "EMAIL_OUTRO";
        private const String RES_KEY_ERROR_ENTRY_CODE = "ERRORENTRY_CODE";
        private const String RES_KEY_ERROR_ENTRY_TIMESTAMP = "ERRORENTRY_TIMESTAMP";
        private const String RES_KEY_ERROR_ENTRY_TYPE = "ERRORENTRY_TYPE";
        private const String RES_KEY_ERROR_ENTRY_STATE = "ERRORENTRY_STATE";
        private const String RES_KEY_ERROR_ENTRY_SCOPE = "ERRORENTRY_SCOPE";
        private const String RES_KEY_ERROR_ENTRY_MESSAGE = "ERRORENTRY_MESSAGE";
        /// <summary>
        /// Each prefix is joined with the upper-cased enum member name to form a resource key, so
        /// ErrorEntryType.Warning is looked up as ERRORENTRYTYPE_WARNING.
        /// </summary>
        private const String RES_KEY_ERROR_ENTRY_TYPE_PREFIX = "ERRORENTRYTYPE_";
        private const String RES_KEY_ERROR_ENTRY_STATE_PREFIX = "ERRORENTRYSTATE_";

        // Hex colors
        private const String HEX_COLOR_VALUE_ALERT = "#ff6961"; // see https://www.rapidtables.com/web/color/pastel-color.html
        private const String HEX_COLOR_VALUE_ERROR = "#ffb447"; // see https://www.rapidtables.com/web/color/pastel-color.html
        private const String HEX_COLOR_VALUE_WARNING = "#fffd96"; // see https://www.rapidtables.com/web/color/pastel-color.html
        private const String HEX_COLOR_VALUE_INFO = "#ffffff";

        /// <summary>
        /// The dependencies are kept as passed, and their properties are read again on every send.
        /// </summary>
        private readonly ResourceManager _ResourceManager;
        private readonly IMailerSettings _MailerSettings;
        private readonly ICultureSettings _CultureSettings;

        public ErrorLogsMailer(IMailerSettings mailerSettings, ICultureSettings cultureSettings, ResourceManager resourceManager)
        {
            _MailerSettings = mailerSettings;
            _CultureSettings = cultureSettings;
            _ResourceManager = resourceManager;
        }

        /// <summary>
        /// This is not an async method, so the template load, resource lookups and table building
        /// run on the caller's thread. A failure there throws directly instead of faulting the
        /// returned task, and only the sending itself is the returned task. A null data list yields
        /// a table with only the header row.
        /// </summary>
        public Task SendErrorDetectionMailAsync(IList<ErrorEntry> data, CancellationToken token)
        {
            // Load template and replace markers...
            var template = GetTemplate();

            var subject = _ResourceManager.GetString(RES_KEY_EMAIL_SUBJECT, _CultureSettings.UiCulture);
            var intro = _ResourceManager.GetString(RES_KEY_EMAIL_INTRO, _CultureSettings.UiCulture);
            var outro = _ResourceManager.GetString(RES_KEY_EMAIL_OUTRO, _CultureSettings.UiCulture);
            var header1 = _ResourceManager.GetString(RES_KEY_ERROR_ENTRY_CODE, _CultureSettings.UiCulture);
            var header2 = _ResourceManager.GetString(RES_KEY_ERROR_ENTRY_TIMESTAMP, _CultureSettings.UiCulture);
            var header3 = _ResourceManager.GetString(RES_KEY_ERROR_ENTRY_TYPE, _CultureSettings.UiCulture);
            var header4 = _ResourceManager.GetString(RES_KEY_ERROR_ENTRY_STATE, _CultureSettings.UiCulture);
            var header5 = _ResourceManager.GetString(RES_KEY_ERROR_ENTRY_SCOPE, _CultureSettings.UiCulture);
            var header6 = _ResourceManager.GetString(RES_KEY_ERROR_ENTRY_MESSAGE, _CultureSettings.UiCulture);

            // The table opens with one header row of six localized column titles. Each entry then
            // adds a one-pixel spacer row spanning all six columns, followed by its data row.
            var tbl = "<table align=\"center\" border=\"0\" cellpadding=\"0\" cellspacing=\"0\">";
            tbl += "<tr bgcolor=\"#d0d6da\"><th align=\"left\" style=\"padding:2px;\">" + header1 + "</th><th align=\"left\" style=\"padding:2px;\">" + header2 + "</th><th align=\"left\" style=\"padding:2px;\">" + header3 + "</th><th align=\"left\" style=\"padding:2px;\">" + header4 + "</th><th align=\"left\" style=\"padding:2px;\">" + header5 + "</th><th align=\"left\" style=\"padding:2px;\">" + header6 + "</th></tr>";
            if (data != null)
            {
                foreach (var entry in data)
                {
                    // The helper returns the attribute with a leading space so it can follow "<tr"
                    // directly. A Warning entry opens its row as <tr bgcolor="#fffd96">, and an
                    // unlisted type leaves a bare <tr>.
                    var bgColor = GetBgColorForErrorType(entry.Type);
                    tbl += "<tr><td colspan=\"6\" height=\"1\"></td></tr>";
                    // The message is HTML-encoded before insertion. Timestamps are
                    // shown in this machine's local time zone.
                    tbl += "<tr" + bgColor + "><td align=\"right\" style=\"padding:2px;\">" + entry.Code + "</td><td align=\"right\" style=\"padding:2px;\">" + entry.Timestamp.ToLocalTime() + "</td><td align=\"center\" style=\"padding:2px;\">" + GetNameForErrorType(entry.Type) + "</td><td align=\"center\" style=\"padding:2px;\">" + GetNameForErrorState(entry.State) + "</td><td align=\"center\" style=\"padding:2px;\">" + entry.Scope + "</td><td align=\"left\" style=\"padding:2px;\">" + WebUtility.HtmlEncode(entry.Message) + "</td></tr>";
                }
            }
            tbl += "</table>";

            // With ignoreCase false, markers are matched case-sensitively under the UI culture and
            // every occurrence is replaced. The subject text goes both into the template and into
            // the mail's subject line.
            template = template.Replace(TEMPLATE_KEY_EMAIL_SUBJECT, subject, false, _CultureSettings.UiCulture);
            template = template.Replace(TEMPLATE_KEY_EMAIL_INTRO, intro, false, _CultureSettings.UiCulture);
            template = template.Replace(TEMPLATE_KEY_EMAIL_OUTRO, outro, false, _CultureSettings.UiCulture);
            template = template.Replace(TEMPLATE_KEY_DATA_TABLE, tbl, false, _CultureSettings.UiCulture);

            // The sender is passed as a name/address pair, and the stored SMTP password is turned
            // into a plain string only for this call.
            return Mailer.SendMailAsync(new Tuple<string, string>(_MailerSettings.SenderName, _MailerSettings.SenderAddress),
                                        _MailerSettings.RecipientsList,
                                        subject,
                                        template,
                                        _MailerSettings.SmtpServerNameOrIp,
                                        _MailerSettings.SmtpPort,
                                        _MailerSettings.SmtpUserName,
                                        _MailerSettings.SmtpUserPassword.ToPlainString(),
                                        token);
        }

        /// <summary>
        /// This builds the whole attribute rather than only the colour value, so callers can append
        /// it without checking for the empty default.
        /// </summary>
        private String GetBgColorForErrorType(ErrorEntryType type)
        {
            String bgColor = String.Empty;
            switch(type)
            {
                case ErrorEntryType.Alert:
                    bgColor = " bgcolor=\"" + HEX_COLOR_VALUE_ALERT + "\"";
                    break;

                case ErrorEntryType.Error:
                    bgColor = " bgcolor=\"" + HEX_COLOR_VALUE_ERROR + "\"";
                    break;

                case ErrorEntryType.Warning:
                    bgColor = " bgcolor=\"" + HEX_COLOR_VALUE_WARNING + "\"";
                    break;

                case ErrorEntryType.Info:
                    bgColor = " bgcolor=\"" + HEX_COLOR_VALUE_INFO + "\"";
                    break;
            }

            return bgColor;
        }

        private String GetNameForErrorType(ErrorEntryType type)
        {
            // The enum name is upper-cased with the invariant culture so the key does not vary by
            // culture. For a key with no resource, GetString returns null, which the concatenation
            // renders as an empty cell.
            return _ResourceManager.GetString(RES_KEY_ERROR_ENTRY_TYPE_PREFIX + type.ToString().ToUpperInvariant(), _CultureSettings.UiCulture);
        }

        private String GetNameForErrorState(ErrorEntryState state)
        {
            // This uses the same key scheme as GetNameForErrorType, with the ERRORENTRYSTATE_
            // prefix.
            return _ResourceManager.GetString(RES_KEY_ERROR_ENTRY_STATE_PREFIX + state.ToString().ToUpperInvariant(), _CultureSettings.UiCulture);
        }

        private static String GetTemplate()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();

            // Namespace + Folder + File -> case sensitive!
            var resourceName = "Visualization.App.Resources.Templates.MailTemplate.html";

            // GetManifestResourceStream returns null unless the name matches an embedded resource
            // exactly. In that case the StreamReader constructor throws ArgumentNullException
            // before any mail is sent.
            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
