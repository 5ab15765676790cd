/*
 * Keeps this machine's upload and download bandwidth figures in an XML config file under the
 * common application data folder, and decides when they must be measured again. The constructor
 * finds the local address and loads any stored figures. DoBandwidthTesting asks P2PTransportProxy
 * for new numbers only when NeedToDoBandwidthTesting says so. It then writes the numbers back
 * together with the test time and that address.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using SOLROTIA.Logging;
using System.Globalization;
using System.Xml.Linq;
using System.Net;
using System.Net.Sockets;

namespace SOLROTIA.P2P
{
    class BandwidthTesting
    {
        private XElement p2ptransportRoot;
        private XElement bandwidthTestingTag;
        private string configFile = String.Format(CultureInfo.InvariantCulture,"{0}{1}",
                        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                        @"\DigitalLifeboat\p2ptransport.config");

        int uploadBW;
        int downloadBW;

        public int UploadBW
        {
            get { return uploadBW; }
        }

        public int DownloadBW
        {
            get { return downloadBW; }
        }

        string localIPAddress;

        public BandwidthTesting()
        {
            try
            {
                // Create a UdpClient that will not actually send the data since there are not
                // packets that get sent until Send or BeginSend is called.
                UdpClient udpc = new UdpClient(Globals.ServerHost("SRS.example"), 1217);                
                // Connecting a UDP client binds it to the local interface routed toward the
                // server, so its local endpoint gives the address this machine uses. A change in
                // that address later forces a retest.
                localIPAddress = ((IPEndPoint)udpc.Client.LocalEndPoint).Address.ToString();
                udpc.Close();
            }
            catch (Exception e)
            {
                LANVADEXLogger.Debug(LogKey.BT, "Error udpclient ctor " + e.ToString());
            }

            try
            {                
                p2ptransportRoot = XElement.Load(configFile);
                bandwidthTestingTag = p2ptransportRoot.Element("bandwidthTesting");
                // A missing element or a bad value throws into the catch, and any figure not yet
                // read stays at 0.
                uploadBW = (int)bandwidthTestingTag.Element("uploadBandwidth");
                downloadBW = (int)bandwidthTestingTag.Element("downloadBandwidth");     
            }
            catch
            {
                LANVADEXLogger.Debug(LogKey.BT, "fail to load or parse p2ptransport.config");
            }
        }

        // record the time bandwidth testing is done
        public void DoBandwidthTesting()
        {
            if (!NeedToDoBandwidthTesting())
                return;

            // The fields are passed as out arguments, so they take whatever the proxy assigned
            // even when it returns false and nothing is saved.
            if (!P2PTransportProxy.Instance.GetBandwidth(out uploadBW, out downloadBW))
                return;

            // format config file
            XElement xmlBT = new XElement("bandwidthTesting",
                                    new XElement("lastTest", DateTime.Now),
                                    new XElement("ipAddress", localIPAddress),
                                    new XElement("uploadBandwidth", uploadBW),
                                    new XElement("downloadBandwidth", downloadBW));

            // With no root, a new P2PTransport root is built. With a root but no bandwidthTesting
            // element, the new element is appended. Otherwise the old element is replaced in
            // place, so other settings in the file are kept.
            if (p2ptransportRoot == null || bandwidthTestingTag == null)
            {
                if (p2ptransportRoot == null)
                    p2ptransportRoot = new XElement("P2PTransport", bandwidthTestingTag);
                p2ptransportRoot.Add(xmlBT);
            }
            else
            {
                bandwidthTestingTag.ReplaceWith(xmlBT);
            }

            p2ptransportRoot.Save(configFile);
        }

        // need to do testing if:
        // 1. no tag in config file
        // 2. ipAddress tag is different from current ip
        // 3. date > last + 1 week
        public bool NeedToDoBandwidthTesting()
        {
            if (bandwidthTestingTag == null)
                return true;

            string ipAddress = bandwidthTestingTag.Element("ipAddress").Value;
            if (ipAddress == null || ipAddress != localIPAddress)
                return true;

            try
            {
                DateTime lastTestDate = (DateTime)bandwidthTestingTag.Element("lastTest");
                // Days counts whole days, so a retest is due only after more than seven full days;
                // 7 days and 23 hours still gives 7 and does not force one.
                if ((DateTime.Now.Subtract(lastTestDate).Days) > 7)
                    return true;
            }
            catch
            {
                LANVADEXLogger.Debug(LogKey.BT, "error parsing lastTest date");
            }

            return false;
        }
    }
}
