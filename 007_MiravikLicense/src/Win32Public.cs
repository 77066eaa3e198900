/*
 * Builds a machine fingerprint. GetUniqueIdentifier joins the CPU id, the boot disk model, the
 * baseboard serial, maker and product, and one MAC address, all read through WMI, then returns the
 * MD5 of that string as 32 uppercase hex characters. Each WMI reader catches its own failures and
 * returns an empty string, so a missing part drops out and a hash is still returned, only of a
 * shorter input. The parts are joined with no separator.
 */
using System;
using System.Linq;
using System.Text;
using System.Management;
using System.Security.Cryptography;

namespace Miravik.License
{
    public static class Win32Public
    {
        //获取唯一标识
        public static string GetUniqueIdentifier()
        {
            // The order of the parts is fixed; changing it, or changing what any reader returns,
            // changes the identifier on every machine.
            return GetHashMD5(GetCPUId() + GetHDId() + GetBaseId() + GetMacId());
        }

        //MD5加密
        private static string GetHashMD5(string s)
        {
            MD5CryptoServiceProvider md5CryptoServiceProvider = new MD5CryptoServiceProvider();
            ASCIIEncoding enc = new ASCIIEncoding();
            // ASCIIEncoding turns each non-ASCII character into '?', so hardware strings that
            // differ only in such characters hash the same.
            byte[] _bs = enc.GetBytes(s);
            return GetHexString(md5CryptoServiceProvider.ComputeHash(_bs));
        }

        private static string GetHexString(byte[] bt)
        {
            // Builds uppercase hex, high nibble first. Example: byte 0xAF gives n2 = 10 → 'A' and
            // n1 = 15 → 'F', so "AF". A 16-byte MD5 hash yields 32 characters.
            string s = string.Empty;
            for (int i = 0; i < bt.Length; i++)
            {
                byte b = bt[i];
                int n, n1, n2;
                n = (int)b;
                n1 = n & 15;
                n2 = (n >> 4) & 15;
                if (n2 > 9)
                    s += ((char)(n2 - 10 + (int)'A')).ToString();
                else
                    s += n2.ToString();
                if (n1 > 9)
                    s += ((char)(n1 - 10 + (int)'A')).ToString();
                else
                    s += n1.ToString();
            }
            return s;
        }

        private static string GetCPUId()
        {
            try
            {
                ManagementObjectSearcher objMOS = new ManagementObjectSearcher("Select * From Win32_Processor");
                string CpuInfo = "";
                // On a machine with several processors, the last one enumerated wins. A null
                // ProcessorId throws, and the catch makes the whole part empty.
                foreach (ManagementObject mo in objMOS.Get())
                {
                    CpuInfo = mo["ProcessorId"].ToString().Trim();
                }
                return CpuInfo;
            }
            catch
            {
                return "";
            }

        }
        private static string GetHDId()
        {
            try
            {
                // Finds the disk index of each bootable partition, then reads that disk's Model.
                // The first model found is returned, or an empty string if there is none.
                ManagementObjectSearcher driveList = new ManagementObjectSearcher("SELECT DiskIndex FROM Win32_DiskPartition WHERE Bootable = TRUE");
                foreach (ManagementObject drive in driveList.Get())
                {
                    int diskIndex = Convert.ToInt32(drive.Properties["DiskIndex"].Value);
                    using (ManagementObjectSearcher physicalDriveList = new ManagementObjectSearcher("SELECT Model FROM Win32_DiskDrive WHERE Index = " + diskIndex))
                    {
                        foreach (ManagementObject physicalDrive in physicalDriveList.Get())
                        {
                            // A null Model becomes an empty string.
                            return (string)physicalDrive.Properties["Model"].Value ?? "";
                        }
                    }
                }
                return string.Empty;
            }
            catch (Exception ex)
            {
                return "";
            }

        }

        private static string GetBaseId()
        {
            try
            {
                ManagementObjectSearcher objMOS = new ManagementObjectSearcher("select * from Win32_BaseBoard");
                string SerialNumber = string.Empty;
                string Manufacturer = string.Empty;
                string Product = string.Empty;

                // As with the CPU, the last baseboard enumerated wins, and a null in any of the
                // three properties throws, making the whole part empty.
                foreach (ManagementObject share in objMOS.Get())
                {
                    SerialNumber = share["SerialNumber"].ToString();
                    Manufacturer = share["Manufacturer"].ToString();
                    Product = share["Product"].ToString();
                }
                return SerialNumber + Manufacturer + Product;
            }
            catch (Exception ex)
            {
                return "";
            }

        }

        private static string GetMacId()
        {
            string macs = string.Empty;
            try
            {
                ManagementClass managementClass = new ManagementClass("Win32_NetworkAdapterConfiguration");
                foreach (ManagementObject mo in managementClass.GetInstances())
                {
                    // Takes the MAC of the first IP-enabled adapter in enumeration order. A null
                    // MACAddress is skipped by the inner catch, and the loop moves on. A null
                    // IPEnabled throws to the outer catch, which keeps whatever macs holds so far.
                    if (mo["IPEnabled"].ToString() == "True" && macs == "")
                    {
                        try
                        {
                            macs = mo["MACAddress"].ToString();
                            break;
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }
            return macs;
        }

    }

}
