/*
 * The static constructor writes a three-policy XML file under the test binary directory before any
 * test runs, and the tests check AlertFilter's filtering, policy lookup, event-code extraction and
 * reloading against those policies. The reload test rewrites the same file and puts the original
 * content back in finally, so tests run after it see the first policies.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Torritix.Services.PHome.SharedLibrary;
using Xunit;

namespace Torritix.Services.Ph.Ome.AlertFiltering.Tests
{
    // AlertFilter is one instance for the process: every test that uses it stays in this class.
    public class AlertFilterTests
    {
        private const string PsuSource = "1.3.6.1.4.1.99999.1";
        private const string ArraySource = "1.3.6.1.4.1.99999.2";

        private static readonly string ourPolicyFile =
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "testdata", "conf", "Policy.xml");

        static AlertFilterTests()
        {
            // Creates testdata/conf when it is missing, and does nothing when it exists.
            Directory.CreateDirectory(Path.GetDirectoryName(ourPolicyFile));
            WritePolicies("Power supply failed");
        }

        private static void WritePolicies(string psuDescription)
        {
            // Overwrites the whole file: two PsuSource policies that each have a TrapId and an
            // EventId, and one ArraySource policy with both left blank.
            File.WriteAllText(ourPolicyFile,
                "<Policies>" +
                Policy(PsuSource, "2001", "PSU0001", psuDescription) +
                Policy(PsuSource, "2002", "FAN0001", "Fan failed") +
                Policy(ArraySource, "", "", "Array fault") +
                "</Policies>");
        }

        private static string Policy(string source, string trapId, string eventId, string description)
        {
            // Values go in without escaping, so a description must not contain & or <.
            return "<Policy><EventSourceType>" + source + "</EventSourceType><TrapId>" + trapId +
                   "</TrapId><EventId>" + eventId + "</EventId><Description>" + description + "</Description></Policy>";
        }

        /// <summary>
        /// deviceTypeId defaults to 1, so an alert lacks a device type only when a test passes
        /// null.
        /// </summary>
        private static PhoneHomeAlertsResult Alert(int alertId, string source, int? trapId, string message, int? deviceTypeId = 1)
        {
            return new PhoneHomeAlertsResult
            {
                AlertId = alertId, EnterpriseOID = source, SpecificOID = trapId, DeviceTypeId = deviceTypeId, Message = message
            };
        }

        private static string DescriptionOf(PhoneHomeAlertsResult alert)
        {
            // Gives null instead of throwing when no policy matches.
            return AlertFilter.Instance.GetAlertPolicy(alert)?.Description;
        }

        [Fact]
        public void FilterAlertsKeepsOnlyAlertsThatMatchAPolicyAndHaveADeviceType()
        {
            var alerts = new List<PhoneHomeAlertsResult>
            {
                Alert(1, PsuSource, 2001, "[Event Code:PSU0001] Power supply 1 failed"),
                Alert(2, "1.3.6.1.4.1.12345.1", 2001, "[Event Code:PSU0001] Power supply 1 failed"),
                Alert(3, PsuSource, 2001, "[Event Code:PSU0001] Power supply 1 failed", null),
                Alert(4, "", 2001, "[Event Code:PSU0001] Power supply 1 failed")
            };

            AlertFilter.Instance.FilterAlerts(alerts);

            // Only alert 1 should stay: alert 2 has another source, alert 3 has no device type,
            // and alert 4 has an empty source.
            Assert.Equal(new[] { 1 }, alerts.Select(a => a.AlertId));
        }

        [Fact]
        public void GetAlertPolicyFindsTheMatchingPolicy()
        {
            // Expected to match even with the extra ".0" on the source and the lower-case
            // "fan0001" event code.
            Assert.Equal("Fan failed", DescriptionOf(Alert(1, PsuSource + ".0", 2002, "[Event Code:fan0001] Fan 2")));
            // The policy with a blank TrapId and EventId should match an alert that has no trap
            // and no event code.
            Assert.Equal("Array fault", DescriptionOf(Alert(2, ArraySource, null, "Array degraded")));
        }

        [Fact]
        public void GetAlertPolicyReturnsNullWhenNoPolicyMatches()
        {
            // Trap 2002 paired with event PSU0001 matches neither PsuSource policy.
            Assert.Null(DescriptionOf(Alert(1, PsuSource, 2002, "[Event Code:PSU0001] Power supply 1 failed")));
            Assert.Null(DescriptionOf(Alert(2, ArraySource, 7, "Array degraded")));
            // The blank EventId should not match an alert that carries an event code.
            Assert.Null(DescriptionOf(Alert(3, ArraySource, null, "[Event Code:ARR0001] Array degraded")));
        }

        [Fact]
        public void ExtractEventIdReadsTheEventCode()
        {
            // The label is expected to match in any case and after leading text, giving the text
            // between the colon and the ']'.
            Assert.Equal("PSU0001", AlertFilter.ExtractEventId(Alert(1, PsuSource, 2001, "Host a: [event code:PSU0001] failed")));
            Assert.Equal("", AlertFilter.ExtractEventId(Alert(2, PsuSource, 2001, "Power supply 1 failed")));
            // Without a closing ']' the result is empty.
            Assert.Equal("", AlertFilter.ExtractEventId(Alert(3, PsuSource, 2001, "[Event Code:PSU0001 failed")));
        }

        [Fact]
        public void RewritingThePolicyFileReloadsThePolicies()
        {
            var alert = Alert(1, PsuSource, 2001, "[Event Code:PSU0001] Power supply 1 failed");
            Assert.Equal("Power supply failed", DescriptionOf(alert));
            try
            {
                WritePolicies("Power supply replaced");
                // Polls, because the new description need not show at once.
                Assert.True(WaitFor(() => DescriptionOf(alert) == "Power supply replaced"));
                // An empty Policies element should leave nothing to match.
                File.WriteAllText(ourPolicyFile, "<Policies />");
                Assert.True(WaitFor(() => DescriptionOf(alert) == null));
            }
            finally
            {
                // Restores the first policies, even after a failed assert, for the tests that run
                // later.
                WritePolicies("Power supply failed");
                Assert.True(WaitFor(() => DescriptionOf(alert) == "Power supply failed"));
            }
        }

        /// <summary>
        /// Checks every 100 ms for up to 5 seconds, then checks once more so a change during the
        /// last sleep still counts; returns false on timeout.
        /// </summary>
        private static bool WaitFor(Func<bool> condition)
        {
            var stopwatch = Stopwatch.StartNew();
            while (!condition() && stopwatch.Elapsed < TimeSpan.FromSeconds(5))
            {
                Thread.Sleep(100);
            }

            return condition();
        }
    }
}
