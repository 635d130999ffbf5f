/*
 * Main collects parsed alerts into one list that it shares with ForwardAlerts. Each blank line,
 * and the end of input, triggers ForwardAlerts, which runs AlertFilter over that same list and
 * looks up each remaining alert's policy to print it. It then empties the list, so every batch
 * starts fresh.
 */
using System;
using System.Collections.Generic;
using Torritix.Services.Ph.Ome.AlertFiltering;
using Torritix.Services.PHome.SharedLibrary;

namespace Torritix.Services.PHome.Example
{
    // Does the host service's part: reads alerts from standard input, one a line,
    // AlertId|EnterpriseOID|SpecificOID|DeviceTypeId|Message, and at a blank line or
    // at the end of the input prints the alerts that AlertFilter forwards.
    public static class Program
    {
        public static void Main()
        {
            var alerts = new List<PhoneHomeAlertsResult>();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (String.IsNullOrWhiteSpace(line))
                {
                    ForwardAlerts(alerts);
                    continue;
                }

                // A count of 5 keeps any further '|' inside the message, so "1|x|2|3|a|b" gives
                // Message "a|b". A line with fewer than four separators throws
                // IndexOutOfRangeException, and a non-numeric AlertId throws FormatException.
                var fields = line.Split(new[] { '|' }, 5);
                alerts.Add(new PhoneHomeAlertsResult
                {
                    AlertId = Int32.Parse(fields[0]),
                    EnterpriseOID = fields[1],
                    SpecificOID = ParseOptional(fields[2]),
                    DeviceTypeId = ParseOptional(fields[3]),
                    Message = fields[4]
                });
            }

            // Sends a final batch when input ends without a blank line.
            ForwardAlerts(alerts);
        }

        /// <summary>
        /// Blank or whitespace gives null, any other text goes to Int32.Parse, so "abc" throws
        /// FormatException.
        /// </summary>
        private static int? ParseOptional(string field)
        {
            return String.IsNullOrWhiteSpace(field) ? (int?)null : Int32.Parse(field);
        }

        private static void ForwardAlerts(List<PhoneHomeAlertsResult> alerts)
        {
            // Consecutive blank lines reach here with an empty list and send nothing.
            if (alerts.Count == 0)
            {
                return;
            }

            // The loop below reads the same list, so only what FilterAlerts leaves in it is
            // printed.
            AlertFilter.Instance.FilterAlerts(alerts);
            foreach (var alert in alerts)
            {
                var policy = AlertFilter.Instance.GetAlertPolicy(alert);
                // A null policy concatenates as empty text, printing "Forward alert 7:  ".
                Console.WriteLine("Forward alert " + alert.AlertId + ": " + policy?.Severity + " " + policy?.Description);
            }

            // Without this the next batch would resend these alerts.
            alerts.Clear();
        }
    }
}
