/*
 * One alert record; Program stores a blank numeric field as null.
 */
namespace Torritix.Services.PHome.SharedLibrary
{
    public class PhoneHomeAlertsResult
    {
        public int AlertId { get; set; }

        public string EnterpriseOID { get; set; }

        public int? SpecificOID { get; set; }

        public int? DeviceTypeId { get; set; }

        public string Message { get; set; }
    }
}
