/*
 * Parses a small nested multipart letter with Mail_Message and checks which parts count as
 * attachments and which text is the body.
 */
using System.Linq;
using System.Text;
using DP_Email.Net.Mail;
using Xunit;

namespace PridaTix.Tests
{
	public class MailMessageTests
	{
		[Fact]
		public void AttachmentsHoldEveryPartButTheLettersOwnBody()
		{
			// One part marked attachment, one inline cid image, one file part with no
			// Content-Disposition; the text and HTML body are not attachments.
			string eml = string.Join("\r\n",
				"From: a@b.example", "To: c@d.example", "Subject: t", "MIME-Version: 1.0",
				"Content-Type: multipart/mixed; boundary=\"m\"", "",
				"--m", "Content-Type: multipart/related; boundary=\"r\"", "",
				"--r", "Content-Type: multipart/alternative; boundary=\"a\"", "",
				"--a", "Content-Type: text/plain; charset=utf-8", "", "text",
				"--a", "Content-Type: text/html; charset=utf-8", "", "<img src=\"cid:pic@x\">",
				"--a--",
				"--r", "Content-Type: image/png", "Content-ID: <pic@x>", "Content-Transfer-Encoding: base64", "", "iVBORw0KGgo=",
				"--r--",
				"--m", "Content-Type: application/pdf", "Content-Disposition: attachment; filename=\"a.pdf\"", "", "pdf",
				"--m", "Content-Type: application/octet-stream; name=\"b.bin\"", "", "bin",
				"--m--", "");
			using (Mail_Message msg = Mail_Message.ParseFromByte(Encoding.ASCII.GetBytes(eml)))
			{
				// Attachments come in the order they appear: the related cid image, then the pdf,
				// then the part with only a name in its Content-Type. The plain and HTML
				// alternatives are left out.
				Assert.Equal(new[] { "image/png", "application/pdf", "application/octet-stream" },
					msg.Attachments.Select(e => e.Body.MediaType).ToArray());
				// Trim drops the line break that stands between the text and the next boundary.
				Assert.Equal("text", msg.BodyText.Trim());
			}
		}
	}
}
