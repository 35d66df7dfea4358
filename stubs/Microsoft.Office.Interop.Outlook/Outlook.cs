// Plain stand-in for the Outlook interop types that OutlookMailer calls. Outlook is a host
// program reached through COM; it is not rebuilt here, and no ProgID is registered, so
// OutlookMailer.IsOutlookInstalled() answers false on this machine.
namespace Microsoft.Office.Interop.Outlook
{
    public enum OlItemType { olMailItem = 0 }

    public enum OlBodyFormat { olFormatUnspecified = 0, olFormatPlain = 1, olFormatHTML = 2 }

    public enum OlAttachmentType { olByValue = 1 }

    public interface Application
    {
        object CreateItem(OlItemType itemType);
    }

    public interface Recipients
    {
        object Add(string name);
        bool ResolveAll();
    }

    public interface Attachments
    {
        object Add(object source, object type, object position, object displayName);
    }

    public interface MailItem
    {
        Recipients Recipients { get; }
        Attachments Attachments { get; }
        string Subject { get; set; }
        string HTMLBody { get; set; }
        OlBodyFormat BodyFormat { get; set; }
        void Send();
        void Display(object modal = null);
    }
}
