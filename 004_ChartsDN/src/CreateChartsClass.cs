/*
 * Parses the chart XML and checks its file name, size and image type. Each dataset element is
 * deserialized into a PADataSet, and every row's second field is parsed as a number. The sets and
 * their values then go to Draw, which scales them all into one shared plot area, and the encoded
 * image is written to the file. Any failed check sets err and returns before drawing starts.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace ChartsDN
{
	/// <summary>
	/// Draws the line chart of a report from the XML the service stores for it:
	/// &lt;chart file="…" width="…" height="…"&gt; holding one or more &lt;dataset&gt;
	/// elements in PADataSet's form.
	/// </summary>
	public class CreateChartsClass
	{
		/// <summary>
		/// Lines are coloured by set index; the seventh set wraps round to the first colour.
		/// </summary>
		private static readonly Color[] lineColors = { Color.RoyalBlue, Color.OrangeRed, Color.SeaGreen, Color.DarkOrchid, Color.Goldenrod, Color.Teal };
		private const int margin = 50;

		public CreateChartsClass()
		{
		}

		/// <summary>
		/// Draws one line per data set (first field of a row: its label; second: its value) and
		/// saves the image in the format its file name ends in (png or jpg). On failure err tells
		/// what went wrong and no file is written.
		/// </summary>
		public void CreateGraphicForReportFromXML(string xmlString, ref string err)
		{
			err = "";
			XmlDocument document = new XmlDocument();
			try
			{
				document.LoadXml(xmlString);
			}
			catch (XmlException ex)
			{
				err = String.Format("The chart text is not XML: {0}", ex.Message);
				return;
			}

			XmlElement chart = document.DocumentElement;
			string fileName = chart.GetAttribute("file");
			int width, height;
			// A 100 by 100 image is refused. Each side must exceed twice the margin, so a width of
			// 101 leaves a plot 1 pixel wide.
			if (0 == fileName.Length || !Int32.TryParse(chart.GetAttribute("width"), out width) || !Int32.TryParse(chart.GetAttribute("height"), out height)
				|| width <= 2 * margin || height <= 2 * margin)
			{
				err = String.Format("The chart needs a file name and a width and height over {0}.", 2 * margin);
				return;
			}

			ImageFormat format = ImageFormatOf(fileName);
			if (null == format)
			{
				err = String.Format("The chart file {0} does not end in .png or .jpg.", fileName);
				return;
			}

			XmlSerializer serializer = new XmlSerializer(typeof(PADataSet));
			List<PADataSet> dataSets = new List<PADataSet>();
			List<double[]> values = new List<double[]>();
			foreach (XmlNode node in chart.SelectNodes("dataset"))
			{
				PADataSet dataSet = (PADataSet)serializer.Deserialize(new XmlNodeReader(node));
				PARow[] rows = dataSet.Rows;
				if (0 == rows.Length)
				{
					err = String.Format("The data set \"{0}\" has no rows.", dataSet.dataSetTitle);
					return;
				}
				double[] setValues = new double[rows.Length];
				for (int i = 0; i < rows.Length; i++)
				{
					PAField[] fields = rows[i].Fields;
					// A row with fewer than two fields gets the empty value, which fails the parse
					// below and is reported.
					string value = fields.Length < 2 ? "" : fields[1].val;
					// Uses the invariant culture with Float style: "1.5" and "-2e3" parse, but
					// "1,5" does not.
					if (!Double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out setValues[i]))
					{
						err = String.Format("Row {0} of the data set \"{1}\" has the value \"{2}\", which is not a number.", i + 1, dataSet.dataSetTitle, value);
						return;
					}
				}
				dataSets.Add(dataSet);
				values.Add(setValues);
			}
			if (0 == dataSets.Count)
			{
				err = "The chart holds no data set.";
				return;
			}

			try
			{
				// The whole image is encoded into memory first, so a drawing or encoding failure
				// leaves no file behind.
				using (Bitmap image = Draw(dataSets, values, width, height))
				using (MemoryStream stream = new MemoryStream())
				{
					image.Save(stream, format);
					File.WriteAllBytes(fileName, stream.ToArray());
				}
			}
			catch (Exception ex)
			{
				err = String.Format("The chart could not be written to {0}: {1}", fileName, ex.Message);
			}
		}

		private static ImageFormat ImageFormatOf(string fileName)
		{
			// The extension is compared in lower case, so "Chart.PNG" is saved as PNG, and .jpeg
			// is also taken as JPEG.
			string extension = Path.GetExtension(fileName).ToLowerInvariant();
			if (".png" == extension)
				return ImageFormat.Png;
			if (".jpg" == extension || ".jpeg" == extension)
				return ImageFormat.Jpeg;
			return null;
		}

		private static Bitmap Draw(List<PADataSet> dataSets, List<double[]> values, int width, int height)
		{
			double min = Double.MaxValue, max = Double.MinValue;
			int points = 0;
			foreach (double[] setValues in values)
			{
				foreach (double value in setValues)
				{
					min = Math.Min(min, value);
					max = Math.Max(max, value);
				}
				points = Math.Max(points, setValues.Length);
			}
			// Flat data gets a range of 2 so that yOf never divides by zero. If every value is 5,
			// min becomes 4 and max 6, and the line is drawn at mid-height.
			if (max == min)
			{
				max += 1;
				min -= 1;
			}

			Rectangle plot = new Rectangle(margin, margin, width - 2 * margin, height - 2 * margin);
			// Points are spread over the length of the longest set. With a plot 300 wide and 4
			// points, index 3 sits at 50 + 3 * 300 / 3 = 350. A single point is centred.
			Func<int, float> xOf = i => plot.Left + (points < 2 ? plot.Width / 2f : i * plot.Width / (float)(points - 1));
			Func<double, float> yOf = v => (float)(plot.Bottom - (v - min) * plot.Height / (max - min));

			Bitmap image = new Bitmap(width, height);
			using (Graphics graphics = Graphics.FromImage(image))
			using (Font font = new Font(FontFamily.GenericSansSerif, 8))
			using (Font titleFont = new Font(FontFamily.GenericSansSerif, 11, FontStyle.Bold))
			{
				graphics.SmoothingMode = SmoothingMode.AntiAlias;
				graphics.Clear(Color.White);
				graphics.DrawRectangle(Pens.Gray, plot);

				StringFormat centred = new StringFormat();
				centred.Alignment = StringAlignment.Center;
				graphics.DrawString(dataSets[0].dataSetTitle ?? "", titleFont, Brushes.Black, width / 2f, margin / 4f, centred);
				// G4 keeps four significant digits, so a maximum of 1234.56 is shown as 1235.
				graphics.DrawString(max.ToString("G4", CultureInfo.InvariantCulture), font, Brushes.Black, 2, plot.Top - 6);
				graphics.DrawString(min.ToString("G4", CultureInfo.InvariantCulture), font, Brushes.Black, 2, plot.Bottom - 6);

				// Labels come only from the first set, one per row, at the same x positions as the
				// points.
				PARow[] labelRows = dataSets[0].Rows;
				for (int i = 0; i < labelRows.Length; i++)
				{
					PAField[] fields = labelRows[i].Fields;
					if (0 < fields.Length)
						graphics.DrawString(fields[0].val, font, Brushes.Black, xOf(i), plot.Bottom + 4, centred);
				}

				for (int set = 0; set < dataSets.Count; set++)
				{
					Color color = lineColors[set % lineColors.Length];
					PointF[] line = new PointF[values[set].Length];
					for (int i = 0; i < line.Length; i++)
						line[i] = new PointF(xOf(i), yOf(values[set][i]));
					using (Pen pen = new Pen(color, 2))
					using (Brush brush = new SolidBrush(color))
					{
						// DrawLines needs at least two points, so a single value is shown by its
						// dot alone.
						if (1 < line.Length)
							graphics.DrawLines(pen, line);
						foreach (PointF point in line)
							graphics.FillEllipse(brush, point.X - 3, point.Y - 3, 6, 6);
						// Legend entries stack 14 pixels apart, so the third set's entry sits 32
						// pixels below the plot's top.
						float legendY = plot.Top + 4 + set * 14;
						graphics.FillRectangle(brush, plot.Right - 120, legendY + 3, 10, 8);
						graphics.DrawString(dataSets[set].dataSetTitle ?? "", font, Brushes.Black, plot.Right - 106, legendY);
					}
				}
			}
			return image;
		}
	}
}
