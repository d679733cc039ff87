/*
 * Checks rules of the channel library that need no running server. These cover composing its
 * channels from a folder with the program's log, building faults from exceptions, and cutting
 * handshake tokens. They also cover writing an UpdateFault to the log and reading results and
 * product lists out of JSON replies.
 */
using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Reflection;
using System.ServiceModel;
using Common;
using Common.Interfaces;
using NonWindowsCommon;
using PrivoVik;
using PrivoVik.Faults;
using PrivoVik.Models;
using Xunit;

namespace Tests.PrivoVik
{
    public class ChannelCompositionTests
    {
        [Fact]
        public void ChannelsComposeFromTheFolderWithTheProgramsLog()
        {
            // A fresh folder for each run, so only the two copies made here are found.
            string folder = Path.Combine(Path.GetTempPath(), "compose-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string dll = typeof(IUpdate).Assembly.Location;
            File.Copy(dll, Path.Combine(folder, "PrivoVik.dll"));
            // A second copy would export every channel twice; the exclude mask drops it.
            File.Copy(dll, Path.Combine(folder, "PrivoVik.Old.dll"));

            // Takes every *.dll in the folder except those matching *.Old.dll.
            var catalog = new SelectiveDirectoryCatalogBuilder(folder, "*.dll", new[] { "*.Old.dll" }).BuildCatalog();
            var container = new CompositionContainer(catalog);
            var log = new TextLog(new StringWriter());
            var batch = new CompositionBatch();
            // Adds the log as a shared ILog export, so every channel that imports ILog receives
            // this very instance.
            batch.AddPart(new ManualMefExport(typeof(ILog), CreationPolicy.Shared, log));
            container.Compose(batch);

            // Assert.Same shows that each of the three channels got the program's log rather than
            // a log of its own.
            Assert.Same(log, LoggerOf(container.GetExportedValue<IUpdate>()));
            Assert.Same(log, LoggerOf(container.GetExportedValue<IDataService>()));
            Assert.Same(log, LoggerOf(container.GetExportedValue<IHandshaking>()));
        }

        static object LoggerOf(object channel)
        {
            // Logger is a non-public instance property, so it is read through reflection.
            return channel.GetType().GetProperty("Logger", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(channel);
        }
    }

    public class FaultRulesTests
    {
        /// <summary>
        /// Throwing and catching gives the exception a stack trace, so the fault's stack entries
        /// are not null.
        /// </summary>
        static Exception Thrown(Exception e)
        {
            try { throw e; } catch (Exception caught) { return caught; }
        }

        [Fact]
        public void ThrowJoinsTheMessageChainAndCutsTheInnerExceptionTail()
        {
            // The outer message "Outer. See inner exception" loses its "See inner exception" tail
            // and its period, giving "Outer, due to: Inner"; there is one stack entry for each
            // exception in the chain.
            var e = Thrown(new InvalidOperationException("Outer. See inner exception", Thrown(new IOException("Inner"))));

            var fault = UpdateFault.Throw(e, "Saving failed");
            Assert.Equal("Outer, due to: Inner", fault.Detail.Exception);
            Assert.Equal(2, fault.Detail.StackTraces.Length);
            Assert.NotNull(fault.Detail.StackTraces[1]);
            Assert.Equal("Saving failed", fault.Reason.ToString());

            // An exception with no inner keeps its whole message, even with "See inner exception"
            // in it; with the flag false there are no stacks, and a null reason becomes "See
            // detail".
            var bare = UpdateFault.Throw(new Exception("Outer. See inner exception for details"), null, false);
            Assert.Equal("Outer. See inner exception for details", bare.Detail.Exception);
            Assert.Null(bare.Detail.StackTraces);
            Assert.Equal("See detail", bare.Reason.ToString());
        }

        [Fact]
        public void RethrowDropsStacksUnlessAskedAndTakesTheNewReason()
        {
            var remote = new FaultException<UpdateFault>(new UpdateFault("boom", new[] { "at Remote()" }), new FaultReason("remote"));

            // Rethrow takes the new reason and keeps the exception text, but drops the stacks
            // unless asked to keep them.
            var dropped = UpdateFault.Rethrow(remote, "local");
            Assert.Equal("local", dropped.Reason.ToString());
            Assert.Equal("boom", dropped.Detail.Exception);
            Assert.Null(dropped.Detail.StackTraces);
            // The remote fault's own detail still has its stacks after the rethrow.
            Assert.NotNull(remote.Detail.StackTraces);

            var kept = UpdateFault.Rethrow(remote, "local", true);
            Assert.Equal(new[] { "at Remote()" }, kept.Detail.StackTraces);
        }

        [Fact]
        public void HandshakeFaultCutsTheTokenAtFifty()
        {
            // A 60-character token is cut to its first 50 characters, a shorter one is kept whole,
            // and null stays null.
            var token = new string('t', 60);
            Assert.Equal(new string('t', 50), HandshakeFault.Throw("bad", token).Detail.Token);
            Assert.Equal("short", HandshakeFault.Throw("bad", "short").Detail.Token);
            Assert.Null(HandshakeFault.Throw("bad", null).Detail.Token);
        }

        [Fact]
        public void ExceptionReportOfAnUpdateFaultWritesMessageAndStacks()
        {
            var text = new StringWriter();
            ILog log = new TextLog(text);
            // "{0}" in the stack text appears as is in the output, so the text is written without
            // being used as a format string.
            log.ExceptionReport(new UpdateFault("disk full", new[] { "at Save() {0}" }), "Upload");

            // Each line ends with a category tag and its text; the context "Upload" prefixes the
            // exception message.
            var lines = text.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            Assert.EndsWith("[Common.Exception] Upload: disk full", lines[0]);
            Assert.EndsWith("[Common.StackTrace] at Save() {0}", lines[1]);
        }
    }

    public class ModelRulesTests
    {
        [Fact]
        public void ExtractResultReadsTheKeyOrGivesNull()
        {
            // The key defaults to "Result", a number comes back as its text "42", and a missing
            // key gives null.
            Assert.Equal("42", DataChannel.ExtractResult("{\"Result\":42}"));
            Assert.Equal("x", DataChannel.ExtractResult("{\"Desc\":\"x\"}", "Desc"));
            Assert.Null(DataChannel.ExtractResult("{\"Other\":1}"));
            // ExtractResults reads the "Results" array and gives null when it is absent.
            Assert.Equal(new[] { "a", "b" }, DataChannel.ExtractResults("{\"Results\":[\"a\",\"b\"]}"));
            Assert.Null(DataChannel.ExtractResults("{}"));
        }

        [Fact]
        public void ProductIdSplitsIntoProducts()
        {
            // Products splits ProductId on commas and follows it when ProductId is set again.
            var pack = new StoreRequestPackage { ProductId = "A,B" };
            Assert.Equal(new[] { "A", "B" }, pack.Products);
            pack.ProductId = "C";
            Assert.Equal(new[] { "C" }, pack.Products);
        }
    }
}
