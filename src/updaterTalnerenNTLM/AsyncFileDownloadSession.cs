using System;
using System.Net.Sockets;

namespace updaterTalnerenNTLM
{
    // AsyncFileDownloadSession
    internal class AsyncFileDownloadSession
    {
        public bool IsCompleted;

        public AsyncResult AsyncResult;
        public System.AsyncCallback AsyncCallback;

        public SocketAsyncEventArgs AsyncEventArgs;
        public Socket AsyncSocket;
        public Int32 AsyncReceived;
        public byte[] AsyncBuffer;
        private byte[] receiveBuffer;
        /// <summary>
        /// Tracks one asynchronous receive: accumulates bytes until they parse as a complete
        /// response or the connection ends, then invokes the callback once.
        /// </summary>
        public AsyncFileDownloadSession( System.AsyncCallback callback, object state )
        {
            AsyncCallback = callback;

            this.AsyncResult = new AsyncResult(state);
            // Links the result back to this session so IsCompleted and EndGetResponse can reach
            // the received bytes.
            this.AsyncResult.Session = this;

            // Create Array for temporary storage of received bytes
            using (Socket sTemp = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                // Both buffers are sized from a throwaway socket's default receive size times 16;
                // AsyncBuffer is later resized to exactly the bytes received so far.
                AsyncBuffer = new byte[sTemp.ReceiveBufferSize * 16];
                receiveBuffer = new byte[sTemp.ReceiveBufferSize * 16];
            }

            // SocketAsyncEventArgs
            AsyncEventArgs = new SocketAsyncEventArgs();
            AsyncEventArgs.Completed += new EventHandler<SocketAsyncEventArgs>(SockAsyncEventArgs_Completed);
            // Every receive writes into the start of receiveBuffer; new bytes are copied out
            // before the next receive is posted.
            AsyncEventArgs.SetBuffer(receiveBuffer, 0, receiveBuffer.Length);

            AsyncReceived = 0;
            IsCompleted = false;
        }

        public void PostReceive()
        {
            // AsyncSocket must already be connected and the request sent before this is called.
            bool willRaiseEvent = AsyncSocket.ReceiveAsync(AsyncEventArgs);
            // A synchronous completion raises no Completed event, so its bytes are handled here.
            if (!willRaiseEvent)
            {
                SockAsyncEventArgs_Completed(AsyncSocket, AsyncEventArgs);
            }
        }


        public void SockAsyncEventArgs_Completed(object sender, SocketAsyncEventArgs e)
        {
            // A zero-byte receive means the peer closed; that, or a socket error, ends the session
            // with what was received.
            if (e.LastOperation == SocketAsyncOperation.Receive && e.BytesTransferred != 0)
            {
                // Get prefix
                Int32 prefixBytes = AsyncReceived;

                // Compute AsyncReceived
                AsyncReceived += e.BytesTransferred;

                // Adjust array sizes
                Array.Resize(ref AsyncBuffer, AsyncReceived);

                // Store new bytes
                Array.Copy(e.Buffer, 0, AsyncBuffer, prefixBytes, e.BytesTransferred);

                // The whole accumulated buffer is reparsed after every chunk to decide whether the
                // response is finished.
                var response = new SHttpWebResponse(AsyncBuffer, AsyncReceived);

                if (response.Complete)
                {
                    IsCompleted = true;
                    AsyncCallback(this.AsyncResult);
                    return; // response received!
                }
                else
                {
                    // Not finished yet: queue another receive, which appends after the bytes
                    // already held.
                    PostReceive();
                }
            }
            else
            {
                IsCompleted = true;
                AsyncCallback(this.AsyncResult);
            }
        }
    }
}
