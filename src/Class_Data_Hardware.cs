/*
 * Reads a remote host's hardware identity over WMI in its root\CIMV2 namespace: board maker, BIOS
 * serial number, BIOS version, BIOS release date, and the computer system's maker and model.
 * GetWmiInfo runs each query in turn and stores the results in the public fields, which callers
 * read afterwards. Each query uses the first instance that yields its properties and logs failures
 * through Window1.DbgLog instead of throwing. An unreachable host therefore yields "Unknown" for
 * the four board and BIOS strings and leaves maker and model empty.
 */
using System;
using System.Management;

namespace HyperV_Mon
{
    class Class_Data_Hardware
    {
        string c_ServerName;
        public string c_Manufacturer = "";
        public string c_BoardSerNo = "";
        public string c_Bios = "";
        public string c_ReleaseDate = "";
        public string c_Mfg_Name = "";
        public string c_Mfg_Model = "";
        /// <summary>
        /// Full WMI path; for example, server Host1 gives \\Host1\root\CIMV2. Every query in this
        /// class goes through it.
        /// </summary>
        string c_WmiConnectName;

        public Class_Data_Hardware(string ServerName)
        {
            c_ServerName = ServerName;
            c_WmiConnectName = "\\\\" + ServerName + @"\root\CIMV2";
        }
        /// <summary>
        /// Always returns true; failures show up only as "Unknown" or empty values and as log
        /// lines.
        /// </summary>
        public bool GetWmiInfo()
        {
            c_Manufacturer = GetBoardMaker();
            c_BoardSerNo = GetBoardSerNo();
            c_Bios = GetBiosVersion();
            c_ReleaseDate = GetReleaseDate();
            GetHardMfgInfo();
            return true;
        }
        private string GetBoardMaker()
        {
            string Data = "Unknown";
            try
            {
                string QueryString = "SELECT Manufacturer FROM Win32_BaseBoard";
                using (ManagementObjectSearcher Searcher = new ManagementObjectSearcher(c_WmiConnectName, QueryString))
                {
                    // A null property value makes ToString throw. That is logged and the loop
                    // moves to the next instance, so "Unknown" survives only if no instance
                    // succeeds.
                    foreach (ManagementObject MgtObj in Searcher.Get())
                    {
                        try { Data = MgtObj.GetPropertyValue("Manufacturer").ToString(); break; }
                        catch (Exception exc) { Window1.DbgLog.WrtMsg(1, "Err: GetBoardMaker2: " + exc.Message); }
                    }
                }
            }
            catch (Exception exc) { Window1.DbgLog.WrtMsg(1, "Err: GetBoardMaker1: " + exc.Message); }
            return Data;
        }
        private string GetBoardSerNo()
        {
            string Data = "Unknown";
            try
            {
                // The serial is read from the BIOS class, not from Win32_BaseBoard.
                string QueryString = "SELECT SerialNumber FROM Win32_Bios";
                using (ManagementObjectSearcher Searcher = new ManagementObjectSearcher(c_WmiConnectName, QueryString))
                {
                    foreach (ManagementObject MgtObj in Searcher.Get())
                    {
                        try { Data = MgtObj.GetPropertyValue("SerialNumber").ToString(); break; }
                        catch (Exception exc) { Window1.DbgLog.WrtMsg(1, "Err: GetBoardSerNo2: " + exc.Message); }
                    }
                }
            }
            catch (Exception exc) { Window1.DbgLog.WrtMsg(1, "Err: GetBoardSerNo1: " + exc.Message); }
            return Data;
        }
        private string GetBiosVersion()
        {
            string Data = "Unknown";
            try
            {
                string QueryString = "SELECT SMBIOSBIOSVersion,SoftwareElementID FROM Win32_Bios";
                using (ManagementObjectSearcher Searcher = new ManagementObjectSearcher(c_WmiConnectName, QueryString))
                {
                    string Data1 = "";
                    string Data2 = "";
                    // Only the first instance is used, because the break runs even when a property
                    // failed. A failed SMBIOSBIOSVersion is ignored silently and leaves Data1
                    // empty, so the result can read " (id)". A failed SoftwareElementID is logged
                    // and gives "version ()".
                    foreach (ManagementObject MgtObj in Searcher.Get())
                    {
                        try { Data1 = MgtObj.GetPropertyValue("SMBIOSBIOSVersion").ToString(); }
                        catch { }
                        try { Data2 = MgtObj.GetPropertyValue("SoftwareElementID").ToString(); }
                        catch (Exception exc) { Window1.DbgLog.WrtMsg(1, "Err: GetBiosVersion2: " + exc.Message); }
                        Data = Data1 + " (" + Data2 + ")";
                        break;
                    }
                }
            }
            catch (Exception exc) { Window1.DbgLog.WrtMsg(1, "Err: GetBiosVersion1: " + exc.Message); }
            return Data;
        }
        private string GetReleaseDate()
        {
            string Data = "Unknown";
            try
            {
                // Returned as the raw string WMI supplies, not parsed into a date.
                string QueryString = "SELECT ReleaseDate FROM Win32_Bios";
                using (ManagementObjectSearcher Searcher = new ManagementObjectSearcher(c_WmiConnectName, QueryString))
                {
                    foreach (ManagementObject MgtObj in Searcher.Get())
                    {
                        try { Data = MgtObj.GetPropertyValue("ReleaseDate").ToString(); break; }
                        catch (Exception exc) { Window1.DbgLog.WrtMsg(1, "Err: GetReleaseDate2: " + exc.Message); }
                    }
                }
            }
            catch (Exception exc) { Window1.DbgLog.WrtMsg(1, "Err: GetReleaseDate1: " + exc.Message); }
            return Data;
        }
        /// <summary>
        /// Writes c_Mfg_Name and c_Mfg_Model directly instead of returning a value. If the query
        /// fails, both keep what they held before, which is initially empty.
        /// </summary>
        public void GetHardMfgInfo()
        {
            try
            {
                string QueryString = "SELECT Manufacturer, Model FROM Win32_ComputerSystem";
                using (ManagementObjectSearcher Searcher = new ManagementObjectSearcher(c_WmiConnectName, QueryString))
                {
                    foreach (ManagementObject MgtObj in Searcher.Get())
                    {
                        // Convert.ToString turns a null value into an empty string instead of
                        // throwing. The break sits in the Model try, so if Model fails the next
                        // instance is read and may overwrite the name.
                        try { c_Mfg_Name = Convert.ToString(MgtObj.GetPropertyValue("Manufacturer")); }
                        catch (Exception exc) { Window1.DbgLog.WrtMsg(1, "Err: GetHardMfgInfo2: " + exc.Message); }
                        try { c_Mfg_Model = Convert.ToString(MgtObj.GetPropertyValue("Model")); break; }
                        catch (Exception exc) { Window1.DbgLog.WrtMsg(1, "Err: GetHardMfgInfo3: " + exc.Message); }
                    }
                }
            }
            catch (Exception exc) { Window1.DbgLog.WrtMsg(1, "Err: GetHardMfgInfo1: " + exc.Message); }
        }
    }
}
