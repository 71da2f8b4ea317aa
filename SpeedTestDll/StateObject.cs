/*
 * Holds per-connection state for asynchronous socket reads: the socket, a receive buffer sized at
 * construction, byte counters and timing fields; ResetBuffers swaps in a fresh zeroed buffer of
 * the stored size.
 */
using System;
using System.Net.Sockets;

namespace SpeedTestDll
{
    // State object for reading client data asynchronously
    public class StateObject
    {
        // Client  socket.
        public Socket workSocket = null;
        // Receive buffer size.
        public int inBufferSize;
        public int outBufferSize;
        // Receive buffer.
        public byte[] inBuffer;
        public int expecting=0;
        public int received=0;
        public long connTime=0;
        public DateTime timeStamp;

        public StateObject(int inBuff, int outBuff)
        {
            inBufferSize = inBuff;
            outBufferSize = outBuff;
            inBuffer = new byte[inBufferSize];
        }
        public void ResetBuffers()
        {
            // A new array replaces the old one, so code still holding the earlier buffer keeps its
            // bytes.
            inBuffer = new byte[inBufferSize];
        }
    }
}
