/*
 * Drives MiveRex commands through the shared ServiceFixture and checks the number each returns,
 * the data-exchange entry it leaves, and the files or log text it writes. The xUnit collection
 * makes these tests share one fixture and run one after another, so entry ids used more than once,
 * such as "9", are overwritten by Store before each command.
 */
using System;
using System.Drawing;
using System.IO;
using Xunit;

namespace Tests
{
	[Collection("service")]
	public class MiveRexTests
	{
		/// <summary>
		/// One below UInt32.MaxValue, the value MiveRexHost.ReturnCode keeps polling on, so an
		/// answer of 4294967294 ends the polling at once.
		/// </summary>
		private const uint Unknown = UInt32.MaxValue - 1;
		private readonly ServiceFixture fixture;

		public MiveRexTests(ServiceFixture fixture)
		{
			this.fixture = fixture;
		}

		[Fact]
		public void ChartDrawsTheStoredDataSetsOrFailsOnABadValue()
		{
			string file = PASystemDetailsTests.TempFile("miverex-chart.png");
			fixture.Store("7", ChartTests.Chart(file, ChartTests.DataSet("CPU", "9:00", "12", "10:00", "40"), ChartTests.DataSet("Memory", "9:00", "55", "10:00", "60")));
			// A valid chart returns 0 and writes the 640-wide image that the chart XML asks for;
			// the non-numeric "forty" below makes the command return 0x80000007 instead.
			Assert.Equal(0u, fixture.Run("CHART|!DEXID 7"));
			using (Image image = Image.FromFile(file))
				Assert.Equal(640, image.Width);

			fixture.Store("8", ChartTests.Chart(file, ChartTests.DataSet("CPU", "9:00", "forty")));
			Assert.Equal(0x80000007u, fixture.Run("CHART|!DEXID 8"));
		}

		[Fact]
		public void PdfWritesThePageAsPdfAndJpgOrFailsWhenItCantBeFetched()
		{
			string pdf = PASystemDetailsTests.TempFile("miverex-report.pdf"), jpg = PASystemDetailsTests.TempFile("miverex-report.jpg");
			// The query string stays in the URL; the PDF is read as text and checked for its
			// header and for a Tj text operator carrying the page's sentence.
			Assert.Equal(0u, fixture.Run(String.Format("PDF|!URL {0}?SSID=s1 !FILEOUT {1} !DELAY 1", ServiceFixture.PageUrl, pdf)));
			string text = File.ReadAllText(pdf);
			Assert.StartsWith("%PDF-1.4", text);
			Assert.Contains("(All 3 servers are up & running.) Tj", text);

			// With a .jpg FILEOUT the result is an image, and DESIRED_WIDTH makes its width 800.
			Assert.Equal(0u, fixture.Run(String.Format("PDF|!URL {0} !FILEOUT {1} !DELAY 1 !DESIRED_WIDTH 800", ServiceFixture.PageUrl, jpg)));
			using (Image image = Image.FromFile(jpg))
				Assert.Equal(800, image.Width);

			Assert.Equal(0x80000008u, fixture.Run(String.Format("PDF|!URL http://127.0.0.1:18102/none.html !FILEOUT {0} !DELAY 1", Path.ChangeExtension(pdf, ".none.pdf"))));
		}

		[Fact]
		public void WmiAnswersTheStoredQueryOrNamesWhatItCantAnswer()
		{
			fixture.Store("9", "<COMPUTER>.</COMPUTER><QUERY>SELECT Caption, NumberOfProcessors FROM Win32_ComputerSystem</QUERY>");
			Assert.Equal(0u, fixture.Run("WMI|!DEXID 9"));
			// The first query asks for a property that the expected ERRINFO reports as missing,
			// yet the command still returns 0 and puts the problem in the entry.
			Assert.Contains("<ERRINFO>Win32_ComputerSystem has no property Caption here</ERRINFO>", fixture.Entry("9"));

			fixture.Store("9", "<COMPUTER>.</COMPUTER><QUERY>SELECT Caption, Version FROM Win32_OperatingSystem</QUERY>");
			Assert.Equal(0u, fixture.Run("WMI|!DEXID 9"));
			// The anchored pattern requires the entry to hold exactly one row, with both
			// properties non-empty.
			Assert.Matches("^<ROWCOUNT>1</ROWCOUNT><row><Caption>.+</Caption><Version>.+</Version></row>$", fixture.Entry("9"));
		}

		[Fact]
		public void EsxConnectsAuthenticatesAndReportsThisMachine()
		{
			string server = "!SERVER localhost !CID 1 !USER root !PW secret";
			Assert.Equal(0u, fixture.Run("ESX|!INFO CONNECT !SERVER localhost !DEXID 11"));
			Assert.Equal("<RES>1</RES>", fixture.Entry("11"));
			Assert.Equal(0u, fixture.Run("ESX|!INFO AUTH " + server + " !DEXID 12"));
			Assert.Equal("<ERRID>0</ERRID><ERRINFO>OK</ERRINFO>", fixture.Entry("12"));
			Assert.Equal(0u, fixture.Run("ESX|!INFO STATIC " + server + " !DEXID 13"));
			Assert.Matches("<CPUc>[1-9]\\d*</CPUc><CPUs>[1-9]\\d*</CPUs><MEMi>[1-9]\\d*</MEMi>", fixture.Entry("13"));
			Assert.Equal(0u, fixture.Run("ESX|!INFO DYNAMIC " + server + " !DEXID 14"));
			Assert.Matches("<RVMc>0</RVMc><IVMc>0</IVMc>.*<DISKCOUNT>[1-9]\\d*</DISKCOUNT><DISKNAME0>", fixture.Entry("14"));

			Assert.Equal(0u, fixture.Run("ESX|!INFO CONNECT !SERVER no-such-host.invalid !DEXID 15"));
			// A host that can't be resolved still returns 0, with ERRID 1 and RES 0 in the entry;
			// without !DEXID the command returns 6.
			Assert.Matches("^<ERRID>1</ERRID><ERRINFO>Failed to make ESX connection to no-such-host.invalid.*<RES>0</RES>$", fixture.Entry("15"));
			Assert.Equal(6u, fixture.Run("ESX|!INFO CONNECT !SERVER localhost"));
		}

		[Fact]
		public void FullEsxReportsEverything()
		{
			Assert.Equal(0u, fixture.Run("FULLESX|!SERVER localhost !CID 2 !USER root !PW secret !DEXID 16"));
			Assert.Matches("<_cpuThreadCount>[1-9]\\d*</_cpuThreadCount>.*<DatastoreCount>[1-9]\\d*</DatastoreCount><Obj-Datastore><m_host>localhost</m_host>.*<_virtualMachineCount>0</_virtualMachineCount>", fixture.Entry("16"));
		}

		[Fact]
		public void RocketFires()
		{
			Assert.Equal(1u, fixture.Run("ROCKET|"));
			Assert.Contains("RocketLauncher: Fired", File.ReadAllText(fixture.Log));
		}

		[Fact]
		public void LaterRequestsCarryTheSessionIds()
		{
			Assert.Equal(0u, fixture.Run("SETSSID|!SESSID s-42"));
			Assert.Equal(0u, fixture.Run("SETAPISSID|!APISESSID a-43"));
			fixture.Store("17", "<COMPUTER>.</COMPUTER><QUERY>SELECT Name FROM Win32_ComputerSystem</QUERY>");
			fixture.Run("WMI|!DEXID 17");
			// Request 35 reads entry 17; the two spaces come from MonitoringService printing an
			// empty query string between the id and the session.
			Assert.Contains("request 35  session=s-42 apisession=a-43: <DEXID>17</DEXID>", fixture.Printed());
		}

		[Fact]
		public void PlayWaveReadsTheFile()
		{
			string wave = PASystemDetailsTests.TempFile("miverex-tone.wav");
			// Writes a 44-byte PCM header and 1600 bytes of silence: one channel at 8000 Hz and 16
			// bits, so the byte rate is 16000, the block align is 2 and there are 800 samples; the
			// RIFF size, 36 + 1600, counts everything after its first eight bytes.
			using (BinaryWriter writer = new BinaryWriter(File.Create(wave)))
			{
				writer.Write(new[] { 'R', 'I', 'F', 'F' });
				writer.Write(36 + 1600);
				writer.Write(new[] { 'W', 'A', 'V', 'E', 'f', 'm', 't', ' ' });
				writer.Write(16);
				writer.Write((short)1);
				writer.Write((short)1);
				writer.Write(8000);
				writer.Write(16000);
				writer.Write((short)2);
				writer.Write((short)16);
				writer.Write(new[] { 'd', 'a', 't', 'a' });
				writer.Write(1600);
				writer.Write(new byte[1600]);
			}
			Assert.Equal(0u, fixture.Run("PLAYWAVE|!FILE " + wave));
			Assert.Equal(0x80000008u, fixture.Run("PLAYWAVE|!FILE " + wave + ".missing"));
		}

		[Fact]
		public void PowerShellCommandsFailWherePowerShellIsNeeded()
		{
			fixture.Store("18", "<SCRIPT>param($obj) $obj.ReportResults()</SCRIPT><COMPNAME>pc1</COMPNAME><COMPID>4</COMPID><MONID>5</MONID><GROUPPATH>All</GROUPPATH>");
			Assert.Equal(1u, fixture.Run("PSHELL_MON|!DEXID 18"));
			Assert.Equal("<alertState>0</alertState><resultCount>1</resultCount><Details /><FireActions>0</FireActions>", fixture.Entry("18"));

			fixture.Store("19", "<SCRIPT>param($obj) $obj.ToLog($obj.Details)</SCRIPT><compID>4</compID>");
			Assert.Equal(1u, fixture.Run("PSHELL_ACT|!DEXID 19"));
			// No test here stores entry 20, and PSHELL_ACT then returns 2 rather than the 1 it
			// returns for entry 19.
			Assert.Equal(2u, fixture.Run("PSHELL_ACT|!DEXID 20"));
		}

		[Fact]
		public void UnknownCommandsAndKeysAnswerUnknown()
		{
			Assert.Equal(Unknown, fixture.Run("NOSUCH|!X 1"));
			// A key that Send never handed out gets the same Unknown value as an unknown command.
			Assert.Equal(Unknown, fixture.MiveRex.ReturnCode(12345));
		}
	}
}
