using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ChromePickerBroker.Tests
{
	// The Garvetro jobs, each through the broker exe, with the Garvetro stand-in running.
	public class StandInTests : IClassFixture<StandIn>
	{
		/// <summary>
		/// The DOI in this record is what the duplicate checks later look for.
		/// </summary>
		const string Ris = "TY  - JOUR\r\nTI  - Picked\r\nDO  - 10.1000/picked.1\r\nER  - \r\n";

		/// <summary>
		/// SendImportEx replies with a JSON object holding result and referenceId.
		/// </summary>
		static string ImportEx(string text)
		{
			var reply = JObject.Parse(Broker.Send(Broker.Message("SendImportEx", "RIS", text)));
			Assert.Equal("1", (string)reply["result"]);
			return (string)reply["referenceId"];
		}

		[Fact]
		public void Imports_AreTakenByGarvetro_AndTitleDataGoesToTheNamedReference()
		{
			Assert.Equal(Broker.Reply("Success", "true"), Broker.Send(Broker.Message("SendImport", "RIS", Ris)));
			Assert.Equal(Broker.Reply("Success", "true"), Broker.Send(Broker.Message("CreateNewReference", "BibTeX", "@book{picked, title={Picked}}")));
			Assert.Equal(Broker.Reply("Success", "true"), Broker.Send(Broker.Message("SendHunterImport", "", Ris)));
			Assert.Equal(Broker.Reply("Success", "false"), Broker.Send(Broker.Message("SendImport", "RIS", "")));

			string id = ImportEx(Ris);
			// SendTitleData replies "1" or "0" rather than true or false.
			Assert.Equal(Broker.Reply("Success", "1"), Broker.Send(Broker.Message("SendTitleData", "Abstract", "An abstract", id)));
			Assert.Equal(Broker.Reply("Success", "0"), Broker.Send(Broker.Message("SendTitleData", "Abstract", "An abstract", "no-such-id")));
		}

		[Fact]
		public void Questions_AboutImportedReferences()
		{
			string id = ImportEx(Ris);
			// These questions are answered under the msg GarvetroRunningState.
			Assert.Equal(Broker.Reply("GarvetroRunningState", "true"), Broker.Send(Broker.Message("ContainsGarvetroEntityId", "", id)));
			Assert.Equal(Broker.Reply("GarvetroRunningState", "false"), Broker.Send(Broker.Message("ContainsGarvetroEntityId", "", "no-such-id")));
			Assert.Equal(Broker.Reply("GarvetroRunningState", "true"), Broker.Send(Broker.Message("IsIdentifierAlreadyInProject", "", "10.1000/picked.1")));
			Assert.Equal(Broker.Reply("GarvetroRunningState", "false"), Broker.Send(Broker.Message("IsIdentifierAlreadyInProject", "", "10.1000/other")));

			// The reply maps each identifier asked about to true or false.
			var found = JObject.Parse(Broker.Send(Broker.Message("IsIdentifierAlreadyInProjectExtended", "", new JArray("10.1000/picked.1", "10.1000/other").ToString())));
			Assert.True(JToken.DeepEquals(new JObject { { "10.1000/picked.1", true }, { "10.1000/other", false } }, found));
		}

		[Fact]
		public void Questions_AboutGarvetro_ReplyWhatItHolds()
		{
			Assert.True(JToken.DeepEquals(StandIn.Data["projects"], JArray.Parse(Broker.Send(Broker.Message("GetProjects")))));
			Assert.True(JToken.DeepEquals(StandIn.Data["isbnTransformers"], JArray.Parse(Broker.Send(Broker.Message("GetIsbnTransformers")))));
			// The values are joined by ';' in the order the names were asked.
			Assert.Equal(Broker.Reply("GetGarvetroSettings", "de;APA"), Broker.Send(Broker.Message("GetGarvetroSettings", "", "Language;CitationStyle")));
			var userName = JObject.Parse(Broker.Send(Broker.Message("GetGarvetroSettings", "", "UserName")));
			Assert.Equal((string)StandIn.Data["settings"]["UserName"], (string)userName["value"]);
		}

		[Fact]
		public void Questions_WhenTheWindowIsThereButThePipeFails_AreAnsweredAsWithoutGarvetro()
		{
			string pipe = Directory.GetFiles("/tmp", "CoreFxPipe_Garvetro4PickerPipe*").Single();
			File.Move(pipe, pipe + ".away");
			try
			{
				Assert.Equal(Broker.Reply("GarvetroRunningState", "false"), Broker.Send(Broker.Message("ContainsGarvetroEntityId", "", "no-such-id")));
				Assert.Equal("[]", Broker.Send(Broker.Message("GetProjects")));
			}
			finally
			{
				File.Move(pipe + ".away", pipe);
			}
		}

		[Fact]
		public void Commands_OnImportedReferences()
		{
			string id = ImportEx(Ris);
			Assert.Equal(Broker.Reply("Success", "true"), Broker.Send(Broker.Message("ShowGarvetroEntity", "", id)));
			Assert.Equal(Broker.Reply("Success", "false"), Broker.Send(Broker.Message("ShowGarvetroEntity", "", "no-such-id")));
			Assert.Equal(Broker.Reply("Success", "true"), Broker.Send(Broker.Message("CreateImportGroup", "", new JArray(id).ToString())));
			// One unknown id fails the whole group.
			Assert.Equal(Broker.Reply("Success", "false"), Broker.Send(Broker.Message("CreateImportGroup", "", new JArray(id, "no-such-id").ToString())));
		}
	}
}
