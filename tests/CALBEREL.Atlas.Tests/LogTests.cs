/*
 * Checks that ATLogBridgeToATLoggingEx forwards each call to the wrapped trace log with the event
 * type given in the call. It also checks that calls below the log's level are dropped and how
 * asserts and alerts are formatted, by collecting every line written to a temporary trace
 * listener. A second test checks what the verifier returns for null.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using CALBEREL.Atlas.Log;
using CALBEREL.Atlas.Resource;
using Xunit;

namespace CALBEREL.Atlas.Tests
{
    public class LogTests
    {
        /// <summary>
        /// Only WriteLine is recorded, so each log entry becomes one list item; the lock guards the
        /// list against entries written from other threads.
        /// </summary>
        private class CaptureListener : TraceListener
        {
            public readonly List<string> Lines = new List<string>();
            public override void Write(string a_message) { }
            public override void WriteLine(string a_message)
            {
                lock (Lines)
                {
                    Lines.Add(a_message);
                }
            }
        }

        [Fact]
        public void Bridge_PassesLevelAndEventTypeToWrappedLog()
        {
            var listener = new CaptureListener();
            // Trace listeners are global to the process, so this one is removed in finally and its
            // lines are filtered by the log's name below.
            Trace.Listeners.Add(listener);
            try
            {
                var bridge = new ATLogBridgeToATLoggingEx(new ATTraceLog("bridge-test", ATLogLevel.Information));

                bridge.LOG_WARNING("src", new ATFormatString("value {0}", 1));
                // The event type passed here, not the ERROR method, decides the level word
                // written, as the check on lines[1] shows.
                bridge.LOG_ERROR(ATLogEventType.Information, "src", "count {0}", 5);
                // Debug is below the log's Information level, so this call writes nothing; six
                // calls therefore yield the five lines counted below.
                bridge.LOG_DEBUG("src", "too verbose");
                bridge.Fail("Billing", "unreachable");
                bridge.LOG_ALERT(ATLogEventType.Warning, "Billing", "paper low");
                bridge.LOG_ALERT(ATLogEventType.Information, "Billing", "tray {0} empty", 2);

                var lines = listener.Lines.Where(l => l.Contains("[bridge-test]")).ToList();
                // The lines come in call order: the warning, the error, the assert from Fail, then
                // the two alerts.
                Assert.Equal(5, lines.Count);
                // Carriage returns are removed so the checks hold whether the newline is \r\n or
                // \n.
                Assert.EndsWith("ASSERT: Billing\nunreachable", lines[2].Replace("\r", ""));
                Assert.Contains("Warning [bridge-test]", lines[3]);
                Assert.Contains("Information [bridge-test]", lines[4]);
                Assert.EndsWith("Billing\ntray 2 empty", lines[4].Replace("\r", ""));
                Assert.Contains("Warning [bridge-test]", lines[0]);
                Assert.EndsWith("src\nvalue 1", lines[0].Replace("\r", ""));
                Assert.Contains("Information [bridge-test]", lines[1]);
                Assert.EndsWith("count 5", lines[1]);
                Assert.False(((IATLoggingEx)bridge).IsLogEnabled(ATLogLevel.Debug));
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }
        }

        [Fact]
        public void Verify_GivesDefaultLogForNull()
        {
            var own = new ATTraceLog("own");
            // A given log comes back as the same instance; null gives some non-null default
            // instead.
            Assert.Same(own, ATLogVerifier.Verify(own));
            Assert.NotNull(ATLogVerifier.Verify(null));
        }
    }
}
