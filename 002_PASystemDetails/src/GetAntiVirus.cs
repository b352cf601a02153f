using System;
using System.Management;
using Microsoft.Win32;

namespace PASystemDetails
{
    public class GetAntiVirus
    {
        /// <summary>
        /// Fills avi from the first antivirus product Windows Security Center reports on the
        /// computer, and returns its name ("" when there is none). WMI errors reach the caller.
        /// </summary>
        public string FindAVProduct(string computer, ref AVInformation avi)
        {
            ManagementScope scope = new ManagementScope(String.Format(@"\\{0}\root\SecurityCenter2", computer));
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT displayName, productState FROM AntiVirusProduct")))
            {
                avi.complete_code = RunScripts.InComplete_Code;
                foreach (ManagementBaseObject product in searcher.Get())
                {
                    avi.display_name = Convert.ToString(product["displayName"]);
                    avi.product_state = Convert.ToUInt32(product["productState"]);
                    avi.complete_code = RunScripts.Complete_Code;
                    return avi.display_name;
                }
            }
            return "";
        }

        /// <summary>
        /// The value under HKEY_LOCAL_MACHINE\subKey of the computer, or null when it isn't there.
        /// </summary>
        public static string GetRegistryKeyValue(string subKey, string valueName, string computer)
        {
            using (RegistryKey machine = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, computer))
            using (RegistryKey key = machine.OpenSubKey(subKey))
            {
                object value = null == key ? null : key.GetValue(valueName);
                return null == value ? null : value.ToString();
            }
        }
    }
}
