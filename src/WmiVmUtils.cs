/*
 * Looks up the fully qualified domain name that a running Hyper-V guest reports through key-value
 * pair (KVP) exchange, using WMI on the local machine or on a named host. Both lookups build a
 * scope from c_hostname and select Msvm_ComputerSystem rows whose ElementName equals the escaped
 * VM name. They keep only running machines (VMRunning), follow each one to its related KVP
 * exchange component and parse every GuestIntrinsicExchangeItems XML string for the
 * FullyQualifiedDomainName item. GetVirtualSystemDNS queries the root\virtualization namespace and
 * GetVirtualSystemDNSV2 queries root\virtualization\v2. All errors are swallowed and "" is the
 * not-found result.
 */
using System;
using System.Linq;
using System.Management;
using System.Net;
using System.IO;
using System.Xml.XPath;

namespace HyperV_Mon
{
    class WmiVmUtils
    {
        /// <summary>
        /// Empty means the local machine, and only the second constructor sets it; a null host
        /// makes the Length check throw inside the lookups' try, so they return "".
        /// </summary>
        private string c_hostname = "";

        public WmiVmUtils()
        {
        }

        public WmiVmUtils(string host)
        {
            c_hostname = host;
        }

        /// <summary>
        /// Returns true when any entry of the OperationalStatus array equals
        /// HV_OperationalStatus0.Ok (2), so {2, 32768} gives true and {10} gives false; a missing
        /// array makes the foreach throw, and the callers' catch absorbs that.
        /// </summary>
        private static bool VMRunning(ManagementObject VM)
        {
            bool is_running = false;
            ushort[] Statuse = (ushort[])(VM["OperationalStatus"]);
            foreach (ushort p in Statuse)
            {
                if ((ushort)HV_OperationalStatus0.Ok == p)
                {
                    is_running = true;
                    break;
                }
            }

            return is_running;
        }

        /// <summary>
        /// Escapes a value for a single-quoted WQL string literal and turns null into "", so a null
        /// VM name matches only an empty ElementName.
        /// </summary>
        private static string EscapeWql(string value)
        {
            if (value == null)
            {
                return "";
            }

            // Backslashes must be doubled before quotes are escaped, or the backslash added before
            // each quote would be doubled too; for example a'b\c becomes a\'b\\c.
            return value.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        public string GetVirtualSystemDNS(string vmName)
        {
            string FQDN = "";

            try
            {
                // An empty host, "localhost" (case-sensitive) or this machine's own DNS host name
                // selects the local namespace path; any other name is prefixed as \\host\.
                ManagementScope ms;

                //virtualization
                if (c_hostname.Length == 0 || c_hostname.Equals("localhost") || c_hostname.Equals(Dns.GetHostName()))
                {
                    ms = new ManagementScope(@"root\virtualization", null);
                }
                else
                {
                    ms = new ManagementScope(@"\\" + c_hostname + @"\root\virtualization", null);
                }

                // ElementName is compared by exact equality, so the name must match the VM's
                // display name as WMI stores it.
                string queryStr = string.Format("select * from Msvm_ComputerSystem where ElementName = '{0}'", EscapeWql(vmName));
                using (ManagementObjectSearcher ResourceSearcher = new ManagementObjectSearcher(ms, new ObjectQuery(queryStr)))
                using (ManagementObjectCollection RecourceObjects = ResourceSearcher.Get())
                {
                    // Several machines may share an ElementName; the FQDN of the last running one
                    // is kept.
                    foreach (ManagementObject res in RecourceObjects)
                    using (res)
                    {
                        // Stopped or otherwise non-Ok machines are skipped without touching their
                        // KVP data.
                        if (VMRunning(res))
                        {
                            //Msvm_KvpExchangeComponent
                            using (ManagementObjectCollection KVPObjects = res.GetRelated("Msvm_KvpExchangeComponent"))
                            {
                                // Exactly one KVP exchange component is expected; any other count throws
                                // into the empty catch, so the result is whatever was found before.
                                if (KVPObjects.Count != 1)
                                {
                                    throw new Exception(string.Format("{0} instance of Msvm_KvpExchangeComponent was found", KVPObjects.Count));
                                }

                                // After the count check this loop runs exactly once.
                                foreach (ManagementObject kvp in KVPObjects)
                                using (kvp)
                                {
                                    // Each item is its own XML INSTANCE document holding a Name
                                    // and a Data property; a null property makes the cast or
                                    // foreach throw, ending the lookup with the value found so
                                    // far.
                                    foreach (string strItem in (String[])kvp["GuestIntrinsicExchangeItems"])
                                    {
                                        StringReader stringReader = new StringReader(strItem);
                                        XPathDocument doc = new XPathDocument(stringReader);
                                        XPathNavigator xpn = doc.CreateNavigator();

                                        //see if Name=FullyQualifiedDomainName
                                        string queryName = "/INSTANCE/PROPERTY[@NAME='Name']/VALUE[child::text() = 'FullyQualifiedDomainName']";
                                        // Returns null for every item whose Name property is
                                        // anything other than FullyQualifiedDomainName.
                                        xpn = xpn.SelectSingleNode(queryName);

                                        if (xpn != null)
                                        {
                                            //move this node back to select Data value
                                            string fields = "/INSTANCE/PROPERTY[@NAME='Data']/VALUE/child::text()";
                                            // The path is absolute, so it is evaluated from the
                                            // root of the same item document whatever node xpn is
                                            // on; if that item has no Data value, xpn becomes null
                                            // and the next line throws into the catch.
                                            xpn = xpn.SelectSingleNode(fields);
                                            FQDN = xpn.Value;
                                            // Leaves only the loop over exchange items; the loops
                                            // over KVP components and matching machines keep
                                            // going.
                                            break;
                                        }
                                    }

                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            // Returns "" when no running machine matched, none reported the item, or an exception
            // came before any match.
            return FQDN;
        }

        /// <summary>
        /// Does the same steps as GetVirtualSystemDNS but against the root\virtualization\v2
        /// namespace, with the same last-running-match rule and the same silent failure.
        /// </summary>
        public string GetVirtualSystemDNSV2(string vmName)
        {
            string FQDN = "";

            try
            {
                ManagementScope ms;

                //virtualization
                if (c_hostname.Length == 0 || c_hostname.Equals("localhost") || c_hostname.Equals(Dns.GetHostName()))
                {
                    ms = new ManagementScope(@"root\virtualization\v2", null);
                }
                else
                {
                    ms = new ManagementScope(@"\\" + c_hostname + @"\root\virtualization\v2", null);
                }

                string queryStr = string.Format("select * from Msvm_ComputerSystem where ElementName = '{0}'", EscapeWql(vmName));
                using (ManagementObjectSearcher ResourceSearcher = new ManagementObjectSearcher(ms, new ObjectQuery(queryStr)))
                using (ManagementObjectCollection RecourceObjects = ResourceSearcher.Get())
                {
                    foreach (ManagementObject res in RecourceObjects)
                    using (res)
                    {
                        if (VMRunning(res))
                        {
                            //Msvm_KvpExchangeComponent
                            using (ManagementObjectCollection KVPObjects = res.GetRelated("Msvm_KvpExchangeComponent"))
                            {
                                // As in the v1 lookup, any count other than one throws into the
                                // empty catch.
                                if (KVPObjects.Count != 1)
                                {
                                    throw new Exception(string.Format("{0} instance of Msvm_KvpExchangeComponent was found", KVPObjects.Count));
                                }

                                foreach (ManagementObject kvp in KVPObjects)
                                using (kvp)
                                {
                                    foreach (string strItem in (String[])kvp["GuestIntrinsicExchangeItems"])
                                    {
                                        StringReader stringReader = new StringReader(strItem);
                                        XPathDocument doc = new XPathDocument(stringReader);
                                        XPathNavigator xpn = doc.CreateNavigator();

                                        //see if Name=FullyQualifiedDomainName
                                        string queryName = "/INSTANCE/PROPERTY[@NAME='Name']/VALUE[child::text() = 'FullyQualifiedDomainName']";
                                        xpn = xpn.SelectSingleNode(queryName);

                                        if (xpn != null)
                                        {
                                            //move this node back to select Data value
                                            string fields = "/INSTANCE/PROPERTY[@NAME='Data']/VALUE/child::text()";
                                            xpn = xpn.SelectSingleNode(fields);
                                            FQDN = xpn.Value;
                                            break;
                                        }
                                    }

                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            return FQDN;
        }
    }
}
