/*
 * Builds chart XML in memory, passes it to CreateChartsClass.CreateGraphicForReportFromXML, and
 * checks the error text it reports and the file it writes. DataSet and Chart are internal so that
 * MiveRexTests can reuse them to fill data-exchange entries.
 */
using System;
using System.Drawing;
using System.IO;
using ChartsDN;
using Xunit;

namespace Tests
{
	public class ChartTests
	{
		internal static string DataSet(string title, params string[] labelsAndValues)
		{
			string rows = "";
			// Arguments pair up as label then value, so the loop steps by two; ("CPU", "Mon",
			// "10", "Tue", "35.5") gives two rows.
			for (int i = 0; i < labelsAndValues.Length; i += 2)
				rows += String.Format("<r><f ft=\"1\" v=\"{0}\"/><f ft=\"2\" v=\"{1}\"/></r>", labelsAndValues[i], labelsAndValues[i + 1]);
			return String.Format("<dataset><title>{0}</title><instanceID>1</instanceID><rows>{1}</rows></dataset>", title, rows);
		}

		internal static string Chart(string file, params string[] dataSets)
		{
			return String.Format("<chart file=\"{0}\" width=\"640\" height=\"360\">{1}</chart>", file, String.Join("", dataSets));
		}

		[Fact]
		public void DrawsTwoDataSetsToAnImageOfTheAskedSize()
		{
			string file = Path.Combine(Path.GetTempPath(), "chart-test.png");
			File.Delete(file);
			string err = "";
			new CreateChartsClass().CreateGraphicForReportFromXML(Chart(file,
				DataSet("CPU", "Mon", "10", "Tue", "35.5", "Wed", "20"),
				DataSet("Memory", "Mon", "50", "Tue", "45", "Wed", "70")), ref err);

			Assert.Equal("", err);
			using (Image image = Image.FromFile(file))
			{
				Assert.Equal(640, image.Width);
				Assert.Equal(360, image.Height);
			}
		}

		[Fact]
		public void ReportsEachErrorAndWritesNoFile()
		{
			string file = Path.Combine(Path.GetTempPath(), "chart-error.jpg");
			// Each chart is matched by index with the expected fragment below: text that isn't
			// XML, no data set, an empty rows element, a value that isn't a number, and a folder
			// that does not exist.
			string[] charts =
			{
				"this is not XML",
				Chart(file),
				Chart(file, "<dataset><title>Empty</title><rows/></dataset>"),
				Chart(file, DataSet("CPU", "Mon", "ten")),
				Chart(Path.Combine(Path.GetTempPath(), "no-such-folder", "chart.jpg"), DataSet("CPU", "Mon", "1")),
			};
			string[] expected = { "not XML", "no data set", "no rows", "not a number", "could not be written" };
			for (int i = 0; i < charts.Length; i++)
			{
				// Deleting the file first lets the File.Exists check show that the failing call
				// wrote nothing.
				File.Delete(file);
				string err = "";
				new CreateChartsClass().CreateGraphicForReportFromXML(charts[i], ref err);
				Assert.Contains(expected[i], err);
				Assert.False(File.Exists(file));
			}
		}
	}
}
