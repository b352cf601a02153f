/*
 * Calls the PSMonScriptObj and PSActScriptObj methods that scripts use against the
 * MonitoringService and MiveRex shared through ServiceFixture, checking either return values or
 * what reached the service: its printed output, statValues or database. xUnit builds a new class
 * instance per test, so monitor is rebuilt each time, while the service and the data it holds are
 * shared across the collection. Action() builds an action by writing an XMLArchive field by field
 * and having Serialize read it back from the XML text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using MiveRex;
using ReqRespDNClient;
using Xunit;

namespace Tests
{
	/// <summary>
	/// What monitor and action scripts call, against the service stand-in MiveRex was started with.
	/// </summary>
	[Collection("service")]
	public class ScriptObjectTests
	{
		private readonly ServiceFixture fixture;
		/// <summary>
		/// Its computer is 4: InventoryValue(12) here matches Action().InventoryValue(12, 4), and
		/// Action() also uses compID 4 and monID 5.
		/// </summary>
		private readonly PSMonScriptObj monitor = new PSMonScriptObj("pc1", 4, 5, "Servers", false);

		public ScriptObjectTests(ServiceFixture fixture)
		{
			this.fixture = fixture;
		}

		/// <summary>
		/// An action as PSHELL_ACT reads it: the details in Serialize's order, with two rows and
		/// two name/value pairs.
		/// </summary>
		static PSActScriptObj Action()
		{
			// Fields are written in the order Serialize reads them; each list is written as its
			// count followed by that many items, rows as "row" elements and each pair as a "first"
			// name then a "second" element of "v" values.
			XMLArchive archive = new XMLArchive(eXMLArchiveMode.XMLArchiveCreate);
			archive.WriteToArchive("compID", 4u);
			archive.WriteToArchive("monID", 5u);
			archive.WriteToArchive("m_monitorTypeStr", "Ping");
			archive.WriteToArchive("m_monitorID", 5u);
			archive.WriteToArchive("m_monitorTitle", "Ping pc1");
			archive.WriteToArchive("m_status", (int)eMonitorStatus.MonStatus_Alert);
			archive.WriteToArchive("scriptRowCount", 2u);
			foreach (string value in new[] { "10", "20" })
			{
				using (new XMLStartElement(archive, "row"))
				{
					archive.WriteToArchive("CurrentValue", value);
					archive.WriteToArchive("Item", "ms");
				}
			}
			archive.WriteToArchive("nvCount", 2u);
			foreach (string name in new[] { "hosts", "ports" })
			{
				archive.WriteToArchive("first", name);
				using (new XMLStartElement(archive, "second"))
				{
					archive.WriteToArchive("v", name + "1");
					archive.WriteToArchive("v", name + "2");
				}
			}
			archive.WriteToArchive("m_uniqueErrorID", 77L);
			archive.WriteToArchive("machine", "pc1");
			archive.WriteToArchive("secInError", 90u);
			PSActScriptObj action = new PSActScriptObj(false);
			action.Serialize(new XMLArchive(archive.GetXML()));
			return action;
		}

		[Fact]
		public void SerializeReadsTheActionAsStored()
		{
			PSActScriptObj action = Action();
			Assert.Equal(new object[] { 4u, 5u, "Ping", "Ping pc1", eMonitorStatus.MonStatus_Alert, 77L, "pc1", 90u },
				new object[] { action.CompID, action.MonID, action.MonitorType, action.MonitorTitle, action.Status, action.AlertID, action.Machine, action.SecondsInError });
			Assert.Equal(new[] { "10", "20" }, (string[])action.CurrentValue);
			Assert.Equal(new[] { "ms", "ms" }, (string[])action.Item);
			Assert.Equal(new List<string> { "ports1", "ports2" }, action.nameValues["ports"]);
			Assert.Equal(2, action.nameValues.Count);
			Assert.Equal("1.0.0.0", action.ProdVer);
		}

		[Fact]
		public void StatsKeepOneIdPerMonitorAndName()
		{
			// A real ID is non-zero; 0 is what an unreachable service yields, as the last test
			// shows.
			uint statID = monitor.GetStatID("latency");
			Assert.NotEqual(0u, statID);
			Assert.Equal(statID, monitor.GetStatID("latency"));
			Assert.NotEqual(statID, monitor.GetStatID("loss"));
			monitor.RecordStat(statID, 12.5f);
			// The service records the value under the ID's decimal text, formatted as 12.5.
			Assert.Equal(new List<string> { "12.5" }, fixture.Service.statValues[statID.ToString()]);
		}

		[Fact]
		public void StoredValuesComeBack()
		{
			// A key never stored reads as an empty string, not null.
			Assert.Equal("", monitor.GetValue("last run"));
			monitor.StoreValue("last run", "monday");
			Assert.Equal("monday", monitor.GetValue("last run"));
		}

		[Fact]
		public void CustomPropertiesAreSetAndRead()
		{
			Assert.Equal("ops", monitor.CustomProp("owner"));
			Assert.Equal("ops", Action().CustomProp("owner"));
			monitor.SetComputerCustomPropByID(4, "rack", "B2");
			// ID 0 means the action's own computer: the request printed below carries ID 4, the
			// compID from Action().
			Action().SetComputerCustomPropByID(0, "room", "7");
			Assert.Contains("request 325  session=", fixture.Printed());
			Assert.Contains("<TYPE>C</TYPE><ID>4</ID><NAME>room</NAME><VAL>7</VAL>", fixture.Printed());
		}

		[Fact]
		public void InventoryValueOfThisOrAnotherComputer()
		{
			Assert.Equal("16 GB", monitor.InventoryValue(12));
			Assert.Equal("16 GB", Action().InventoryValue(12, 4));
			Assert.Equal("", monitor.InventoryValue(12, 40000));
		}

		[Fact]
		public void MonitorStatusIsReadFromTheService()
		{
			Assert.Equal(PSMonScriptObj.MonitorStatusCodes.msALERT, monitor.GetMonitorStatus("pc1", "Ping", 1));
			Assert.Equal(PSMonScriptObj.MonitorStatusCodes.msUNKNOWN, monitor.GetMonitorStatus("pc1", "Nothing", 1));
		}

		[Fact]
		public void SetMonitorStatusKeepsOkAndAlertAndMakesTheRestAnError()
		{
			PSMonScriptObj.MonitorStatusCodes[] codes = { monitor.msOK, monitor.msALERT, monitor.msERROR, PSMonScriptObj.MonitorStatusCodes.msUNKNOWN, PSMonScriptObj.MonitorStatusCodes.msDISABLED };
			// Expected alertState per code: OK gives 1, ALERT 2, and ERROR, UNKNOWN and DISABLED
			// all give 3.
			int[] states = { 1, 2, 3, 3, 3 };
			for (int i = 0; i < codes.Length; i++)
			{
				monitor.SetMonitorStatus(codes[i]);
				Assert.Equal(states[i], monitor.alertState);
			}
		}

		[Fact]
		public void MailAndLogLinesReachTheService()
		{
			monitor.SendMail("ops@example.com", "monitor@example.com", "Ping down", "pc1 does not answer");
			Action().SendMail("ops@example.com", "action@example.com", "Restarted", "pc1");
			monitor.ToLog("checked pc1");
			Action().ToLog("restarted pc1");
			string printed = fixture.Printed();
			// Subject and body reach the service joined by a newline; log lines are prefixed by
			// the kind of script that wrote them.
			Assert.Contains("mail to ops@example.com from monitor@example.com: Ping down\npc1 does not answer", printed);
			Assert.Contains("mail to ops@example.com from action@example.com: Restarted", printed);
			Assert.Contains("script log: MONITOR_SCRIPT_LOG: checked pc1", printed);
			Assert.Contains("script log: ACTION_SCRIPT_LOG: restarted pc1", printed);
		}

		[Fact]
		public void MonitorListOfAMachineAboveInt16()
		{
			// 40000 is above Int16.MaxValue (32767), so the computer ID must reach the service
			// without being narrowed.
			Hashtable monitors = new PSMonScriptObj("pc2", 40000, 6, "Servers/Web", false).GetMonitorList();
			Assert.Equal("Disk", ((Hashtable)monitors["6"])["title"]);
			Assert.Equal(new[] { "5" }, Action().GetMonitorList().Keys.Cast<string>());
		}

		[Fact]
		public void ServerListOfAGroupWithOrWithoutItsChildren()
		{
			// Group 1 alone lists only computer 4, with its children two computers; the list with
			// no arguments includes computer 40000.
			Assert.Equal(new[] { "4" }, monitor.GetServerList(1).Keys.Cast<string>());
			Assert.Equal(2, Action().GetServerList(1, 1).Count);
			Assert.Equal("web", ((Hashtable)monitor.GetServerList()["40000"])["alias"]);
		}

		[Fact]
		public void AcknowledgeAlertMarksIt()
		{
			Action().AcknowledgeAlert(77, 1, "night shift");
			Assert.Equal("night shift", fixture.Service.database.SelectSingleNode("//alert[@ERRID='77']/@ackedBy").Value);
			// A second acknowledgement replaces the first, and the ampersand must pass through the
			// request's XML and come back as itself.
			Action().AcknowledgeAlert(77, 1, "Ann & Bob");
			Assert.Equal("Ann & Bob", fixture.Service.database.SelectSingleNode("//alert[@ERRID='77']/@ackedBy").Value);
		}

		[Fact]
		public void AnUnreachableServiceGivesEmptyAnswers()
		{
			ushort port = Request.sPort;
			// Nothing answers on this port, so each call takes its failure path; the old port is
			// restored in finally because Request.sPort is static and the other tests in the
			// collection need the fixture's service.
			Request.sPort = 18109;
			try
			{
				Assert.Equal(0u, monitor.GetStatID("latency"));
				Assert.Equal("", monitor.GetValue("last run"));
				Assert.Equal(PSMonScriptObj.MonitorStatusCodes.msUNKNOWN, monitor.GetMonitorStatus("pc1", "Ping", 1));
				Assert.Single(monitor.GetServerList());
			}
			finally
			{
				Request.sPort = port;
			}
		}
	}
}
