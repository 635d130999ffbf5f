using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Torritix.Services.PHome.Log;
using Torritix.Services.PHome.SharedLibrary;
using Torritix.Services.PHome.Setting;

namespace Torritix.Services.Ph.Ome.AlertFiltering
{
    public class AlertFilter
    {
        private static object ourInstanceLock = new object();

        private static Logger ourLogger = Logger.GetInstance();

        private List<PoliciesPolicy> myPolicies;
        private object myPolicyLock = new object();

        private const string OmeEventIdText = "[Event Code:";

        private const string PolicyFilenameText = "Policy.xml";

        private static AlertFilter ourInstance;
        
        private AlertFilter()
        {
            var policyLocation = GetPolicyLocation();
            if (!String.IsNullOrWhiteSpace(policyLocation))
            {
                var policyWatcher = new FileSystemWatcher(policyLocation, PolicyFilenameText);
                policyWatcher.Changed += PolicyChanged;
                policyWatcher.Created += PolicyChanged;
                policyWatcher.Deleted += PolicyChanged;
                policyWatcher.EnableRaisingEvents = true;
            }

            LoadAlertPolicies();
        }

        private static string GetPolicyLocation(bool includeFilename = false)
        {
            var policyLocation = Settings.GetInstance().InstallDir;
            if (policyLocation != null)
            {
                policyLocation += "\\conf\\";
                if (includeFilename)
                {
                    policyLocation += PolicyFilenameText;
                }
            }

            return policyLocation;
        }

        private static void PolicyChanged(object sender, FileSystemEventArgs e)
        {
            ourLogger.LogEvent(typeof(AlertFilter).Name, LogLevel.Info, "Policy file changed, reloading policies...");
            try
            {
                Instance.LoadAlertPolicies();
            }
            catch (Exception ex)
            {
                ourLogger.LogEvent(typeof(AlertFilter).Name, LogLevel.Error, "Policy reload failed, keeping the previous policies: " + ex.Message);
            }
        }

        private void LoadAlertPolicies()
        {
            lock (myPolicyLock)
            {
                var policyLocation = GetPolicyLocation(true);
                if (!String.IsNullOrWhiteSpace(policyLocation))
                {
                    using (var streamReader = new StreamReader(policyLocation))
                    using (var xmlReader = XmlReader.Create(streamReader, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }))
                    {
                        var serializer = new XmlSerializer(typeof(Policies));
                        var policies = (Policies)serializer.Deserialize(xmlReader);
                        myPolicies = new List<PoliciesPolicy>(policies.Policy ?? new PoliciesPolicy[0]);
                    }
                }
            }
        }

        public void FilterAlerts(List<PhoneHomeAlertsResult> alerts)
        {
            var removedAlerts = new List<PhoneHomeAlertsResult>();
            lock (myPolicyLock)
            {
                foreach (var alert in alerts)
                {
                    var trapId = $"{alert.SpecificOID}";
                    var eventId = ExtractEventId(alert);
                    ourLogger.LogEvent(GetType().Name, LogLevel.Debug,
                        "Filtering AlertID=" + alert.AlertId + 
                        "\nEnterpriseOID=" + alert.EnterpriseOID + 
                        "\nTrapID=" + trapId +
                        "\nEventID=" + eventId);

                    if (myPolicies != null)
                    {
                        var logMessage = "Alert " + alert.AlertId;

                        var policyMatch = false;
                        foreach (var policy in myPolicies)
                        {
                            // check event source type
                            policyMatch = false;
                            if (!String.IsNullOrWhiteSpace(alert.EnterpriseOID) &&
                                alert.EnterpriseOID.Contains(policy.EventSourceType))
                            {
                                // check event ID and trap ID
                                if ((String.IsNullOrWhiteSpace(policy.EventId) && String.IsNullOrWhiteSpace(eventId)) ||
                                    (!String.IsNullOrEmpty(policy.EventId) &&
                                     policy.EventId.Equals(eventId, StringComparison.InvariantCultureIgnoreCase)))
                                {
                                    if ((String.IsNullOrWhiteSpace(policy.TrapId) && String.IsNullOrWhiteSpace(trapId)) ||
                                        (!String.IsNullOrEmpty(policy.TrapId) &&
                                         policy.TrapId.Equals(trapId, StringComparison.InvariantCultureIgnoreCase)))
                                    {
                                        policyMatch = true;
                                        break;
                                    }
                                }
                            }
                        }

                        if (!policyMatch || alert.DeviceTypeId == null)
                        {
                            removedAlerts.Add(alert);
                            logMessage +=
                                " failed policy check. Source=" + alert.EnterpriseOID +
                                "  EventID=" + eventId +
                                "  TrapID=" + trapId;
                        }
                        else
                        {
                            logMessage +=
                                " passed policy check. Source=" + alert.EnterpriseOID +
                                "  EventID=" + eventId +
                                "  TrapID=" + trapId;
                        }

                        Logger.GetInstance().LogEvent(GetType().Name, LogLevel.Debug, logMessage);
                    }
                }
            }

            foreach (var removedAlert in removedAlerts)
            {
                alerts.Remove(removedAlert);
            }

            Logger.GetInstance().LogEvent(GetType().Name, LogLevel.Info, "Filtered down to " + alerts.Count + " Phone Home alerts.");
        }

        public static string ExtractEventId(PhoneHomeAlertsResult alert)
        {
            var eventId = "";

            if (!String.IsNullOrWhiteSpace(alert.Message))
            {
                var eventIdIndex = alert.Message.IndexOf(OmeEventIdText, StringComparison.CurrentCultureIgnoreCase);
                if (eventIdIndex >= 0)
                {
                    eventIdIndex += OmeEventIdText.Length;
                    var closeBracketIndex = alert.Message.IndexOf(']', eventIdIndex);
                    if (closeBracketIndex >= 0)
                    {
                        eventId = alert.Message.Substring(eventIdIndex, closeBracketIndex - eventIdIndex);
                    }
                }
            }

            return eventId;
        }

        public PoliciesPolicy GetAlertPolicy(PhoneHomeAlertsResult alert)
        {
            PoliciesPolicy alertPolicy = null;

            var trapId = $"{alert.SpecificOID}";
            var eventId = ExtractEventId(alert);

            lock (myPolicyLock)
            {
                if (myPolicies != null)
                {
                    var policyMatch = false;
                    foreach (var policy in myPolicies)
                    {
                        // check event source type
                        policyMatch = false;
                        if (!String.IsNullOrWhiteSpace(alert.EnterpriseOID) && alert.EnterpriseOID.Contains(policy.EventSourceType))
                        {
                            // check event ID and trap ID
                            if (String.IsNullOrWhiteSpace(policy.EventId) && String.IsNullOrWhiteSpace(eventId))
                            {
                                policyMatch = true;
                            }
                            else if (policy.EventId != null && policy.EventId.Equals(eventId, StringComparison.InvariantCultureIgnoreCase))
                            {
                                policyMatch = true;
                            }

                            if (policyMatch)
                            {
                                if (String.IsNullOrWhiteSpace(policy.TrapId) && String.IsNullOrWhiteSpace(trapId))
                                {
                                    alertPolicy = policy;
                                    break;
                                }

                                if (policy.TrapId != null && policy.TrapId.Equals(trapId, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    alertPolicy = policy;
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            return alertPolicy;
        }

        public static AlertFilter Instance
        {
            get
            {
                if (ourInstance == null)
                {
                    lock (ourInstanceLock)
                    {
                        if (ourInstance == null)
                        {
                            ourInstance = new AlertFilter();
                        }
                    }
                }

                return ourInstance;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.17929")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
    public class Policies
    {
        private PoliciesPolicy[] policyField;

        [System.Xml.Serialization.XmlElementAttribute("Policy", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public PoliciesPolicy[] Policy
        {
            get
            {
                return this.policyField;
            }
            set
            {
                this.policyField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.17929")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class PoliciesPolicy
    {
        private string clientTypeField;

        private string eventSourceTypeField;

        private string trapIdField;

        private string eventIdField;

        private string severityField;

        private string descriptionField;

        private string autoCaseField;

        private string alertThresholdField;

        private string deltaSeverityField;

        private string resolutionTypeField;

        private string resolutionDescriptionField;

        [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string ClientType
        {
            get
            {
                return this.clientTypeField;
            }
            set
            {
                this.clientTypeField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string EventSourceType
        {
            get
            {
                return this.eventSourceTypeField;
            }
            set
            {
                this.eventSourceTypeField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string TrapId
        {
            get
            {
                return this.trapIdField;
            }
            set
            {
                this.trapIdField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string EventId
        {
            get
            {
                return this.eventIdField;
            }
            set
            {
                this.eventIdField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string Severity
        {
            get
            {
                return this.severityField;
            }
            set
            {
                this.severityField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string Description
        {
            get
            {
                return this.descriptionField;
            }
            set
            {
                this.descriptionField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string AutoCase
        {
            get
            {
                return this.autoCaseField;
            }
            set
            {
                this.autoCaseField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string AlertThreshold
        {
            get
            {
                return this.alertThresholdField;
            }
            set
            {
                this.alertThresholdField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string DeltaSeverity
        {
            get
            {
                return this.deltaSeverityField;
            }
            set
            {
                this.deltaSeverityField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string ResolutionType
        {
            get
            {
                return this.resolutionTypeField;
            }
            set
            {
                this.resolutionTypeField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string ResolutionDescription
        {
            get
            {
                return this.resolutionDescriptionField;
            }
            set
            {
                this.resolutionDescriptionField = value;
            }
        }
    }
}
