/*
 * Runs the TCP link to the signalling server: it connects asynchronously, sends length-prefixed
 * packets and keep-alives, and rebuilds whole packets from the incoming byte stream for the
 * response object. Receive callbacks chain one after another, so buffer and startingPos are used
 * by one receive at a time. Each receive appends to a buffer that keeps any partial packet at its
 * start. Send and receive times are recorded for SRConnection's keep-alive check. Close nulls the
 * socket first, so a later receive callback returns without re-arming.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace SOLROTIA.P2P.SRProtocol
{
    public class SRProtocolHandler
    {
        Socket tcpSocket = null;
        byte[] buffer;
        /// <summary>
        /// Number of bytes of an unfinished packet already at the start of buffer; the next receive
        /// writes after them.
        /// </summary>
        int startingPos = 0;
        ISRProtocolResponse response;
        /// <summary>
        /// Last sequence number handed out; SendPacket pre-increments it, so the first numbered
        /// packet gets 1.
        /// </summary>
        int packetSeqNo = 0;

        public bool Connected { get { return tcpSocket.Connected; } }
        public int SecondsSinceLastSend { get { return (int)(DateTime.Now - this.lastSend).TotalSeconds; } }
        public int SecondsSinceLastRecv { get { return (int)(DateTime.Now - this.lastRecv).TotalSeconds; } }

        /// <summary>
        /// Starts at 1500 and only grows, to the size of a packet that does not fit.
        /// </summary>
        int BufferSize = 1500;

        DateTime lastSend = DateTime.Now;
        DateTime lastRecv = DateTime.Now;

        public SRProtocolHandler(ISRProtocolResponse response)
        {
            this.response = response;
            buffer = new byte[BufferSize];
        }

        public void Close()
        {
            P2PLogger.StaticDebugLog(P2PLogFilter.FILTER_SRConnection, "SRProtocolhandler::Close");

            if (tcpSocket == null)
            {
                return;
            }

            try
            {
                Socket s = tcpSocket;
                tcpSocket = null;

                s.Close();
            }
            catch (Exception ex)
            {
                P2PLogger.StaticDebugLog(P2PLogFilter.FILTER_SRConnection, "exception in SRProtcolHandler::Close " + ex);
            }
        }

        /// <summary>
        /// A failed EndConnect reports false to the response object; otherwise the connected state
        /// is reported and the first receive starts.
        /// </summary>
        public static void ConnectCallback(IAsyncResult ar)
        {
            SRProtocolHandler sph = (SRProtocolHandler)ar.AsyncState;

            try
            {
                sph.tcpSocket.EndConnect(ar);
            }
            catch (Exception ex)
            {
                sph.response.OnConnectionDone(false);
                P2PLogger.StaticDebugLog(P2PLogFilter.FILTER_SRConnection, "exception in EndConnect" + ex);

                return;
            }

            sph.response.OnConnectionDone(sph.tcpSocket.Connected);

            if (sph.Connected)
            {
                sph.tcpSocket.BeginReceive(sph.buffer, sph.startingPos,
                    sph.BufferSize - sph.startingPos, 0,
                    new AsyncCallback(ReceiveCallback), sph);
            }
        }

        public static void ReceiveCallback(IAsyncResult ar)
        {
            SRProtocolHandler sph = (SRProtocolHandler)ar.AsyncState;
            sph.Receive(ar);
        }

        public void Connect(IPEndPoint serverEP)
        {
            tcpSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP);
            tcpSocket.BeginConnect(serverEP, new AsyncCallback(ConnectCallback), this);
        }

        public bool SendPacket(BasePacket pkt)
        {
            if (Connected == false) { return false; }

            lastSend = DateTime.Now;

            // Responses keep the SeqNo their sender set, so the other side can match them to its
            // request.
            if (!pkt.IsResponse()) { pkt.SeqNo = ++packetSeqNo; }

            byte[] data = pkt.Encode();
            // SendRawMessage returns -1 when disconnected, so that case also gives false.
            return SendRawMessage(data, 0, data.Length) == data.Length;
        }

        public int SendRawMessage(byte[] message, int offset, int length)
        {
            if (this.Connected == false) { return -1; }

            lastSend = DateTime.Now;

            var sent = tcpSocket.Send(message, offset, length, SocketFlags.None);

            if (sent > 0)
            {
                P2PStats.RawBytesSent(sent);
            }

            return sent;
        }

        #region Receive

        /// <summary>
        /// Adds the new bytes to those held from before and parses as many whole packets as fit. It
        /// then moves what is left to the front, grows the buffer if the next packet is larger, and
        /// starts the next receive. A zero-byte read, a socket error, a bad length or any exception
        /// from a handler goes to the catch and ends in OnDisconnect.
        /// </summary>
        void Receive(IAsyncResult ar)
        {
            if (tcpSocket == null)
            {
                return;
            }

            try
            {
                SocketError error;
                int received = tcpSocket.EndReceive(ar, out error);

                if (received <= 0 || error != SocketError.Success)
                {
                    throw new Exception("receive error " + error);
                }

                P2PStats.RawBytesRecved(received);

                lastRecv = DateTime.Now;

                int size = received + this.startingPos;
                int usedBytes = 0;
                bool increaseBufferSize = false;
                int newBufferSize = 0;

                P2PLogger.StaticDebugLog(P2PLogFilter.FILTER_SRConnection, "::Receive receive " + received + " total " + size);

                while (size >= 4)
                {
                    if (!ParsePacket(buffer, size, out usedBytes, out increaseBufferSize, out newBufferSize))
                    {
                        break;
                    }

                    size -= usedBytes;

                    if (size > 0)
                    {
                        Array.Copy(buffer, usedBytes, buffer, 0, size);
                    }
                }

                this.startingPos = size;

                if (increaseBufferSize)
                {
                    P2PLogger.StaticDebugLog(P2PLogFilter.FILTER_SRConnection, "buffer size increase from " + this.BufferSize + " to " + newBufferSize);
                    this.BufferSize = newBufferSize;
                    byte[] newbuffer = new byte[newBufferSize];
                    // Only the size leftover bytes, the start of the large packet, are kept;
                    // startingPos already points past them.
                    Array.Copy(this.buffer, newbuffer, size);
                    this.buffer = newbuffer;
                }

                if (tcpSocket != null)
                {
                    tcpSocket.BeginReceive(buffer, this.startingPos,
                        BufferSize - this.startingPos, SocketFlags.None,
                        new AsyncCallback(ReceiveCallback), this);
                }
            }
            catch (Exception ex)
            {
                P2PLogger.StaticDebugLog(P2PLogFilter.FILTER_SRConnection, "exception in Receive " + ex);
                response.OnDisconnect();
            }
        }

        /// <summary>
        /// Reads the little-endian length at the front: bytes 2C 01 00 00 give 300, for example.
        /// Lengths under 4 or over 10 MB throw; a high top byte makes the value negative, which
        /// fails the same test.
        /// </summary>
        bool ParsePacket(byte[] buffer, int size, out int usedBytes,
            out bool increaseBufferSize, out int newBufferSize)
        {
            usedBytes = 0;
            increaseBufferSize = false;
            newBufferSize = 0;

            if (size < 4)
            {
                return false;
            }

            // first four bytes is packet length
            int sizeField = buffer[0];
            int sizeField2 = buffer[1];
            int sizeField3 = buffer[2];
            int sizeField4 = buffer[3];

            int packetSize = sizeField +
                (sizeField2 << 8) +
                (sizeField3 << 16) +
                (sizeField4 << 24);


            if (packetSize < 4 || packetSize > Globals.MaxPackageSize)
            {
                throw new Exception("invalid packet size " + packetSize);
            }

            // A packet of exactly 4 bytes is the bare length that SendKeepAliveMsg sends, and it
            // is consumed without calling any handler.
            if (packetSize == 4)
            {
                // Keep alive packet
                usedBytes = 4;
                return true;
            }

            // not enough data received for this packet
            if (size < packetSize)
            {
                // With a 1500-byte buffer and a 4000-byte packet, if 1500 bytes arrive, this asks
                // for a 4000-byte buffer, and Receive then waits for the other 2500.
                if (packetSize > buffer.Length)
                {
                    increaseBufferSize = true;
                    newBufferSize = packetSize;
                }

                return false;
            }

            PacketParser.ParseAndHandlePacket(buffer, packetSize, this.response);

            usedBytes = packetSize;

            return true;
        }

        /// <summary>
        /// Sends a 4-byte length-only packet whose length field is 4 in little-endian order.
        /// </summary>
        public void SendKeepAliveMsg()
        {
            byte[] msg = new byte[4];
            msg[0] = 4;

            SendRawMessage(msg, 0, 4);
        }

        #endregion
    }
}
