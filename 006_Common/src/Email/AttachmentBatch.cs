using System.Collections.Generic;

namespace Common.Email
{
    /// <summary>
    /// AttachmentBatch is a container for files which all together are smaller than KB 4096 (what is the maximum for a single mail attachment)
    /// </summary>
    public class AttachmentBatch
    {
        /// <summary>Constructor. Creates an filename list.</summary>
        public AttachmentBatch()
        {
            // Never null after construction, so callers can add file names straight away.
            Attachments = new List<string>();
        }

        /// <summary>
        /// Summed size of the listed files in kilobytes, matching OutlookMailer.MAXSIZE_MAIL.
        /// </summary>
        public double Size { get; set; }

        public List<string> Attachments { get; set; }
    }
}
