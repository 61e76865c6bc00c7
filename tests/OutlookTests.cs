/*
 * Tests for the Outlook-side client operations. OutlookHealthManager grades a store from recorded
 * results and keeps counts across instances. BelmetraUrlParser splits belmetra URLs.
 * DocumentOperations and ItemOperations read document fields, fetch documents and files from a
 * loopback server, and delete downloads on exit. The download test sets the shared server URL
 * through Base.SetServerUrl before any request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Belmetra.Client;
using Belmetra.Client.Operations;
using Belmetra.Client.Util;
using Xunit;

namespace Belmetra.Tests
{
    public class OutlookHealthTests
    {
        [Fact]
        public void FailuresAndTimeoutsDegradeSuccessRecoversAndCountsAreReadBack()
        {
            // A store id of its own, so the entry in the shared stores.json is this test's alone.
            string url = "pst://test-" + Guid.NewGuid();
            var manager = new OutlookHealthManager();

            manager.RecordOperationResult(url, true, TimeSpan.FromMilliseconds(100), false);
            Assert.False(manager.GetHealth(url).IsDegraded);
            // One failure is enough to mark the store degraded, and the next success clears that
            // mark.
            manager.RecordOperationResult(url, false, TimeSpan.FromMilliseconds(50), false);
            Assert.True(manager.GetHealth(url).IsDegraded);
            Assert.False(manager.GetHealth(url).IsHealthy);
            manager.RecordOperationResult(url, true, TimeSpan.FromMilliseconds(300), false);
            Assert.True(manager.GetHealth(url).IsHealthy);
            Assert.False(manager.GetHealth(url).IsDegraded);

            // A single timeout does not degrade the store, but a second one does.
            manager.RecordOperationResult(url, false, TimeSpan.FromSeconds(2), true);
            Assert.False(manager.GetHealth(url).IsDegraded);
            manager.RecordOperationResult(url, false, TimeSpan.FromSeconds(2), true);
            Assert.True(manager.GetHealth(url).IsDegraded);

            // A fresh manager reads back the stored counts: 2 successes, 2 timeouts and
            // FailureCount 0, even though one failure was recorded before a success. The average
            // is (100 + 300) / 2 = 200 ms, taken from the successes alone.
            var read = new OutlookHealthManager().GetHealth(url);
            Assert.Equal((2, 0, 2, 200.0), (read.SuccessCount, read.FailureCount, read.TimeoutCount, read.AvgDurationMs));
            Assert.True(read.IsDegraded);
        }
    }

    public class OutlookDocumentTests
    {
        [Fact]
        public void UrlParserSplitsUrlsAndRefusesFilePaths()
        {
            // The path is percent-decoded and the query becomes a dictionary. File paths and bare
            // names are not belmetra URLs and give null.
            var url = BelmetraUrlParser.Parse("belmetra://server/docs/q1/report%20one.pdf?id=42&kind=FILE");
            Assert.Equal("/docs/q1/report one.pdf", url.Path);
            Assert.Equal(new Dictionary<string, string> { ["id"] = "42", ["kind"] = "FILE" }, url.Parameters);

            Assert.Null(BelmetraUrlParser.Parse(Path.Combine(Path.GetTempPath(), "report.pdf")));
            Assert.Null(BelmetraUrlParser.Parse("report.pdf"));
        }

        [Fact]
        public void DocumentFieldsGiveAddressesAttributesAndExpectedItem()
        {
            var document = JsonSerializer.Deserialize<Dictionary<string, object>>(
                "{\"title\": \"Offer  March\", \"date\": \"2024-03-05T10:15:00+01:00\"," +
                " \"to\": [\"Bob <bob@example.com>\", \"ann@example.org\"], \"from\": \"carl@example.com\"," +
                " \"extendedAttributes\": {\"pidTagEntryId\": \"00AB\"}}");
            var ops = new DocumentOperations(null, CancellationToken.None);

            // Addresses are taken from "Name <address>" forms or from plain strings, then joined
            // with "; ". A missing field gives an empty string.
            Assert.Equal("bob@example.com; ann@example.org", ops.email(document, "to"));
            Assert.Equal("carl@example.com", ops.email(document, "from"));
            Assert.Equal("", ops.email(document, "cc"));
            // Values come from the nested extendedAttributes object, and an absent key gives null.
            Assert.Equal("00AB", ops.extendedAttribute(document, "pidTagEntryId"));
            Assert.Null(ops.extendedAttribute(document, "pidTagStoreEntryId"));

            var expected = ops.ExpectedOutlookItem(document);
            // The subject keeps the title exactly, double space included, and the date keeps its
            // +01:00 offset. A document with no date gives null.
            Assert.Equal("Offer  March", expected.Subject);
            Assert.Equal(new DateTimeOffset(2024, 3, 5, 10, 15, 0, TimeSpan.FromHours(1)), expected.Date);
            Assert.Null(ops.ExpectedOutlookItem(new Dictionary<string, object>()).Date);
        }

        [Fact]
        public async Task DocumentAndItemFileComeFromTheServerAndExitDeletesTheFile()
        {
            var server = LoopbackServer.Start(context =>
            {
                // The server answers only the escaped document id "a%2Fb" and download id 42.
                // Anything else gets 404.
                string body = context.Request.RawUrl switch
                {
                    "/api/document/a%2Fb" => "{\"title\": \"Offer\"}",
                    "/api/download/42" => "file content",
                    _ => null
                };
                context.Response.StatusCode = body == null ? 404 : 200;
                if (body != null)
                    context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(body));
            }, out string url);
            Base.SetServerUrl(url);

            var document = await new DocumentOperations(null, CancellationToken.None).Document("a/b");
            Assert.Equal("Offer", document["title"].ToString());
            // A 404 makes Document return null, while DownloadItemSync throws.
            Assert.Null(await new DocumentOperations(null, CancellationToken.None).Document("missing"));
            string file = ItemOperations.DownloadItemSync(new Item("42", "report.pdf", "FILE", null), CancellationToken.None);
            // The file is saved under the item's name, with the response body as its content.
            Assert.Equal(("report.pdf", "file content"), (Path.GetFileName(file), File.ReadAllText(file)));
            Assert.ThrowsAny<Exception>(() => ItemOperations.DownloadItemSync(new Item("7", "gone.pdf", "FILE", null), CancellationToken.None));
            server.Stop();

            ItemOperations.OnExit();
            Assert.False(File.Exists(file));
        }
    }
}
