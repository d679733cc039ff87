/*
 * Exercises the three channels against the update server started by the class fixture. xUnit
 * builds the class once per test, so each test composes its own container with a fresh
 * StringWriter log. Tests first take a token from NewToken and pass it to later calls. The catalog
 * targets firmware 1203 and calibration 507 for PN-100. NoServerTests composes the channels with
 * no server fixture to show how each channel reports a failed call.
 */
using System;
using System.IO;
using System.IO.Hashing;
using System.Linq;
using System.ServiceModel;
using Common;
using PrivoVik;
using PrivoVik.Faults;
using PrivoVik.Models;
using Xunit;

namespace Tests.PrivoVik
{
    public class ServerTests : IClassFixture<UpdateServerFixture>
    {
        readonly UpdateServerFixture Server;
        readonly StringWriter Log = new StringWriter();
        readonly IUpdate Update;
        readonly IDataService Data;
        readonly IHandshaking Handshaking;

        public ServerTests(UpdateServerFixture server)
        {
            Server = server;
            // Composes the channels as the program does, with the log writing into Log so the
            // tests can check what the channels wrote.
            var container = UpdateServerFixture.Compose(new TextLog(Log));
            Update = container.GetExportedValue<IUpdate>();
            Data = container.GetExportedValue<IDataService>();
            Handshaking = container.GetExportedValue<IHandshaking>();
        }

        static string Query(string serial, string firmware, string calibration)
        {
            // Builds the update check query for part PN-100 from the device's serial and reported
            // versions.
            return "{\"Serial\":\"" + serial + "\",\"FirmwareVersion\":\"" + firmware + "\",\"CalibrationVersion\":\"" + calibration + "\",\"PartNumber\":\"PN-100\"}";
        }

        static int Crc(byte[] data)
        {
            // Crc32 gives an unsigned value; the unchecked cast keeps its bits as the int the file
            // types carry, so a CRC above int.MaxValue becomes negative.
            return unchecked((int)Crc32.HashToUInt32(data));
        }

        [Fact]
        public void HandshakeIssuesATokenAndNegotiatesFromTheOffer()
        {
            string token = Handshaking.NewToken("Linux");
            // From the three offered ciphers the server picks AES128, while an offer of only DES
            // fails with the reason prefixed "Negotiate failed on remote:".
            Assert.Equal("AES128", Handshaking.Negotiate("DES, AES128, AES256", token));

            var none = Assert.Throws<FaultException<UpdateFault>>(() => Handshaking.Negotiate("DES", token));
            Assert.Equal("Negotiate failed on remote: Negotiation failed", none.Reason.ToString());
        }

        [Fact]
        public void OutOfDateDeviceGetsTargetsUntilASuccessfulReceipt()
        {
            string token = Handshaking.NewToken("Linux");
            var installation = Update.CheckForUpdates(token, Query("1001", "12.01", "5.01"));
            // Each item reads as identifier:metadata, where the metadata is the file name on the
            // server.
            Assert.Equal(new[] { "1203:firmware-1203.bin", "507:calibration-507.bin" },
                installation.Items.Cast<NamedUpdateItem>().Select(i => i.Identifier + ":" + i.Metadata));

            // A failed receipt leaves serial 1001 out of date, so the same two items come back.
            Update.InstallationReceipt(installation.InstallationId, false, "cable pulled", token);
            installation = Update.CheckForUpdates(token, Query("1001", "12.01", "5.01"));
            Assert.Equal(2, installation.Items.Count);

            // A successful receipt answers "Success"; afterwards 1001 gets no items even with the
            // old versions, and 1002, already at the targets, gets none.
            Assert.Equal("Success", DataChannel.ExtractResult(Update.InstallationReceipt(installation.InstallationId, true, "", token)));
            Assert.Empty(Update.CheckForUpdates(token, Query("1001", "12.01", "5.01")).Items);
            Assert.Empty(Update.CheckForUpdates(token, Query("1002", "12.03", "5.07")).Items);

            // Update.Log appends the given JSON text to the server's log.txt.
            Update.Log("{\"Serial\":\"1001\",\"Text\":\"updated\"}");
            Assert.Contains("{\"Serial\":\"1001\",\"Text\":\"updated\"}", File.ReadAllText(Path.Combine(Server.DataFolder, "log.txt")));
        }

        [Fact]
        public void FilesComeBackWithContentAndChecksum()
        {
            string token = Handshaking.NewToken("Linux");
            byte[] bytes = { 1, 2, 3, 250 };
            var receipt = Data.Submit(new ImmediateFile { Token = token, Filename = "a.bin", Length = 4, Checksum = Crc(bytes), FileData = bytes });
            Assert.Equal((int)DataResultCode.Success, receipt.ResultCode);
            Assert.Equal(bytes, Data.Retrieve(new FileRequest { Token = token, Filename = "a.bin" }).Data);

            // 100000 bytes of i * 7 cut to a byte are sent as a stream, and the server keeps the
            // length and CRC with the file.
            var big = Enumerable.Range(0, 100000).Select(i => (byte)(i * 7)).ToArray();
            receipt = Data.SubmitAsync(new StreamedFile { Token = token, Filename = "b.bin", Length = big.Length, Checksum = Crc(big), Stream = new MemoryStream(big) });
            Assert.Equal((int)DataResultCode.Success, receipt.ResultCode);
            // The retrieved file is disposable and carries its stream together with the length and
            // checksum.
            using (var file = Data.RetrieveAsync(new FileRequest { Token = token, Filename = "b.bin" }))
            {
                var got = new MemoryStream();
                file.Stream.CopyTo(got);
                Assert.Equal(big, got.ToArray());
                Assert.Equal(big.Length, file.Length);
                Assert.Equal(Crc(big), file.Checksum);
            }

            // Asking for a file that does not exist raises the data channel's fault.
            var missing = Assert.Throws<FaultException<UpdateFault>>(() => Data.RetrieveAsync(new FileRequest { Token = token, Filename = "none.bin" }));
            Assert.StartsWith("Retrieval failed on remote", missing.Reason.ToString());
        }

        [Fact]
        public void QueryAnswersDescriptionsAssociationsAndGenericSubmissions()
        {
            string token = Handshaking.NewToken("Linux");
            // Firmware is asked for by number (1203) and calibration by string ("507"); both forms
            // are answered.
            Assert.Equal("Firmware 12.03: faster start-up", DataChannel.ExtractResult(Data.Query(token, "{\"Firmware\":1203}")));
            Assert.Equal("Calibration 5.07 for PN-100", DataChannel.ExtractResult(Data.Query(token, "{\"Calibration\":\"507\"}")));

            Data.MakeAssociations("{\"Serial\":\"2001\",\"Products\":[\"A\",\"B\"]}");
            Data.MakeAssociations("{\"Serial\":\"2001\",\"Products\":[\"B\",\"C\"]}");
            // The two association calls merge: A,B then B,C gives A,B,C with B only once.
            Assert.Equal(new[] { "A", "B", "C" }, DataChannel.ExtractResults(Data.Query(token, "{\"Associations\":\"2001\"}")));

            // SubmitGeneric answers the stored entry's number, and a Generic query for that number
            // gives back the text as submitted.
            string number = DataChannel.ExtractResult(Data.SubmitGeneric("{\"Note\":\"hi\"}"));
            Assert.Equal("{\"Note\":\"hi\"}", DataChannel.ExtractResult(Data.Query(token, "{\"Generic\":" + number + "}")));
        }

        [Fact]
        public void SetupPurchaseAnswersUnpaid()
        {
            // Setting up a purchase for an unpaid product is answered with a fault whose detail
            // says so.
            var unpaid = Assert.Throws<FaultException<UpdateFault>>(() => Data.SetupPurchase(new StoreRequestPackage { Serial = "1001", ProductId = "A" }));
            Assert.Contains("unpaid", unpaid.Detail.Exception);
        }

        [Fact]
        public void ARefusedTokenComesBackAsTheChannelsFault()
        {
            // With a forged token the update channel gives its own reason, keeps the server's "not
            // issued" text in the detail, and logs the caught exception.
            var update = Assert.Throws<FaultException<UpdateFault>>(() => Update.CheckForUpdates("forged", Query("1001", "1", "1")));
            Assert.Equal("CheckForUpdates Failed on Server", update.Reason.ToString());
            Assert.Contains("not issued", update.Detail.Exception);
            Assert.Contains("UpdateChannel caught exception running remote CheckForUpdates!", Log.ToString());

            // The data channel words the same refusal differently, as "Query failed on remote:
            // Token refused".
            var data = Assert.Throws<FaultException<UpdateFault>>(() => Data.Query("forged", "{\"Firmware\":1203}"));
            Assert.Equal("Query failed on remote: Token refused", data.Reason.ToString());
        }
    }

    public class NoServerTests
    {
        [Fact]
        public void DataChannelWrapsTheFailureAndUpdateChannelRethrowsIt()
        {
            var log = new StringWriter();
            var container = UpdateServerFixture.Compose(new TextLog(log));

            // With no server, the data channel wraps the connection failure in its UpdateFault.
            Assert.Throws<FaultException<UpdateFault>>(() => container.GetExportedValue<IDataService>().Query("t", "{}"));

            // The update channel logs the failure and then lets the EndpointNotFoundException
            // through unwrapped.
            Assert.Throws<EndpointNotFoundException>(() => container.GetExportedValue<IUpdate>().CheckForUpdates("t", "{}"));
            Assert.Contains("UpdateChannel caught exception running remote CheckForUpdates!", log.ToString());
        }
    }
}
