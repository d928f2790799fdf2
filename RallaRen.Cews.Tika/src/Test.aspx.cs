/*
 * Test page that takes one uploaded file and sends it through TikaCews.ProcessItem, passing the
 * file's extension as a "FileExtension" property. The returned properties are rendered as an HTML
 * table, followed by at most 1000 characters of the extracted body text. Any exception raised
 * while checking the upload, reading it or processing it is shown in the error label instead of a
 * result.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.IO;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

namespace RallaRen.Cews.Tika
{
	public class Test : System.Web.UI.Page
	{
		protected HtmlForm form;
		protected FileUpload fileUpload;
		protected Button btnUpload;
		protected Literal litResult;
		protected Label lblError;

		protected void Page_Load(object sender, EventArgs e)
		{
		}

		protected void btnUpload_Click(object sender, EventArgs e)
		{
			try
			{
				if (!fileUpload.HasFile)
					throw new ApplicationException("No document selected");

				string fileName = Path.GetFileName(fileUpload.FileName);
				TikaCewsContext.Logger.Info(string.Format("File receveied from test page ({0})", fileName));

				// ReadStream copies the whole posted stream into memory, so the entire file is
				// held as one byte array before processing.
				byte[] data = ReadStream(fileUpload.PostedFile.InputStream);

				TikaCews cews = new TikaCews();

				ContentProcessing.Item item = new ContentProcessing.Item();
				item.RawData = data;
				item.ItemProperties = new List<ContentProcessing.AbstractProperty>();
				// Path.GetExtension keeps the leading dot, as in ".pdf"; the extractor strips it
				// again before looking up a MIME type.
				item.ItemProperties.Add(new ContentProcessing.Property<string> { Name = "FileExtension", Value = Path.GetExtension(fileUpload.FileName) });
				ContentProcessing.ProcessedItem processedItem = cews.ProcessItem(item);

				string body = "";
				System.Text.StringBuilder sb = new System.Text.StringBuilder();
				sb.AppendLine("<table>");
				foreach (ContentProcessing.AbstractProperty property in processedItem.ItemProperties)
				{
					// The "body" property holds the extracted text, which is shown below the table
					// rather than as a row.
					if (property.Name != "body")
					{
						string value = null;
						if (property is ContentProcessing.Property<List<string>>)
						{
							value = string.Join(",", ((ContentProcessing.Property<List<string>>)property).Value);
						}
						else
						{
							value = property.ObjectValue.ToString();
						}

						sb.AppendFormat("<tr><td style='font-weight:bold'>{0}</td><td>{1}</td></tr>\r\n", System.Web.HttpUtility.HtmlEncode(property.Name), System.Web.HttpUtility.HtmlEncode(value));
					}
					else
					{
						body = property.ObjectValue.ToString().Trim();
						// Truncation happens before encoding, so a 1500-character body keeps its
						// first 1000 characters plus "...", and the encoded result may be longer
						// than that.
						body = body.Length < 1000 ? body : body.Substring(0, 1000) + "...";
						body = HttpUtility.HtmlEncode(body);

					}
				}

				sb.AppendLine("</table><br/><br/><span style='font-weight:bold'>Extracted Text:</span><br/><br/>");
				sb.AppendFormat("<div style='width:600px;'>{0}</div>\r\n", body);
				litResult.Text = sb.ToString();
				lblError.Visible = false;

			}
			catch (Exception ex)
			{
				litResult.Text = "";
				lblError.Text = ex.Message;
				lblError.Visible = true;
			}
		}

		private static byte[] ReadStream(Stream input)
		{
			// Reads 16 KB chunks until Read returns 0, so input of any length ends up in a single
			// array.
			byte[] buffer = new byte[16 * 1024];
			using (MemoryStream ms = new MemoryStream())
			{
				int read;
				while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
				{
					ms.Write(buffer, 0, read);
				}
				return ms.ToArray();
			}
		}
	}
}
