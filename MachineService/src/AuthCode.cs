/*
 * Supplies two fixed GUID strings; CompanyGuid is sent as company_guid.
 */
namespace MachineService
{
    public static class AuthCode
    {
        public static string CompanyUserGuid  => "YOUR_COMPANY_USER_GUID";
        public static string CompanyGuid => "YOUR_COMPANY_GUID";
    }
}
