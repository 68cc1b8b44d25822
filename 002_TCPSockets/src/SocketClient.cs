/*
 * Wraps an IPv4 TCP client socket that connects to a host found through DNS and offers two ways to
 * exchange bytes. The first is a blocking Send followed by ReadRespond, which polls the socket and
 * gathers whatever it has available. The second is a BeginReceive loop that keeps delivering
 * messages through OnDataRecieved. Send and ReadRespond first call the private connect, which
 * builds a new socket and starts Reconnect only when the current one is neither connected nor
 * still connecting. Reconnect waits at most 200 ms for the connect, so callers can reach the
 * socket before it completes. Most failures are caught, passed to OnError as text and written to
 * the console, not thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Net;
using System.IO;

namespace TCPSockets {
    /// <summary>
    /// Raised with the bytes gathered for one asynchronous message; the array can be null when a
    /// zero-byte read arrives before any data.
    /// </summary>
    public delegate void DataRecievedEvent(byte[] b);
    /// <summary>
    /// Carries only the exception's Message text, not the exception itself.
    /// </summary>
    public delegate void ErrorEvent(string sError);
    public delegate void ReturnMessageEvent(string sMessage);
    /// <summary>
    /// iProgress is the number of response bytes ReadRespond has gathered so far, not a percentage.
    /// </summary>
    public delegate void DataProgressEvent(string sFileName,int iProgress);
    public class SocketClient : IDisposable
    {
        #region Variables
        /// <summary>
        /// Largest chunk that a single synchronous Receive in ReadRespond asks for.
        /// </summary>
        private const int iByteSize = 8192;
        /// <summary>
        /// Signaled by ConnectCallback once EndConnect succeeds; Reconnect waits on it and swaps in
        /// a fresh unsignaled event when it drops a live connection.
        /// </summary>
        public ManualResetEvent connectDone = new ManualResetEvent(false);
        private ManualResetEvent sendDone = new ManualResetEvent(false);
        /// <summary>
        /// Set after each asynchronous message is handed on; this class never resets it, so once
        /// set it stays signaled.
        /// </summary>
        public ManualResetEvent receiveDone = new ManualResetEvent(false);
        /// <summary>
        /// Milliseconds that Reconnect waits for the connect and that ReadRespond waits once when
        /// no data is yet available.
        /// </summary>
        private const int iSleepTime = 200;
        private string ipAddress = string.Empty;
        private Socket socket;
        int iPort;
        IPEndPoint remoteEP;
        /// <summary>
        /// Result of the last BeginConnect; Connect checks it so that a pending connect is left
        /// alone and its socket is not replaced.
        /// </summary>
        IAsyncResult connectResult;
        /// <summary>
        /// Accumulator behind ResponseBytes for the synchronous read loop.
        /// </summary>
        private byte[] responseBytes = null;
        #endregion
        #region Delegates
        /// <summary>
        /// Raised from the receive loop started by Receive, once per assembled message.
        /// </summary>
        public event DataRecievedEvent OnDataRecieved;
        public event ErrorEvent OnError;
        public event ReturnMessageEvent OnReturnMessage;
        /// <summary>
        /// Raised only by ReadRespond, and only when it is given a non-empty file name.
        /// </summary>
        public event DataProgressEvent OnProgressEvent;
        #endregion
        #region Constructors
        /// <summary>
        /// Stores the address and port for later automatic reconnects and connects at once unless
        /// the address is empty; a failure here reaches only the console, because no handler can be
        /// attached before the constructor returns.
        /// </summary>
        public SocketClient(string iipAddress,int iiPort)
        {
            try
            {
                IpAddress = iipAddress; Port = iiPort;
                if (iipAddress != string.Empty)
                {
                    Connect(IpAddress, Port);
                }
            }
            catch(Exception ex) {
                onError(ex);
            }
        }         
        #endregion              

        #region Properties
        private string IpAddress
        {
            get { return ipAddress; }
            set { ipAddress = value; }
        }
        private int Port
        {
            get { return iPort; }
            set { iPort = value; }
        }



        /// <summary>
        /// Any exception while reading the state, such as when no socket was ever created, yields
        /// false.
        /// </summary>
        public bool Connected()
        {
            bool bRet=false;
            try
            {
                bRet =  socket.Connected;
            }
            catch
            { 
            }
            return bRet;
        }
        #endregion
        #region Functions
        #region Connections
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing && socket != null)
            {
                try
                {
                    socket.Shutdown(SocketShutdown.Both);
                    socket.Close();
                }
                catch (Exception ex)
                {
                    onError(ex);
                }
            }
        }

        /// <summary>
        /// Disconnect(true) keeps the socket reusable so BeginConnect can run on it again; because
        /// the wait is capped at 200 ms, this can return while the connect is still in progress,
        /// and ConnectCallback then finishes it later.
        /// </summary>
        public void Reconnect()
        {
            try
            {
                if (socket.Connected)
                {
                    socket.Disconnect(true);
                    connectDone.Close();
                    connectDone = new ManualResetEvent(false);
                    Thread.Sleep(50);
                }
                // The socket is passed as the state object so that ConnectCallback can call
                // EndConnect on it.
                connectResult = socket.BeginConnect(remoteEP, new AsyncCallback(ConnectCallback), socket);
                connectDone.WaitOne(iSleepTime);               
            }
            catch (Exception ex)
            {
                onError(ex);
            }
        }
        /// <summary>
        /// The address and port given here only build the endpoint and are not stored, so later
        /// automatic reconnects through connect use the values passed to the constructor.
        /// </summary>
        public void Connect(string ipAddres, int iPort)
        {
            try
            {
                // An existing connected socket, or one whose connect is still pending, is kept as
                // it is. Any other socket is closed, because a new one is created with fresh timeouts.
                if (socket != null)
                {
                    if (socket.Connected || (connectResult != null && !connectResult.IsCompleted))
                        return;
                    socket.Close();
                }

                socket= new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP);
                // These timeouts, in milliseconds, bound only the blocking Send and Receive calls,
                // not the asynchronous ones.
                socket.SendTimeout = 2000; socket.ReceiveTimeout = 5000;                    
                
                IPHostEntry ipHostInfo = Dns.GetHostEntry(ipAddres);
                // The socket is IPv4 only, so the first IPv4 address resolved is used. A host with
                // none is reported through OnError.
                IPAddress ipAddress = ipHostInfo.AddressList.First(address => address.AddressFamily == AddressFamily.InterNetwork);
                remoteEP = new IPEndPoint(ipAddress, iPort);
                Reconnect();
            }
            catch (Exception ex)
            {
                onError(ex);
            }
        } 
        /// <summary>
        /// Called before each Send and ReadRespond; a connected socket is left untouched, otherwise
        /// Connect decides whether to rebuild it.
        /// </summary>
        private void connect() {
            if (socket != null && socket.Connected)
                return;
            Connect(ipAddress,iPort);
        }
        /// <summary>
        /// On failure connectDone stays unsignaled, so the wait in Reconnect simply runs out after
        /// 200 ms.
        /// </summary>
        private void ConnectCallback(IAsyncResult ar)
        {
            try
            {
                Socket client = (Socket)ar.AsyncState;
                client.EndConnect(ar);
                onReturnMessage(string.Format("Socket connected to {0}", client.RemoteEndPoint.ToString()));
                connectDone.Set();
            }
            catch (Exception ex)
            {
                onError(ex);
            }
        }
        #endregion
        #region Send
        /// <summary>
        /// With doASync true the send starts in the background and null is returned at once; with
        /// false the call blocks and returns whatever ReadRespond collects as the reply, or null on
        /// failure.
        /// </summary>
        public byte[] Send(byte[] bytes, bool doASync)
        {
            connect();
            byte[] b = null;
            if (doASync)
            { b = sendASync(bytes); }
            else
            { b = sendSync(bytes); }
            return b;
        }
        private byte[] sendSync(byte[] bytes)
        {
            try
            {
                // The short pauses before sending and before reading give the peer time to react
                // before ReadRespond polls Available.
                Thread.Sleep(10);                    
                socket.Send(bytes,0, bytes.Length, SocketFlags.None);
                Thread.Sleep(10);
				return ReadRespond();
            }
            catch (Exception ex)
            {
                onError(ex);
                return null;
            }
        }
        private byte[] sendASync(byte[] bytes)
        {
            try
            {
                onReturnMessage(string.Format("Sending {0} bytes to server " + socket.RemoteEndPoint.ToString(),bytes.Length));
                socket.BeginSend(bytes, 0, bytes.Length, SocketFlags.None, new AsyncCallback(SendCallback), socket);
            }
            catch (Exception ex)
            {
                onError(ex);
            }
            return null;
        }
        /// <summary>
        /// Completes the background send and signals sendDone; if EndSend fails, the error is
        /// reported and sendDone is not set.
        /// </summary>
        private void SendCallback(IAsyncResult ar)
        {
            try
            {
                Socket client = (Socket)ar.AsyncState;
               
                int bytesSent = client.EndSend(ar);
                onReturnMessage(string.Format("Sent {0} bytes to server " + client.RemoteEndPoint.ToString(), bytesSent));
				sendDone.Set();
            }
            catch (Exception ex)
            {
                onError(ex);
            }
        }
        #endregion
        #region ReadRespond
        public byte[] ReadRespond()
        {
            return ReadRespond("");
        }
        public byte[] ReadRespond(string sFileName)
        {
            connect();
            // A single 200 ms pause gives a slow reply a chance to start; if Available is still
            // zero afterwards, the loop is skipped and null is returned.
            if (socket.Available == 0)
                Thread.Sleep(iSleepTime);
            byte[] bBytes = new byte[iByteSize];
            int iBytes = 1;
            try
            {
                
                // Loop to receive all the data sent by the server. 
                while (socket.Available > 0)
                {
                    // The loop ends the first time Available is zero at the check, so a reply
                    // whose next part arrives later than these 50 ms pauses is cut off at that
                    // point.
                    Thread.Sleep(50);
                    iBytes = socket.Receive(bBytes, bBytes.Length, SocketFlags.None);
                    if (iBytes > 0)
                    {
                        if (iBytes < iByteSize) { 
                            // After a short read the buffer shrinks to exactly the bytes received,
                            // so it can be appended whole; later reads in the same loop then take
                            // at most that many bytes each. For example, a first read of 3000
                            // bytes leaves a 3000-byte buffer for the rest of the reply.
                            Array.Resize(ref bBytes, iBytes);
                            iBytes = 0; }
                        // The setter appends a copy, so reusing bBytes for the next Receive leaves
                        // the data already gathered unchanged.
                        ResponseBytes = bBytes;
                    }
                    if (sFileName.Length > 0) { onProgressEvent(sFileName, ResponseBytes.Length); }
                    Thread.Sleep(50);
                }
                // Taking the result and then assigning null empties the accumulator, so the next
                // reply starts fresh.
                bBytes = ResponseBytes;
                ResponseBytes = null;
            }
            catch (Exception ex)
            {
                onError(ex);
            }
            return bBytes;      
        }
        /// <summary>
        /// Assigning appends rather than replaces: with 8192 bytes held, assigning a 3000-byte
        /// array leaves an 11192-byte array. Assigning null is the only way to empty it.
        /// </summary>
        byte[] ResponseBytes
        {
            get { return responseBytes; }
            set
            {
                try
                {
                    int ilenght = 0;
                    if (value == null)
                    {
                        responseBytes = null;
                        return;
                    }
                    if (responseBytes != null)
                        ilenght = responseBytes.Length;
                    byte[] b = new byte[ilenght + value.Length];
                    if(responseBytes!= null)
                        responseBytes.CopyTo(b, 0);
                    value.CopyTo(b, ilenght);
                    responseBytes = b;
                }
                catch (Exception ex)
                { 
                    onError(ex);
                }
            }
        }

        #region ASync Revieve
        // State object for receiving data from remote device.  
        public class StateObject
        {
            // Client socket.  
            public Socket workSocket = null;
            // Size of receive buffer.  
            public const int BufferSize = 16 * 1024;
            // Receive buffer.  
            public byte[] buffer = new byte[BufferSize];
            // Received data. 
            private byte[] responseBytes = null;
            /// <summary>
            /// Same append-on-assign rule as the outer ResponseBytes, except that failures are
            /// swallowed without any report.
            /// </summary>
            public byte[] ResponseBytes
            {
                get { return responseBytes; }
                set
                {
                    try
                    {
                        int ilenght = 0;
                        if (value == null)
                        {
                            responseBytes = null;
                            return;
                        }
                        if (responseBytes != null)
                            ilenght = responseBytes.Length;
                        byte[] b = new byte[ilenght + value.Length];
                        if (responseBytes != null)
                            responseBytes.CopyTo(b, 0);
                        value.CopyTo(b, ilenght);
                        responseBytes = b;
                    }
                    catch
                    {
                    }
                }
            }
        }               
        /// <summary>
        /// Signals receiveDone and hands the gathered bytes to OnDataRecieved; the finally block
        /// starts the next receive even if a handler threw, unless bReceiveAgain is false.
        /// </summary>
        private void recieved(StateObject state, bool bReceiveAgain = true) {
            try
            {                
                // All the data has arrived; put it in response.                
                try
                {                    
                    receiveDone.Set();
                }
                catch { }
                
                onDataRecieved(state.ResponseBytes); 
            }
            catch (Exception ex) {
                onError(ex);
            }
            finally { if (bReceiveAgain) Receive(); }
        }
        public void Receive()
        {
            receiveASync();
        }
        /// <summary>
        /// Each receive starts with a new StateObject, so bytes from one message never carry into
        /// the next.
        /// </summary>
        private void receiveASync()
        {
            try
            {                
                StateObject state = new StateObject();
                state.workSocket = socket;
                
                // Begin receiving the data from the remote device.  
                socket.BeginReceive(state.buffer, 0, StateObject.BufferSize, SocketFlags.None,new AsyncCallback(receiveCallback), state);                
            }
            catch (Exception ex) {
                onError(ex);
            }
        }
        private void receiveCallback(IAsyncResult ar)
        {
            try
            {
                // Retrieve the state object and the client socket   
                // from the asynchronous state object.  
                StateObject state = (StateObject)ar.AsyncState;
                Socket client = state.workSocket;
                int bytesRead = client.EndReceive(ar);                
                
                onReturnMessage(string.Format("Received {0} bytes from server " + client.RemoteEndPoint.ToString(), bytesRead));
                if (bytesRead > 0)
                {                    
                    try
                    {
                        // A read shorter than the 16384-byte buffer is taken as the end of a
                        // message, and a full buffer means more may follow. For example, 40000
                        // bytes read as 16384, 16384 and 7232 are delivered as one 40000-byte
                        // array. A message of exactly 16384 bytes is held until a later, shorter
                        // read arrives and is joined to it.
                        if (bytesRead < state.buffer.Length)
                        {
                            Array.Resize(ref state.buffer, bytesRead);
                            state.ResponseBytes = state.buffer;
                            bytesRead = 0;
                            // Calling recieved hands the assembled message to the host and then
                            // starts a fresh receive with a new StateObject, so reading goes on
                            // until an error or a zero-byte read stops it.
                            recieved(state);
                        }
                        else
                        {
                            state.ResponseBytes = state.buffer;
                            // The same buffer can be reused because the setter has already copied
                            // its contents.
                            client.BeginReceive(state.buffer, 0, StateObject.BufferSize, SocketFlags.None, new AsyncCallback(receiveCallback), state);
                        }
                    }
                    catch (Exception ex) { onError(ex); }
                }
                // A zero-byte read means the peer has closed: what was gathered is handed on once,
                // and no new receive is started.
                else { recieved(state, false); }
            }
            catch (Exception ex) {
                onError(ex);
            }
        }
        #endregion
        #endregion
        #region Events
        /// <summary>
        /// The null check means raising an event that has no subscribers does nothing.
        /// </summary>
        internal void onDataRecieved(byte[] bytes)
        {
            if (OnDataRecieved != null)
                OnDataRecieved(bytes);
        }
        internal void onReturnMessage(string sMessage)
        {
            if (OnReturnMessage != null)
                OnReturnMessage(sMessage);
        }
        /// <summary>
        /// Handlers receive only the message text, which is also written to the console whether or
        /// not anyone is subscribed.
        /// </summary>
        internal void onError(Exception ex)
        {
            if (OnError != null)
                OnError(ex.Message);
            Console.WriteLine(ex.Message);
        }
        internal void onProgressEvent(string sFileName, int iProgress)
        {
            if (OnProgressEvent != null)
                OnProgressEvent(sFileName, iProgress);
        }
        #endregion
        #endregion
    }
}
