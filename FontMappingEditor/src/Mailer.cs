using System.Net.Mail;

namespace FontMappingEditor
{
    /// <summary>
    /// Submits the font mapping, pending changes included, by mail to the MailTo setting.
    /// </summary>
    internal static class Mailer
    {
        public static void SendMail()
        {
            Properties.Settings settings = Properties.Settings.Default;
            using (var mapping = MappingImpl.GetStreamFontMapping())
            using (var message = new MailMessage(settings.MailFrom, settings.MailTo, "Font mapping", "Font mapping submitted by the Font Mapping Editor."))
            using (var client = new SmtpClient(settings.SmtpHost))
            {
                message.Attachments.Add(new Attachment(mapping, "FontMapping.config", "text/xml"));
                client.Send(message);
            }
        }
    }
}
