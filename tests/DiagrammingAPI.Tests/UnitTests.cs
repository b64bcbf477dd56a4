/*
 * Checks the library's helpers without starting a server: choosing a registered server and API
 * version, parsing license JSON, filtering and converting log entries, and turning text or objects
 * into JSON lists and objects.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DiagrammingAPI.Tests
{
    public class ServerRegistryInfoTests
    {
        [Fact]
        public void HighestVersionThatListsTheApiIsChosen()
        {
            // Versions compare numerically by part, so 1.10 beats 1.9.2 for API 3. Of the two 1.10
            // entries, the first listed, b, is chosen.
            var servers = new List<ServerRegistryInfo>
            {
                ServerRegistryInfo.MakeServerRegistryInfo("1.9.2", "2,3", "a"),
                ServerRegistryInfo.MakeServerRegistryInfo("1.10", "3", "b"),
                ServerRegistryInfo.MakeServerRegistryInfo("2.0", "4", "c"),
                ServerRegistryInfo.MakeServerRegistryInfo("1.10", "3", "d"),
            };
            Assert.Equal("b", ServerRegistryInfo.GetCompatibleServerInfo(servers, 3).ServerPath);
            // Only 1.9.2 lists API 2, so it wins despite its lower version. No server lists 5,
            // which gives null, not a throw.
            Assert.Equal("a", ServerRegistryInfo.GetCompatibleServerInfo(servers, 2).ServerPath);
            Assert.Null(ServerRegistryInfo.GetCompatibleServerInfo(servers, 5));
            Assert.Throws<ArgumentNullException>(() => ServerRegistryInfo.GetCompatibleServerInfo(null, 3));
        }

        [Fact]
        public void TargetApiIsTheHighestSupportedInRange()
        {
            // Parts that are not numbers are dropped from both strings: "7.x.3" becomes "7.3" and
            // the APIs become "2,3,6".
            var server = ServerRegistryInfo.MakeServerRegistryInfo("7.x.3", "2,x,3,6", "p");
            Assert.Equal("2,3,6", server.SupportedApis);
            Assert.Equal("7.3", server.Version);
            // The target is the highest listed API in the range: of 2,3,6, only 2 and 3 lie
            // between 2 and 4, giving 3. An empty match throws EditorException, and a lower bound
            // above the upper throws ArgumentException.
            Assert.Equal(3, server.GetTargetApi(2, 4));
            Assert.Throws<EditorException>(() => server.GetTargetApi(4, 5));
            Assert.Throws<ArgumentException>(() => server.GetTargetApi(4, 2));
        }
    }

    public class LicenseStatusInfoTests
    {
        [Theory]
        [InlineData("", "LicenseInfo JSON is empty")]
        [InlineData("{not json", "Failed to parse license JSON")]
        [InlineData("null", "Failed to parse license JSON (2)")]
        [InlineData("{\"returnCode\":7,\"message\":\"License server down\"}", "License server down")]
        [InlineData("{\"returnCode\":7}", "License retrieval failed.")]
        public void BadLicenseJsonThrows(string json, string message)
        {
            // Each case has its own message: empty text, unparsable text, JSON null with its "(2)"
            // variant, and a returnCode of 7 that uses the given message or a fixed default when
            // there is none.
            Assert.Equal(message, Assert.Throws<EditorException>(() => new LicenseStatusInfo(json)).Message);
        }
    }

    public class LogTests
    {
        [Fact]
        public void LevelFilterAndTruncation()
        {
            var got = new List<LogItem>();
            // With a Warn filter, the Error and Warn entries reach the callback and the Info entry
            // is dropped.
            var writer = new LogWriter(got.Add, LogEntryType.Warn);
            string longBody = new string('x', LogWriter.StringLengthMax + 10);
            writer.Write(LogEntryType.Error, "C", longBody);
            writer.Write(LogEntryType.Warn, "C", longBody);
            writer.Write(LogEntryType.Info, "C", "dropped");
            Assert.Equal(2, got.Count);
            Assert.Equal(longBody, got[0].MessageBody);
            // Only the Warn entry is cut: the Error body keeps all StringLengthMax + 10
            // characters, while the Warn body is cut to StringLengthMax and ends in "...".
            Assert.Equal(longBody.Substring(0, LogWriter.StringLengthMax) + "...", got[1].MessageBody);
        }

        [Fact]
        public void EntriesFromAnotherThreadWaitForTheCreatingThread()
        {
            var got = new List<LogItem>();
            var writer = new LogWriter(got.Add);
            var other = new System.Threading.Thread(() => writer.Write(LogEntryType.Info, "T", "from another thread"));
            other.Start();
            other.Join();
            // The other thread's entry is held until the creating thread writes, and then both are
            // delivered with the held one first.
            Assert.Empty(got);
            writer.Write(LogEntryType.Info, "T", "from this thread");
            Assert.Equal(new[] { "from another thread", "from this thread" }, got.ConvertAll(i => i.MessageBody));
        }

        [Fact]
        public void EditorLogEntryBecomesLogItem()
        {
            // The date text starts with "@" and is an ISO UTC time with milliseconds, and the
            // level "warn" becomes LogEntryType.Warn.
            var entry = new Dictionary<string, object> { ["date"] = "@2026-12-13T17:00:00.250Z", ["level"] = "warn", ["body"] = "low memory" };
            var item = new LogItem(entry, "E1");
            Assert.Equal(new DateTime(2026, 12, 13, 17, 0, 0, 250, DateTimeKind.Utc), item.Timestamp.ToUniversalTime());
            Assert.Equal(LogEntryType.Warn, item.EntryType);
            Assert.Equal("E1", item.Context);
            Assert.Equal("low memory", item.MessageBody);

            entry["level"] = "loud";
            // An unknown level, a missing level and an empty JObject all throw EditorException,
            // and both dictionaries and JObjects are accepted as input.
            Assert.Throws<EditorException>(() => new LogItem(entry, "E1"));
            entry.Remove("level");
            Assert.Throws<EditorException>(() => new LogItem(entry, "E1"));
            Assert.Throws<EditorException>(() => new LogItem(new JObject(), "E1"));
        }
    }

    public class JsonTests
    {
        [Fact]
        public void JsonToListTakesArraysValuesAndPlainText()
        {
            // Empty text gives an empty list. A JSON array gives its items, with integers as long
            // and objects as JObject. A single JSON value, or text that is not JSON, becomes a
            // one-item list.
            Assert.Empty(Utility.JsonToList(""));
            List<object> items = Utility.JsonToList("[1,\"a\",{\"k\":true}]");
            Assert.Equal(3, items.Count);
            Assert.Equal(1L, items[0]);
            Assert.Equal("a", items[1]);
            Assert.True((bool)((JObject)items[2])["k"]);
            Assert.Equal(new object[] { true }, Utility.JsonToList("true"));
            Assert.Equal(new object[] { "plain text" }, Utility.JsonToList("plain text"));
        }

        [Fact]
        public void ToJObjectCases()
        {
            var jobject = new JObject { ["a"] = 1 };
            // An existing JObject comes back as the same instance, and JSON object text is parsed.
            // Null and empty give an empty object, and other objects are converted by their
            // properties. Plain text or an array throws a JsonException.
            Assert.Same(jobject, RpcRequest.ToJObject(jobject));
            Assert.Equal(2, (int)RpcRequest.ToJObject("{\"b\":2}")["b"]);
            Assert.Empty(RpcRequest.ToJObject(null));
            Assert.Empty(RpcRequest.ToJObject(""));
            Assert.Equal("x", (string)RpcRequest.ToJObject(new { c = "x" })["c"]);
            Assert.ThrowsAny<JsonException>(() => RpcRequest.ToJObject("plain text"));
            Assert.ThrowsAny<JsonException>(() => RpcRequest.ToJObject("[1]"));
        }
    }
}
