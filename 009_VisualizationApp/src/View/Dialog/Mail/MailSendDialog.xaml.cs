/*
 * Code-behind for the mail sending dialog; it only builds the control from its markup.
 */
using System.Windows.Controls;

namespace Visualization.App.View.Dialog.Mail
{
   /// <summary>
   /// Sends E-Mails.
   /// </summary>
   public partial class MailSendDialog : UserControl
   {
      #region Constructor

      public MailSendDialog()
      {
         InitializeComponent();
      }

      #endregion
   }
}
