/*
 * Derives a stable identifier for this PC from WMI hardware values and builds a short text
 * description of it; license activation sends both. GetMachineCode hashes the CPU id, the board
 * serial, the serial of disk 0 and the MAC of the first PCI network adapter, so a change in any of
 * these gives a new code.
 */
using System;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace SimulatorTiming.Services
{
    public static class MachineCodeService
    {
        /// <summary>
        /// 计算本机机器码（CPU/主板/硬盘序列号 + MAC，SHA256 后取首段转十六进制）。
        /// 同一台电脑只要硬件不变，机器码即唯一稳定。
        /// </summary>
        public static string GetMachineCode()
        {
            // A query that fails or finds nothing adds an empty segment, so the code changes if
            // that value later becomes readable.
            var raw = Wmi("Win32_Processor", "ProcessorId")
                      + "|" + Wmi("Win32_BaseBoard", "SerialNumber")
                      + "|" + Wmi("Win32_DiskDrive", "SerialNumber", "Index = 0")
                      + "|" + Mac();

            using (var sha = SHA256.Create())
            {
                var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
                var sb = new StringBuilder();
                // Keeps the first 8 hash bytes as upper-case hex with a dash after every 2 bytes:
                // bytes 0A 1B 2C 3D 4E 5F 60 71 give 0A1B-2C3D-4E5F-6071.
                for (int i = 0; i < 8; i++)
                {
                    if (i > 0 && i % 2 == 0) sb.Append('-');
                    sb.Append(bytes[i].ToString("X2"));
                }
                return sb.ToString();
            }
        }

        public static string GetMachineInfo()
        {
            var cpu = Wmi("Win32_Processor", "Name");
            var os = Environment.OSVersion.VersionString;
            return os + "; " + cpu + "; " + Environment.MachineName;
        }

        /// <summary>
        /// Returns the first non-null value of field across the matching rows, trimmed, or an empty
        /// string when nothing matches or anything throws.
        /// </summary>
        private static string Wmi(string table, string field, string condition = null)
        {
            try
            {
                var sql = condition == null
                    ? "SELECT " + field + " FROM " + table
                    : "SELECT " + field + " FROM " + table + " WHERE " + condition;
                using (var searcher = new ManagementObjectSearcher(sql))
                {
                    foreach (ManagementObject mo in searcher.Get())
                    {
                        var v = mo[field];
                        if (v != null) return v.ToString().Trim();
                    }
                }
            }
            catch { }
            return "";
        }

        private static string Mac()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher(
                    "SELECT MACAddress FROM Win32_NetworkAdapter WHERE MACAddress IS NOT NULL AND PNPDeviceID LIKE 'PCI%'"))
                {
                    foreach (ManagementObject mo in searcher.Get())
                    {
                        var v = mo["MACAddress"];
                        if (v != null) return v.ToString().Trim();
                    }
                }
            }
            catch { }
            return "";
        }
    }
}
