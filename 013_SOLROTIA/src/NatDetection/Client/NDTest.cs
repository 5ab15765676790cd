/*
 * Sends one NAT-detection request over the caller's UDP socket and waits for the matching
 * response, retrying up to eight times with growing receive timeouts. Each attempt resends the
 * same packet. Only a Response-type packet that echoes the request's sequence number is accepted;
 * anything else lets the loop move on to the next attempt. Returns null when no attempt succeeds.
 */
using System;
using System.Net;
using System.Net.Sockets;
using SOLROTIA.Shared.NatDetection;

namespace SOLROTIA.NatDetection.Client
{
    public static class NDTest
    {
        public static NDResponsePacket Test(Socket sendingSocket, IPEndPoint serverEP, PacketTypes packeType)
        {
            Random random = new Random();
            byte[] buffer = new byte[1500];
            int receiveNum = 0;            
            // Receive timeouts in milliseconds, one per attempt; the waits add up to
            // 100+200+400+800+4×1600 = 7900 ms before the method gives up.
            int[] sentToTimeOut = new int[] { 100, 200, 400, 800, 1600, 1600, 1600, 1600 };
            NatDetectionPacket sendingPacket = new NatDetectionPacket();
            NatDetectionPacket recvPacket = null;

            sendingPacket.Type = packeType;
            // A random sequence number ties the reply to this request, so a stray reply carrying
            // another number is not taken as the answer.
            sendingPacket.SeqNo = random.Next();

            for (int i = 0; i < sentToTimeOut.Length; i++)
            {
                try
                {
                    P2P.P2PLogger.StaticDebugLog(P2P.P2PLogger.NDLog,"send " + sendingPacket + " TOOOOO " + serverEP);
                    // send
                    sendingSocket.SendTo(sendingPacket.Encode(), serverEP);
                    // set up timeout
                    sendingSocket.ReceiveTimeout = sentToTimeOut[i];
                    receiveNum = sendingSocket.Receive(buffer);
                }
                catch (SocketException e)
                {
                    // Timeouts are the expected way an attempt fails, so only other socket errors
                    // are logged.
                    if (e.SocketErrorCode != SocketError.TimedOut)
                    {
                        P2P.P2PLogger.StaticDebugLog(P2P.P2PLogger.NDLog, "exception in NDTest " + e);
                    }
                }
                catch (Exception e)
                {
                    P2P.P2PLogger.StaticDebugLog(P2P.P2PLogger.NDLog, "exception in NDTest " + e);
                }
                // in case receiving gets timeout
                if (receiveNum > 0)
                {
                    recvPacket = PacketParser.ParsePacket(buffer, receiveNum);

                    // check if it's the correct response packet
                    if (recvPacket.Type == PacketTypes.Response
                        && recvPacket.SeqNo == sendingPacket.SeqNo)
                    {
                        P2P.P2PLogger.StaticDebugLog(P2P.P2PLogger.NDLog, "receive " + recvPacket + " FOR " + sendingPacket);
                        return (NDResponsePacket)recvPacket;
                    }
                }
            }

            P2P.P2PLogger.StaticDebugLog(P2P.P2PLogger.NDLog, "no response for " + sendingPacket);
            return null;
        }
    }
}
