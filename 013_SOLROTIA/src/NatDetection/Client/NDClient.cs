using System;
using System.Net;
using System.Net.Sockets;
using SOLROTIA.Shared.NatDetection;
using SOLROTIA.Logging;

namespace SOLROTIA.NatDetection.Client
{
    public class NDClient : IDisposable
    {
        private enum NatMapping
        {
            EndPointIndependent = 0,
            EndPointDependent = 1
        }

        private enum NatFiltering
        {
            EndPointIndependent = 0,
            AddressDependent = 1,
            AddressAndPortDependent = 2
        }

        public int GapForSymmetric { get; private set; }

        public bool PortReserved { get; private set; }

        public bool NeedToSendFirst { get; private set; }

        public NatType FirewallType { get; private set; }

        Socket filterSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        Socket mappingSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

        static NatType[,] NatBehaviorMap;
        static NDClient()
        {
            NatBehaviorMap = new NatType[2, 3];

            NatBehaviorMap[(int)NatMapping.EndPointIndependent, (int)NatFiltering.EndPointIndependent] = NatType.Full_Cone;
            NatBehaviorMap[(int)NatMapping.EndPointIndependent, (int)NatFiltering.AddressDependent] = NatType.Restricted_Cone;
            NatBehaviorMap[(int)NatMapping.EndPointIndependent, (int)NatFiltering.AddressAndPortDependent] = NatType.Restricted_Port_Cone;

            NatBehaviorMap[(int)NatMapping.EndPointDependent, (int)NatFiltering.EndPointIndependent] = NatType.EPIndFilter_EPDepMapping;
            NatBehaviorMap[(int)NatMapping.EndPointDependent, (int)NatFiltering.AddressDependent] = NatType.EPIndFilter_EPDepMapping;
            NatBehaviorMap[(int)NatMapping.EndPointDependent, (int)NatFiltering.AddressAndPortDependent] = NatType.Symmetric;            
        }

        public void Dispose()
        {
            filterSocket.Close();
            mappingSocket.Close();
        }


        /// <summary>
        /// Do ND test against the server. The filter socket is used for the filtering test
        /// and the mapping socket for the mapping test.
        /// </summary>
        /// <param name="ServerEP"></param>
        public void DoNetDetection(IPEndPoint ServerEP)
        {
            NatMapping        mapping = NatMapping.EndPointDependent;
            NatFiltering      flitering = NatFiltering.AddressAndPortDependent;                     
            ////////////////////////////////////////////////////////////////////////
            // Filtering Test:
            // test one: to primary, expect change addr and port in response
            LANVADEXLogger.Debug(LogKey.NatDetection,"Performing test one(to primary) for filtering");
            NDResponsePacket resPacket = NDTest.Test(filterSocket, ServerEP, PacketTypes.ReqNoChange);
            if (resPacket == null)
            {
                // nothing can get to client, we can't decide nat type
                FirewallType = NatType.No_UDP_Access;
                return;
            }

            // record the alt ep anyway
            IPEndPoint altEP = resPacket.ChangeAddress;

            // if the the mapped address is the same as the local ip address
            // there is no nat
            IPEndPoint localEP = (IPEndPoint)(filterSocket.LocalEndPoint);
            bool fDirectInternet = false;
            foreach (IPAddress hostIP in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
            {
                if (hostIP.Equals(resPacket.MappedAddress.Address))
                {
                    fDirectInternet = true;
                }
            }

            if (fDirectInternet)
            {
                LANVADEXLogger.Debug(LogKey.NatDetection,"Direct internet, Performing test two(changed addr&port, to primary) for filtering");
                resPacket = NDTest.Test(filterSocket, ServerEP, PacketTypes.ReqChangeAddrAndPort);
                if (resPacket != null)
                {
                    FirewallType = NatType.Direct_Internet;
                }
                else
                {
                    FirewallType = NatType.Direct_Internet_With_Firewall;
                }
                return;
            }
            else
            {
                // if the port is not changed
                // the port is reserved
                if (localEP.Port == resPacket.MappedAddress.Port)
                {
                    PortReserved = true;
                }
            }
            
            // Natted            
            {
                IPEndPoint mappedEP = resPacket.MappedAddress;
                // test two: to primary, same port, lt addr
                LANVADEXLogger.Debug(LogKey.NatDetection,"Natted, Performing test two(changed addr&port, to primary) for filtering");
                resPacket = NDTest.Test(filterSocket, ServerEP, PacketTypes.ReqChangeAddrAndPort);
                if (resPacket != null)
                {
                    LANVADEXLogger.Debug(LogKey.NatDetection,"Natted, endpoint independent filtering");
                    flitering = NatFiltering.EndPointIndependent;
                }
                else
                {
                    // test three to primary, same port, same addr
                    LANVADEXLogger.Debug(LogKey.NatDetection,"Natted, Performing test three(changed port, to primary)  for filtering");
                    resPacket = NDTest.Test(filterSocket, ServerEP, PacketTypes.ReqChangePort);
                    if (resPacket == null)
                    {
                        flitering = NatFiltering.AddressAndPortDependent;
                    }
                    else
                    {
                        flitering = NatFiltering.AddressDependent;
                    }
                }
                LANVADEXLogger.Debug(LogKey.NatDetection,"Natted, filtering " + flitering);

                ////////////////////////////////////////////////////////////////////
                // Mapping Test:
                // test one II, to secondary, ip&port expected
                LANVADEXLogger.Debug(LogKey.NatDetection,"Performing test one II(to alt addr/alt port) for mapping later");
                resPacket = NDTest.Test(filterSocket, altEP, PacketTypes.ReqNoChange);
                // if we got timeout
                // we've found there is an firewall            
                // if the mapping is same with the mapping then there is no symmetric nat
                if (resPacket != null)
                {
                    if (mappedEP.Port != resPacket.MappedAddress.Port)
                    {
                        NeedToSendFirst = true;
                    }
                }

                // test one to primary again
                LANVADEXLogger.Debug(LogKey.NatDetection,"Performing test one(to primary) for mapping");
                resPacket = NDTest.Test(mappingSocket, ServerEP, PacketTypes.ReqNoChange);

                if (resPacket == null)
                {
                    // nothing can get to client, we can't decide nat type
                    FirewallType = NatType.No_UDP_Access;
                    return;
                }

                // if this is the first time we ask for mapping
                // see whether we need another socket
                mappedEP = resPacket.MappedAddress;

                LANVADEXLogger.Debug(LogKey.NatDetection,"Performing test one II(to alt addr/alt port) for mapping");
                resPacket = NDTest.Test(mappingSocket, altEP, PacketTypes.ReqNoChange);            
                if (resPacket == null)
                {
                    // nothing can get to client, we can't decide nat type
                    FirewallType = NatType.No_UDP_Access;
                    return;
                }
            
                // if the port is different
                // we're symmetric mapping                
                if (mappedEP.Equals(resPacket.MappedAddress))
                {
                    mapping = NatMapping.EndPointIndependent;                    
                }
                else
                {

                    mapping = NatMapping.EndPointDependent;
                    GapForSymmetric = resPacket.MappedAddress.Port - mappedEP.Port;
                    NeedToSendFirst = false;
                }

                LANVADEXLogger.Debug(LogKey.NatDetection,"Natted, mapping " + mapping);
            }         

            // Derive nat type
            FirewallType = NatBehaviorMap[(int)mapping, (int)flitering];

            // we need to convert type
            if (NeedToSendFirst)
            {
                if (FirewallType == NatType.Full_Cone ||
                    FirewallType == NatType.Restricted_Port_Cone ||
                    FirewallType == NatType.Restricted_Cone)
                {
                    FirewallType = (NatType)(((int)FirewallType)+1);
                }
            }

            if (FirewallType == NatType.Symmetric)
            {
                if (GapForSymmetric > 0 && GapForSymmetric < 20)
                    FirewallType = NatType.Good_Symmetric_Nat;
                else
                    FirewallType = NatType.Bad_Symmetric_Nat;
            }

            if (FirewallType == NatType.EPIndFilter_EPDepMapping)
            {
                if (GapForSymmetric > 0 && GapForSymmetric < 20)
                    FirewallType = NatType.Good_EPIndFilter_EPDepMapping;
                else
                    FirewallType = NatType.Bad_EPIndFilter_EPDepMapping;
            }
        }

        public override string ToString()
        {
            return FirewallType + (GapForSymmetric == 0 ? "" : ", gap " + GapForSymmetric.ToString()) + ", need to send first: " + NeedToSendFirst;
        }
    }
}
