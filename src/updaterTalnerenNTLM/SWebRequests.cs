/*
 * Sends HTTP/1.1 requests over raw TCP sockets, either straight to the host or through a WebProxy,
 * and runs an NTLM handshake with the proxy through CONNECT requests. SHttpWebRequest builds the
 * request text, sends it and reads bytes until SHttpWebResponse reports the reply complete.
 * GetResponse does this blocking, while BeginGetResponse hands the reading to
 * AsyncFileDownloadSession. State carries over between calls in two places: the static Session
 * table, mapping host:port to a (S(...)) path segment learned from redirects, and _authHeaders,
 * which is re-sent with every request once stored. For POST, write the body into GetRequestStream
 * and set ContentLength before asking for the response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace updaterTalnerenNTLM
{
    /// <summary>
    /// Host, port and credentials taken from a WebProxy by the Proxy setter; InitSocket connects to
    /// Url:Port, and GetAuthorizedResponse uses User and Pwd for NTLM.
    /// </summary>
    internal class SWebProxy
    {
        public string Url { get; set; }
        public int Port { get; set; }
        public string User { get; set; }
        public string Pwd { get; set; }

        public SWebProxy() { }
    }

    //custom webRequest class 
    public class SHttpWebRequest:System.Net.WebRequest
    {
        /// <summary>
        /// Internal Session data
        /// </summary>
        public static System.Collections.Hashtable Session { get; set; }

        /// <summary>
        /// Internal connection object for proxy
        /// </summary>
        internal System.Net.Sockets.Socket _proxySocket;

        /// <summary>
        /// Request body storage: GetRequestStream wraps this array, and SendRequest copies its
        /// first ContentLength bytes after the headers for POST.
        /// </summary>
        internal byte[] _streamBuffer;

        /// <summary>
        /// Holds the raw reply bytes in GetSResponse; it is grown as data arrives, and
        /// _responseReceived counts the valid prefix.
        /// </summary>
        internal byte[] _responseBuffer;

        internal int _responseReceived;

        public override string ConnectionGroupName { get;set; }

        /// <summary>
        /// Body byte count for POST: SendRequest writes it as the Content-Length header and copies
        /// that many bytes from _streamBuffer.
        /// </summary>
        public override long ContentLength { get; set; }

        internal string _contentType;

        public override string ContentType
        {
            get
            {
                return _contentType;
            }
            set
            {
                _contentType = value;                
            }
        }

        public override ICredentials Credentials { get; set; }

        public override WebHeaderCollection Headers { get; set; }

        internal string _method;
        /// <summary>
        /// HTTP Request Method
        /// HTTP, CONNECT, POST, etc
        /// </summary>
        public override string Method
        {
            get { return _method; }
            // Upper-cased so the exact comparisons with "CONNECT" and "POST" in SendRequest and
            // GetSResponse match whatever case the caller used; a null value throws here.
            set { _method = value.ToUpper(); }
        }

        public override bool PreAuthenticate { get; set; }

        internal SWebProxy _simpleProxy;
        internal System.Net.IWebProxy _proxy;
        
        /// <summary>
        /// Particular Web Proxy
        /// </summary>
        public override System.Net.IWebProxy Proxy
        {
            get
            {
                return _proxy;
            }
            set
            {
                // Null is ignored, so an earlier proxy stays in place.
                if (value == null) return;
                _proxy = value;

                // Only a WebProxy exposes the address needed to open the socket; any other
                // IWebProxy, or a WebProxy without an address, means a direct connection.
                if (_proxy as WebProxy == null || (_proxy as WebProxy).Address == null)
                {
                    _proxy = null;
                    return;
                }

                Uri proxyUri = (_proxy as WebProxy).Address;
                // Credentials are asked for under the NTLM scheme for the request URI, which Init
                // has already set; the plain user name and password are kept for
                // GetAuthorizedResponse.
                NetworkCredential creds = _proxy.Credentials.GetCredential(this._requestUri, "NTLM");
                _simpleProxy = new SWebProxy{ 
                    Port = proxyUri.Port,
                    Url = proxyUri.Host,
                    User = creds.UserName,
                    Pwd = creds.Password };
            }
        }

        internal bool m_keepAlive;
        /// <summary>
        /// Setting true adds a Connection: Keep-Alive header; setting false rewrites an existing
        /// Connection header to Close but adds none. Headers must already exist, so this works only
        /// after construction.
        /// </summary>
        public bool KeepAlive { 
            get
            {
                return m_keepAlive;
            }
            set
            {
                m_keepAlive = value;
                if (m_keepAlive)
                {
                    this.Headers.Add("Connection", "Keep-Alive");
                }
                else
                {
                    if (this.Headers["Connection"] != null) this.Headers["Connection"] = "Close";
                }
            }
        }

        internal Uri _requestUri;

        public override Uri RequestUri
        {
            get { return _requestUri; }
        }

        public override int Timeout { get; set; }

        public override System.Net.Cache.RequestCachePolicy CachePolicy { get; set; }
        public override bool UseDefaultCredentials { get; set; }

        public override void Abort()
        {
        }

        /// <summary>
        /// Matches a path segment such as (S(ab12)) with lowercase letters and digits only.
        /// GetResponse stores it from redirect Location headers, and Init puts it back into later
        /// URLs for the same host and port.
        /// </summary>
        internal static System.Text.RegularExpressions.Regex _sessionPattern = new Regex(@"\(S\([a-z0-9]+\)\)");

        internal void Init(Uri uri)
        {
            // Check whether this is an HTTPS request or not
            if (uri.Scheme.EndsWith("https"))
            {
                // Any scheme ending in https is refused before a socket is opened, because only
                // plain HTTP text is written to the socket.
                throw new WebException("(501) Legacy NTLM over HTTPS is not supported", WebExceptionStatus.ProtocolError);
            }

            Uri targetUri;

            #region Session    
            var sessionMatch = _sessionPattern.Match(uri.AbsoluteUri);
            // Session is static, so the table is shared by every request in the process and
            // created by the first one.
            if (Session == null) Session = new System.Collections.Hashtable();
            {
                string hostSession = string.Format("{0}:{1}", uri.Host, uri.Port);
                if(Session[hostSession] != null && !sessionMatch.Success)
                {
                    targetUri = new Uri(uri.AbsoluteUri.Replace(
                        uri.Authority, string.Concat(uri.Authority, "/", Session[hostSession])));
                }
                else
                {
                    targetUri = uri;
                }
            }

            this._requestUri = targetUri;
            #endregion 

            // Only a default: SendRequest never sends this value, and POST bodies are always
            // labelled application/x-www-form-urlencoded.
            this._contentType = "text/html";

            // A throwaway socket is created only to read the platform's default send and receive
            // buffer sizes; each buffer gets sixteen times that.
            using (Socket sTemp = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                this._streamBuffer = new byte[sTemp.SendBufferSize * 16];
                this._responseBuffer = new byte[sTemp.ReceiveBufferSize * 16];
            }
        }

        /// <summary>
        /// Host uses the URI as given; a stored session segment changes only the path, not the host
        /// or port.
        /// </summary>
        public SHttpWebRequest(Uri uri)
        {
            this.Init(uri);

            this.Headers = new WebHeaderCollection();
            this.Headers.Add("Host", string.Concat(uri.Host, ":", uri.Port));
            this.Method = "GET";
        }
        /// <summary>
        /// The header collection is shared with the source request, not copied, so later additions
        /// here also appear there.
        /// </summary>
        public SHttpWebRequest(HttpWebRequest webRequest)
        {
            this.Init(webRequest.RequestUri);
            this.Headers = webRequest.Headers;
            this.Method = webRequest.Method;
        }

        /// <summary>
        /// Set by GetAuthorizedResponse when only authorization was requested or the final reply is
        /// 404. SendRequest appends these headers to every later request, and BeginGetResponse
        /// skips the handshake while they are set.
        /// </summary>
        private WebHeaderCollection _authHeaders;

        public override IAsyncResult BeginGetRequestStream(AsyncCallback callback, object state)
        {
            return base.BeginGetRequestStream(callback, state);
        }

        public override System.IO.Stream EndGetRequestStream(IAsyncResult asyncResult)
        {
            return base.EndGetRequestStream(asyncResult);
        }

        /// <summary>
        /// Connecting, the optional NTLM handshake and the send all run on the caller's thread;
        /// only receiving is asynchronous. The new session's socket starts null, so InitSocket
        /// always opens a fresh connection here.
        /// </summary>
        public override IAsyncResult BeginGetResponse(AsyncCallback callback, object state)
        {
            var session = new AsyncFileDownloadSession(callback, state);

            InitSocket(ref session.AsyncSocket, this.RequestUri);

            if (this._authHeaders == null && this._proxy != null)
            {
                // authorizationOnly true makes GetAuthorizedResponse store the headers after the
                // Type 3 exchange, so they ride along with the real request below.
                this.GetAuthorizedResponse(
                    this.RequestUri,
                    this._simpleProxy.User,
                    this._simpleProxy.Pwd,
                    ref session.AsyncSocket, true);

                // Reconnects only if the handshake left the socket null, which GetSResponse does
                // when the proxy answered Proxy-Connection: close.
                this.InitSocket(ref session.AsyncSocket, this.RequestUri);
            }

            this.SendRequest(session.AsyncSocket, this.RequestUri);

            // The callback runs once the received bytes parse as complete or the connection ends.
            session.PostReceive();
            return session.AsyncResult;
        }

        public override WebResponse EndGetResponse(IAsyncResult asyncResult)
        {
            var session = (asyncResult as AsyncResult).Session as AsyncFileDownloadSession;
            // A socket error that ended the receive fails the request, as Receive does in
            // GetSResponse.
            if (session.AsyncEventArgs.SocketError != SocketError.Success)
                throw new SocketException((int)session.AsyncEventArgs.SocketError);
            // Parses whatever the session gathered, which may be a partial reply if the peer
            // closed early.
            var responseMessage = new SHttpWebResponse(session.AsyncBuffer, session.AsyncReceived);
            
            // Mirrors GetSResponse: a case-insensitive Proxy-Connection: close closes the socket.
            if(responseMessage.Headers["Proxy-Connection"] != null && responseMessage.Headers["Proxy-Connection"].ToLower() == "close")
            {
                session.AsyncSocket.Disconnect(true);
                session.AsyncSocket.Close();
                session.AsyncSocket = null;
            }
            
            return responseMessage;
            
        }

        /// <summary>
        /// Each call returns a new fixed-size stream at position zero over the same array, so the
        /// body must fit in _streamBuffer, and ContentLength must equal the bytes written.
        /// </summary>
        public override System.IO.Stream GetRequestStream()
        {
            return new System.IO.MemoryStream(_streamBuffer);
        }

        /// <summary>
        /// _proxySocket is kept on the instance, so repeated calls reuse the connection until a
        /// proxy asks to close it.
        /// </summary>
        public override WebResponse GetResponse()
        {
            var response = GetSResponse(this._requestUri, ref this._proxySocket);

            // check proxy may need authentification
            if (response.StatusCode == System.Net.HttpStatusCode.ProxyAuthenticationRequired)
            {
                // With authorizationOnly false, the request is sent once more with the auth
                // headers, and that reply is checked below. _simpleProxy is set only for a
                // WebProxy with an address.
                response = GetAuthorizedResponse(
                    this._requestUri,
                    this._simpleProxy.User,
                    this._simpleProxy.Pwd,
                    ref this._proxySocket, authorizationOnly:false);
            }
            switch (response.StatusCode)
            {
                case HttpStatusCode.MovedPermanently:
                case HttpStatusCode.Found:
                case HttpStatusCode.SeeOther:
                case HttpStatusCode.TemporaryRedirect:
                    // A Location holding a (S(...)) segment is stored under the original host:port
                    // so Init adds it to later requests.
                    var redirectMatch = _sessionPattern.Match(response.Headers["Location"]);
                    if(redirectMatch.Success)
                    {
                        Session[string.Format("{0}:{1}", this._requestUri.Host, this._requestUri.Port)] = redirectMatch.Value;
                    }

                    // Location is taken relative to the current request, so a path keeps its
                    // scheme, host and port and an absolute URL stays whole. Only one redirect is
                    // followed.
                    var uri = new Uri(this.RequestUri, response.Headers["Location"]);
                    // The Location is resolved against the current URI, and only one redirect is
                    // followed. Its reply is returned whatever its status, without the error
                    // mapping below.
                    return GetSResponse(uri, ref this._proxySocket);
                case HttpStatusCode.OK:
                    return response;
                // 404 maps to NameResolutionFailure. A Squid ERR_DNS_FAIL header overrides either
                // 404 or 503 to ConnectFailure. A 503 without it leaves the switch and is
                // returned.
                case HttpStatusCode.NotFound:
                case HttpStatusCode.ServiceUnavailable:
                    WebExceptionStatus? error = null;

                    if (response.StatusCode == HttpStatusCode.NotFound)
                    {
                        error = WebExceptionStatus.NameResolutionFailure;
                    }
                    if(response.Headers["X-Squid-Error"] != null && response.Headers["X-Squid-Error"].Contains("ERR_DNS_FAIL"))
                    {
                        error = WebExceptionStatus.ConnectFailure;
                    }

                    if (error != null)
                    {
                        throw new WebException(String.Format("Удаленный сервер вернул ошибку: ({0}) {1}", (int)response.StatusCode, response.StatusCode.ToString()), null, error.Value, response);
                    }
                    break;
                case HttpStatusCode.BadRequest:
                    // A 400 throws only when Squid reports ERR_INVALID_URL; otherwise the response
                    // is returned.
                    if (response.Headers["X-Squid-Error"] != null && response.Headers["X-Squid-Error"].Contains("ERR_INVALID_URL"))
                    {
                        throw new WebException(String.Format("Удаленный сервер вернул ошибку: ({0}) {1}", (int)response.StatusCode, response.StatusCode.ToString()), null, WebExceptionStatus.NameResolutionFailure, response);
                    }
                    break;

                // Every other status, including a 407 left after the handshake, throws
                // ProtocolError with the response attached.
                default:
                    throw new WebException(String.Format("Удаленный сервер вернул ошибку: ({0}) {1}", (int)response.StatusCode, response.StatusCode.ToString()), null, WebExceptionStatus.ProtocolError, response);
            }
            return response;
        }

        /// <summary>
        /// Connects only when socket is null, so an open socket is reused. It dials the proxy when
        /// _proxy is set, else the request host. The timeouts are 10,000,000 ms, about 2.8 hours.
        /// </summary>
        internal void InitSocket(ref Socket socket, Uri requestUri)
        {
            if (socket == null)
            {
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                socket.ReceiveBufferSize = socket.ReceiveBufferSize * 16;
                socket.SendTimeout = 1000 * 10000; // return in 10000sec
                socket.ReceiveTimeout = 1000 * 10000;
                if (_proxy != null)
                    socket.Connect(_simpleProxy.Url, _simpleProxy.Port);
                else
                    socket.Connect(requestUri.Host, requestUri.Port);
            }
        }

        /// <summary>
        /// Writes each header as "Name: value" plus CRLF, in collection order; an empty collection
        /// yields an empty string.
        /// </summary>
        internal string GetHeadersString(WebHeaderCollection headers)
        {
            string str = "";
            foreach (string name in headers)
            {
                str += string.Format("{0}: {1}\r\n", name, headers[name]);
            }
            return str;
        }

        /// <summary>
        /// Sends the request line, headers and, for POST, the body in a single Send, returning the
        /// byte count the socket accepted.
        /// </summary>
        private int SendRequest(Socket connection, Uri requestUri, WebHeaderCollection injectedHeaders = null)
        {
            bool isSSL = this.Method.Equals("CONNECT");
            bool isPost = this.Method.Equals("POST");//проверка POST/get

            string requestData = isSSL ?
                requestUri.Host + ":" + requestUri.Port :
                requestUri.AbsoluteUri;

            string headers = String.Format("{0} {1} HTTP/1.1\r\n", Method, requestData);

            // A CONNECT leaves out the request's own headers, but injected and stored auth headers
            // are still sent.
            if (!isSSL)
                headers += GetHeadersString(Headers);

            // Append additional headers
            if (injectedHeaders != null)
                headers += GetHeadersString(injectedHeaders);

            // reinject the headers that confirm the proxy authentification
            if (this._authHeaders != null)
                headers += GetHeadersString(this._authHeaders);

            //Send content headers if method is sending content
            if (isPost)
            {
                headers += String.Format("Content-Length: {0}\r\n", this.ContentLength);
                headers += String.Format("Content-Type: {0}\r\n", "application/x-www-form-urlencoded");
            }

            headers += "\r\n";

            byte[] data;
            // Header text is encoded in code page 1251, so headersLength counts bytes in that
            // encoding and the body starts exactly after them.
            System.Text.Encoding coding = System.Text.Encoding.GetEncoding(1251);


            //Send content if post
            if (isPost)
            {
                int headersLength = coding.GetByteCount(headers);
                // Example: 200 header bytes and ContentLength 30 give a 230-byte array, with
                // _streamBuffer[0..29] copied to offset 200.
                data = new byte[headersLength + this.ContentLength];

                coding.GetBytes(headers).CopyTo(data, 0);
                Array.Copy(_streamBuffer, 0, data, headersLength, this.ContentLength);
            }
            else
            {
                data = coding.GetBytes(headers);
            }
            return connection.Send(data);
        }

        /// <summary>
        /// Blocking cycle: connect if needed, send, then read until the bytes parse as complete,
        /// the peer closes, or a CONNECT receives its 200.
        /// </summary>
        private SHttpWebResponse GetSResponse(Uri requestUri, ref Socket connection, WebHeaderCollection injectedHeaders = null)
        {
            InitSocket(ref connection, requestUri);

            SendRequest(connection, requestUri, injectedHeaders);

            // The count restarts at zero, so the buffer is refilled from its start and keeps the
            // size earlier calls gave it.
            _responseReceived = 0;
            SHttpWebResponse response;

            while (true)
            {
                // Each read asks for up to ReceiveBufferSize bytes at the current end; the resize
                // below keeps that much room free after the data for the next read.
                var received = connection.Receive(
                    _responseBuffer,
                    this._responseReceived,
                    connection.ReceiveBufferSize,
                    SocketFlags.None);

                // Zero bytes means the peer closed, and whatever arrived is parsed as the
                // response.
                if (received == 0) break;

                this._responseReceived += received;

                Array.Resize(ref _responseBuffer, this._responseReceived + connection.ReceiveBufferSize);

                // The whole buffer is reparsed after every read to test completeness, so parsing
                // cost grows with the reply size.
                using (var partialResponse = new SHttpWebResponse(this._responseBuffer, this._responseReceived))
                {
                    // A 200 to CONNECT opens the tunnel and has no body, so its head is all of it.
                    if (partialResponse.Complete || this.Method == "CONNECT" && partialResponse.StatusCode == HttpStatusCode.OK && partialResponse.Content != null) break;
                }
            }

            response = new SHttpWebResponse(this._responseBuffer, this._responseReceived);

            // The check ignores case; the socket is closed and nulled so the next InitSocket
            // connects afresh.
            if (response.Headers["Proxy-Connection"] != null && response.Headers["Proxy-Connection"].ToLower() == "close")
            {
                connection.Disconnect(true);
                connection.Close();
                connection = null;
            }

            // ResponseUri is the URI actually requested, so after a redirect it is the Location
            // target.
            response._responseUri = requestUri;
            return response;
        }

        /// <summary>
        /// Runs an NTLM handshake on one connection. A bare CONNECT comes first, and a 200 ends it
        /// there. Otherwise Type 1 is sent, the Type 2 challenge is read from Proxy-Authenticate,
        /// and Type 3 is sent. Method stays CONNECT throughout and is restored on normal return,
        /// but not if something throws.
        /// </summary>
        public SHttpWebResponse GetAuthorizedResponse(Uri requestUri, string userName, string userPass,
            ref Socket connection, bool authorizationOnly = false)
        {
            // Validate we are going to the correct socket and get a response from squid
            var savedMethod = this.Method;

            this.Method = "CONNECT";
            var response = GetSResponse(requestUri, ref connection);
            if (response.StatusCode == HttpStatusCode.OK)
            {
                this.Method = savedMethod;
                return response;
            }

            WebHeaderCollection authHeaders = new WebHeaderCollection();
            string header1 = new NTLM.Message1().GetString();

            // Keep-Alive asks the proxy to hold the socket open, since NTLM authenticates the
            // connection that carries all three messages.
            authHeaders.Add("Proxy-Connection", "Keep-Alive");
            authHeaders.Add("Proxy-Authorization", string.Format("NTLM {0}", header1));

            // ParseAuthHeader returns false rather than throwing when the header is missing or not
            // NTLM, so the handshake goes on with an unparsed Message2.
            NTLM.Message2 message2 = new NTLM.Message2(
                GetSResponse(requestUri, ref connection, authHeaders).Headers["Proxy-Authenticate"]);
            
            string header3 = new NTLM.Message3(message2, userName, userPass).GetString();
            // The indexer replaces the Type 1 value, so a single Proxy-Authorization header
            // carries Type 3.
            authHeaders["Proxy-Authorization"] = string.Format("NTLM {0}", header3);

            var responseMessage = GetSResponse(requestUri, ref connection, authHeaders);
            this.Method = savedMethod;

            // Only this branch stores the headers; in the other, the request is repeated with them
            // once but they are not kept.
            if (authorizationOnly || responseMessage.StatusCode == HttpStatusCode.NotFound)
            {
                _authHeaders = authHeaders;
                return responseMessage;
            }
            else
            {
                // Resends the request with its restored method and the Type 3 headers, and returns
                // that reply.
                return GetSResponse(requestUri, ref connection, authHeaders);
            }
        }
    }

    /// <summary>
    /// Parses a raw HTTP reply held in bytes. The status line and headers come from the text before
    /// the first blank line, and the body is the rest. Complete tells the receive loops when to
    /// stop.
    /// </summary>
    public class SHttpWebResponse : WebResponse
    {
        public string Version { get; set; }
        public string Content { get; set; }
        public HttpStatusCode StatusCode { get; set; }

        internal byte[] responseBuffer;
        internal WebHeaderCollection _headers;

        public override WebHeaderCollection Headers
        {
            get { return _headers; }
        }

        /// <summary>
        /// Takes the version and status code from a line like "HTTP/1.1 407 Proxy Authentication
        /// Required".
        /// </summary>
        internal Regex response_head = new Regex(@"^HTTP/(?<version>\d\.\d)\s+(?<code>\d+)");

        /// <summary>
        /// Body byte count measured by the byte-array constructor; ContentLength prefers the
        /// Content-Length header over it.
        /// </summary>
        internal long? _contentLength;

        #region Skip Response
        /// <summary>
        /// Case-insensitive exact match of Transfer-Encoding against chunked.
        /// </summary>
        public bool isChunked
        {
            get
            {
                return (Headers != null && 
                    Headers["Transfer-Encoding"] != null &&
                    Headers["Transfer-Encoding"].ToLower() == "chunked");
            }
        }
        public bool hasAllChunks
        {
            get
            {
                return Content != null && Content.EndsWith("0\r\n\r\n");
            }
        }

        /// <summary>
        /// Response have been received completely as expected
        /// </summary>
        public bool Complete
        {
            get
            {
                // A chunked body is complete when Content ends with the zero-size last chunk and
                // its blank line.
                if (this.isChunked && this.hasAllChunks)
                    return true;
                // Without a length header the body ends only where the connection closes.
                if (!this.isChunked && Headers != null && Headers["Content-Length"] == null)
                    return false;
                // Example: a 120-byte head and Content-Length 500 give a target of 120 + 4 + 500 =
                // 624, reached once the buffer holds 624 bytes.
                var target =
                    this.HeadSize
                    + 4
                    + this.ContentLength;
                if (!this.isChunked && responseBuffer.Length >= target)
                    return true;

                return false;
            }
        }

        #endregion
        public override long ContentLength
        {
            get
            {
                if (Headers != null && Headers["Content-Length"] != null)
                {
                    return Convert.ToInt64(Headers["Content-Length"]);
                }
                // Without the header, it uses the measured body length, else the UTF-8 size of
                // Content, else 0.
                return _contentLength ?? Encoding.UTF8.GetByteCount(Content ?? "");
            }
            set
            {
                _contentLength = value;
            }
        }
        public override string ContentType
        {
            get
            {
                if (Headers != null && Headers["Content-Type"] != null)
                {
                    return Headers["Content-Type"];
                }
                return null;
            }
            set
            {
                // Without parsed headers the assignment is dropped.
                if (Headers != null)
                {
                    Headers["Content-Type"] = value;
                }
            }
        }

        public override bool IsMutuallyAuthenticated
        {
            get
            {
                return base.IsMutuallyAuthenticated;
            }
        }
        public override bool IsFromCache
        {
            get
            {
                return base.IsFromCache;
            }
        }

        private System.IO.Stream stream;
        /// <summary>
        /// Byte length of the head without the CRLFCRLF separator; before a blank line has arrived
        /// it covers the whole buffer.
        /// </summary>
        public long HeadSize;

        /// <summary>
        /// responseBuffer is not set here; Complete's length check and the non-chunked
        /// GetResponseStream path expect the byte-array constructor.
        /// </summary>
        public SHttpWebResponse(WebResponse webResponse)
        {
            var webResponseHttp = (HttpWebResponse)webResponse;
            this.StatusCode = webResponseHttp.StatusCode;
            this._headers = webResponseHttp.Headers;
            using (var sourceStream = webResponseHttp.GetResponseStream())
            using (var sr = new System.IO.StreamReader(sourceStream))
                this.Content = sr.ReadToEnd();
        }

        /// <summary>
        /// Copies the first length bytes, so the caller can keep reusing its buffer.
        /// </summary>
        public SHttpWebResponse(byte[] buffer, int length)
        {
            this.responseBuffer = new byte[length];
            Array.Copy(buffer, this.responseBuffer, length);

            // Decoded as UTF-8, and HeadSize is measured in UTF-8 bytes so it can index
            // responseBuffer.
            var stringBuffer = Encoding.UTF8.GetString(buffer, 0, length);
            // An empty buffer leaves headers null and StatusCode 0. Complete then returns false
            // through its null checks, since its target is 4 bytes.
            if (length == 0) return;

            var parts = stringBuffer
                .Split(new string[] { "\r\n\r\n" }, 2, StringSplitOptions.None);

            var head = parts[0];

            HeadSize = Encoding.UTF8.GetByteCount(head);

            if (parts.Length == 2)
            {
                this.Content = parts[1];
                // Example: 300 bytes with a 100-byte head give a body of 300 - 100 - 4 = 196
                // bytes.
                this._contentLength = length - this.HeadSize - 4;
            }

            _headers = new WebHeaderCollection();

            var rows = head.Split(new string[] { "\r\n" }, StringSplitOptions.None);
            foreach (var row in rows)
            {
                if (row.StartsWith("HTTP"))
                {
                    var status = response_head.Match(row);
                    Version = status.Groups["version"].Value;
                    StatusCode = (HttpStatusCode)Convert.ToInt32(status.Groups["code"].Value);
                }
                else
                {
                    // Rows without a colon are skipped, and only the first colon splits, so "Host:
                    // a:80" keeps the value "a:80".
                    var header = row.Split(new char[] { ':' }, 2);
                    if (header.Length == 2)
                        _headers.Add(header[0].Trim(), header[1].Trim());
                }
            }
        }

        public override System.IO.Stream GetResponseStream()
        {
            // Rebuilds a chunked body from every second line, the data after each size line.
            // Example: "5\r\nhello\r\n0\r\n\r\n" splits into 5, hello, 0, "", "" and yields
            // "hello".
            if (this.isChunked && Content != null)
            {                
                string str = "";
                var splits = Content.Split(new string[] { "\r\n" }, StringSplitOptions.None);
                for (int l = 0; l < splits.Length - 1; l += 2)
                {
                    str += splits[l + 1];
                }

                str = str.Trim();
                stream = new System.IO.MemoryStream(Encoding.UTF8.GetBytes(str));
            }
            else
            {
                // Reads the body straight from responseBuffer, skipping the head and its blank
                // line, for ContentLength bytes.
                stream = new System.IO.MemoryStream(
                responseBuffer, (int)HeadSize + 4,
                (int)ContentLength);
            }

            return stream;
        }
        public override void Close()
        {
            // Closes only the last stream handed out by GetResponseStream.
            if (stream != null)
            {
                stream.Close();
                stream = null;
            }
        }

        internal Uri _responseUri;
        public override Uri ResponseUri
        {
            get
            {
                return _responseUri;
            }
        }
    }
}
