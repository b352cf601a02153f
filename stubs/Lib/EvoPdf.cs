// Stand-in for the EvoPdf HTML converter: an HTML renderer is not rebuilt. The converters fetch
// the page (with the cookies set), take its text without the tags, and write it as a PDF of one
// page per screenful or draw it on an image. The licence key is only stored.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace EvoPdf
{
	public class PdfPageSize
	{
		public static readonly PdfPageSize Letter = new PdfPageSize(612, 792);
		public readonly float Width, Height;

		private PdfPageSize(float width, float height)
		{
			Width = width;
			Height = height;
		}
	}

	public class PdfSecurityOptions
	{
		public bool CanCopyContent = true;
		public bool CanPrint = true;
	}

	public class PdfDocumentOptions
	{
		public int JpegCompressionLevel;
		public bool EmbedFonts, ShowFooter, ShowHeader, LiveUrlsEnabled;
		public float TopMargin, RightMargin, LeftMargin, BottomMargin;
		public PdfPageSize PdfPageSize = PdfPageSize.Letter;
	}

	/// <summary>
	/// What both converters share: the options, fetching a page and taking its text.
	/// </summary>
	public abstract class HtmlConverter
	{
		public string LicenseKey;
		public int ConversionDelay, NavigationTimeout = 60;
		public bool JavaScriptEnabled;
		public int HtmlViewerWidth = 1024;
		public NameValueCollection HttpRequestCookies = new NameValueCollection();

		/// <summary>
		/// The page at url, fetched with the cookies; an exception when it can't be fetched.
		/// </summary>
		protected string Download(string url)
		{
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
			request.Timeout = NavigationTimeout * 1000;
			request.CookieContainer = new CookieContainer();
			foreach (string name in HttpRequestCookies)
				request.CookieContainer.Add(request.RequestUri, new Cookie(name, HttpRequestCookies[name]));
			using (WebResponse response = request.GetResponse())
			using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
				return reader.ReadToEnd();
		}

		/// <summary>
		/// The page's text as lines at most width characters long: scripts, styles and tags
		/// dropped, entities decoded.
		/// </summary>
		protected static List<string> TextLines(string html, int width)
		{
			string text = Regex.Replace(html ?? "", @"<(script|style)[^>]*>.*?</\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
			text = Regex.Replace(text, @"<(br|/p|/div|/h\d|/li|/tr|/title)[^>]*>", "\n", RegexOptions.IgnoreCase);
			text = HttpUtility.HtmlDecode(Regex.Replace(text, "<[^>]*>", ""));
			List<string> lines = new List<string>();
			foreach (string paragraph in text.Split('\n').Select(l => Regex.Replace(l, @"\s+", " ").Trim()).Where(l => 0 < l.Length))
			{
				string line = "";
				foreach (string word in paragraph.Split(' '))
				{
					if (0 < line.Length && line.Length + 1 + word.Length > width)
					{
						lines.Add(line);
						line = "";
					}
					line = 0 == line.Length ? word : line + " " + word;
				}
				lines.Add(line);
			}
			return lines;
		}
	}

	public class PdfConverter : HtmlConverter
	{
		public PdfSecurityOptions PdfSecurityOptions = new PdfSecurityOptions();
		public PdfDocumentOptions PdfDocumentOptions = new PdfDocumentOptions();
		private const float fontSize = 10, lineHeight = 12;

		public void SavePdfFromUrlToFile(string url, string outFile)
		{
			SavePdfFromHtmlStringToFile(Download(url), outFile, url);
		}

		public void SavePdfFromHtmlStringToFile(string html, string outFile, string baseUrl)
		{
			PdfDocumentOptions options = PdfDocumentOptions;
			float width = options.PdfPageSize.Width, height = options.PdfPageSize.Height;
			int linesPerPage = Math.Max(1, (int)((height - options.TopMargin - options.BottomMargin - 36) / lineHeight));
			// Helvetica at 10 points averages about 5 points a character.
			List<string> lines = TextLines(html, Math.Max(10, (int)((width - options.LeftMargin - options.RightMargin - 36) / 5)));
			List<string> pages = new List<string>();
			for (int first = 0; first == 0 || first < lines.Count; first += linesPerPage)
			{
				StringBuilder content = new StringBuilder();
				content.AppendFormat(CultureInfo.InvariantCulture, "BT /F1 {0} Tf {1} TL {2} {3} Td\n", fontSize, lineHeight, options.LeftMargin + 18, height - options.TopMargin - 18 - fontSize);
				foreach (string line in lines.Skip(first).Take(linesPerPage))
					content.AppendFormat("({0}) Tj T*\n", Regex.Replace(line, @"[()\\]", @"\$0").Replace("\r", ""));
				content.Append("ET");
				pages.Add(content.ToString());
			}
			File.WriteAllBytes(outFile, Pdf(pages, width, height));
		}

		/// <summary>
		/// A PDF of one page for each content stream, with Helvetica as font F1.
		/// </summary>
		private static byte[] Pdf(List<string> pages, float width, float height)
		{
			List<string> objects = new List<string>();
			objects.Add("<< /Type /Catalog /Pages 2 0 R >>");
			objects.Add(String.Format("<< /Type /Pages /Kids [{0}] /Count {1} >>",
				String.Join(" ", pages.Select((p, i) => String.Format("{0} 0 R", 4 + 2 * i))), pages.Count));
			objects.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
			for (int i = 0; i < pages.Count; i++)
			{
				objects.Add(String.Format(CultureInfo.InvariantCulture, "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {0} {1}] /Resources << /Font << /F1 3 0 R >> >> /Contents {2} 0 R >>", width, height, 5 + 2 * i));
				objects.Add(String.Format("<< /Length {0} >>\nstream\n{1}\nendstream", Encoding.GetEncoding(1252).GetByteCount(pages[i]), pages[i]));
			}
			MemoryStream pdf = new MemoryStream();
			Encoding latin = Encoding.GetEncoding(1252);
			List<long> offsets = new List<long>();
			Action<string> write = text => { byte[] bytes = latin.GetBytes(text); pdf.Write(bytes, 0, bytes.Length); };
			write("%PDF-1.4\n");
			for (int i = 0; i < objects.Count; i++)
			{
				offsets.Add(pdf.Length);
				write(String.Format("{0} 0 obj\n{1}\nendobj\n", i + 1, objects[i]));
			}
			long xref = pdf.Length;
			write(String.Format("xref\n0 {0}\n0000000000 65535 f \n", objects.Count + 1));
			foreach (long offset in offsets)
				write(String.Format("{0:D10} 00000 n \n", offset));
			write(String.Format("trailer\n<< /Size {0} /Root 1 0 R >>\nstartxref\n{1}\n%%EOF\n", objects.Count + 1, xref));
			return pdf.ToArray();
		}
	}

	public class ImgConverter : HtmlConverter
	{
		public void SaveImageFromUrlToFile(string url, ImageFormat format, string outFile)
		{
			SaveImageFromHtmlStringToFile(Download(url), format, outFile, url);
		}

		/// <summary>
		/// Draws the page's text on a white image HtmlViewerWidth wide, as tall as the text needs.
		/// </summary>
		public void SaveImageFromHtmlStringToFile(string html, ImageFormat format, string outFile, string baseUrl)
		{
			using (Font font = new Font(FontFamily.GenericSansSerif, 10))
			{
				List<string> lines = TextLines(html, Math.Max(10, (HtmlViewerWidth - 20) / 7));
				int lineHeight = font.Height + 2;
				using (Bitmap image = new Bitmap(HtmlViewerWidth, Math.Max(100, 20 + lines.Count * lineHeight)))
				using (Graphics graphics = Graphics.FromImage(image))
				{
					graphics.Clear(Color.White);
					for (int i = 0; i < lines.Count; i++)
						graphics.DrawString(lines[i], font, Brushes.Black, 10, 10 + i * lineHeight);
					image.Save(outFile, format);
				}
			}
		}
	}
}
