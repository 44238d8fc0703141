// Stand-in for Aspose.Email, which needs a paid licence: MIME parsing is handed on to MimeKit.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MimeKit;

namespace Aspose.Email
{
    /// <summary>
    /// A mail message; its attachments are the MIME parts that carry a file name.
    /// </summary>
    public class MailMessage
    {
        public List<Attachment> Attachments { get; } = new List<Attachment>();

        /// <summary>
        /// Parses a MIME message from a file.
        /// </summary>
        public static MailMessage Load(string path)
        {
            MailMessage retVal = new MailMessage();
            foreach (MimePart part in MimeMessage.Load(path).BodyParts.OfType<MimePart>().Where(p => p.FileName != null))
            {
                retVal.Attachments.Add(new Attachment(part));
            }
            return retVal;
        }
    }

    /// <summary>
    /// One attachment of a mail message.
    /// </summary>
    public class Attachment
    {
        private readonly MimePart part;

        public Attachment(MimePart part)
        {
            this.part = part;
        }

        public string Name => part.FileName;

        /// <summary>
        /// Null for a part that has no Content-Disposition header.
        /// </summary>
        public ContentDisposition ContentDisposition => part.ContentDisposition;

        /// <summary>
        /// Writes the decoded content to a file.
        /// </summary>
        public void Save(string path)
        {
            using (FileStream stream = File.Create(path))
            {
                part.Content.DecodeTo(stream);
            }
        }
    }
}
