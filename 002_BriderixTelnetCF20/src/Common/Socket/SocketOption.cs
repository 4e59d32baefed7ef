namespace Briderix.Common
{
   using System;
   using System.Net;
   using System.Net.Sockets;
   /// <summary>
   /// Contains any settings for the Tcp or SslTcp component.
   /// </summary>
   public class SocketOption
   {
      internal SocketBase Owner;
      internal SocketOption( SocketBase socketBase ) {
         Owner = socketBase;
      }
      /// <summary>
      /// Sets the local endpoint (IPEndpoint) where to connect from.
      /// <note type="implementnotes">To change this using a control, use ComponentName.ClientSocket.LocalEndPoint.Address.Text = </note>
      /// </summary>
      public IPEndPoint LocalEndPoint;

      /// <summary>
      /// Extra ports tried after LocalEndPoint.Port; 0 tries that port only.
      /// </summary>
      int _LocalPortRange;
      /// <summary>
      /// Exception is raised if component is unable to bind to local port. Typically, this means the port (LocalEndpoint.Port) is not open.
      /// LocalPortRange sets a range after LocalEndPoint.Port to try. If LocalPortRange = 5 and LocalEndPoint.Port = 3030
      /// we will try ports 3030 - 3035, and fail after that. The default value for LocalPortRange is 0.
      /// </summary>
      public int LocalPortRange {
         get { return _LocalPortRange; }
         set { _LocalPortRange = value; }
      }


      int _SendTimeout = 0;
      int _ReceiveBufferSize = 32768;
      int _SendBufferSize = 8192;
      /// <summary>
      /// The local port in use for the current connection. This will generally be LocalEndPoint.Port, but in circumstances where
      /// LocalPortRange is set and LocalEndPoint.Port is already in use, this will show the port within the LocalPortRange that was used.
      /// </summary>
      int CurrentLocalPort;

      /// <summary>
      /// Binds the socket to LocalEndPoint.Address on a port from LocalEndPoint.Port through Port +
      /// LocalPortRange. The search starts just after the port bound last time and then wraps
      /// round. For Port 3030, range 5 and 3031 used last, it tries 3032–3035, then 3030–3031.
      /// </summary>
      internal void BindLocalEndPoint() {
         ReceiveBufferSize = _ReceiveBufferSize;
         SendTimeout = _SendTimeout;
         SendBufferSize = _SendBufferSize;
         if (LocalEndPoint != null) {
            // Try to bind to a port starting at
            // the last port we used, +1, then going to the LocalEndPoint.Port
            if (CurrentLocalPort == 0)
               // start at LocalEndPoint.Port - 1
               // to grab LocalEndPoint.Port, if free
               CurrentLocalPort = LocalEndPoint.Port - 1;
            for (int i = CurrentLocalPort + 1; i <= LocalEndPoint.Port + LocalPortRange; i++) {
               try {
                  Owner.Socket.Bind( new IPEndPoint( LocalEndPoint.Address, i ) );
                  CurrentLocalPort = i;
               } catch (Exception ex) {
                  // On the first bind, only the last port in the range gives up. Later binds move
                  // on to the wrapped search below.
                  if ( ( CurrentLocalPort == LocalEndPoint.Port - 1 )
                        && ( i == LocalEndPoint.Port + LocalPortRange ) )
                     throw ex;
                  continue;
               }
               return;
            }

            for (int i = LocalEndPoint.Port; i <= CurrentLocalPort; i++) {
               try {
                  Owner.Socket.Bind( new IPEndPoint( LocalEndPoint.Address, i ) );
                  CurrentLocalPort = i;
               } catch (Exception ex) {
                  // The wrapped search ends at the port bound last time, so failing there means
                  // every port in the range has been tried.
                  if ( i == CurrentLocalPort )
                     throw ex;
                  continue;
               }
               break;
            }
         }
      }

      /// <summary>
      /// Changes the period of time an AsyncSend will wait for the data
      /// to be sent before generating an error. Milliseconds.
      /// </summary>
      public int SendTimeout {
         get { return 0; }
         set { }
      }

      /// <summary>
      /// Sets the amount of data to buffer when performing a AsyncReceive callback. Bytes
      /// </summary>
      public int ReceiveBufferSize {
         get {
            // Once a socket exists, the live option value is reported instead of the stored one.
            if (Owner.socket != null)
               return (int)Owner.socket.GetSocketOption( SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer );
            return _ReceiveBufferSize;
         }
         set { }
      }

      /// <summary>
      /// Sets the amount of data to write to the socket with each write operation.
      /// </summary>
      public int SendBufferSize {
         get {
            if (Owner.socket != null)
               return (int)Owner.socket.GetSocketOption( SocketOptionLevel.Socket, SocketOptionName.SendBuffer );
            return _SendBufferSize;
         }
         set {
            // Stored so BindLocalEndPoint can apply it to a socket created later, and applied now
            // when a socket exists.
            _SendBufferSize = value;
            if (Owner.socket != null)
               Owner.socket.SetSocketOption( SocketOptionLevel.Socket, SocketOptionName.SendBuffer, _SendBufferSize );
         }
      }
   }
}
