/*
 * Implements IAsyncResult for the socket download. IsCompleted is read live from the linked
 * AsyncFileDownloadSession and the caller's state is returned unchanged. CompletedSynchronously is
 * always false, and AsyncWaitHandle throws, so callers must rely on the callback.
 */
using System;

namespace updaterTalnerenNTLM
{
    /// <summary>
    /// Summary description for AsyncResult.
    /// </summary>
    public class AsyncResult : IAsyncResult
    {
        private object _state;


        public object Session;

        public AsyncResult( object state )
        {
            _state = state;
        }
        public bool IsCompleted
        {
            get { return (Session as AsyncFileDownloadSession).IsCompleted; }
        }
        public System.Threading.WaitHandle AsyncWaitHandle
        {
            get { throw new NotSupportedException(); }
        }
        public Object AsyncState
        {
            get { return _state; }
        }
        public bool CompletedSynchronously
        {
            get { return false; }
        }
    }

}
