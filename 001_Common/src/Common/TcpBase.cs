/*
 * Provides the TCP client component: it connects by endpoint, address list or host name, writes
 * bytes or text, closes or aborts, and exposes data, state and log events with their protected
 * raise methods. Proxy and socket settings are exposed as content-serialized objects for the
 * designer. State is read by subclasses such as Telnet, which override OnStateChanged. Every
 * AuthenticateAs overload throws NotSupportedException, and ShutdownSsl returns without doing
 * anything.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security;
using System.Windows.Forms;
using System.Security.Cryptography.X509Certificates;

namespace Briderix.Common
{
  public partial class TcpBase : SocketBase
  {
    /// <summary>
    /// The designer default is false, so log data is off unless this is set.
    /// </summary>
    [Category("Marshaling Data"),
    Description("Gets and Sets a value that enables the generation of log data for the OnLog method and Log event."),    
    DefaultValue(typeof(bool), "false")]
    public bool EnableLogEvent
    {
      set
      {
        enableLogEvent = value;
      }
    }

    [Category("Marshaling Data"),
    Description("Raised when Marshal(Data) is called.")]
    protected virtual void OnData(DataEventArgs e)
    {
    }

    [Category("Marshaling Data"),
    Description("Raised when Marshal(Data) is called.")]
    public event DataEventHandler Data
    {
      [Category("Marshaling Data"),
      Description("Raised when Marshal(Data) is called.")]
      add
      {
      }
      [Category("Marshaling Data"),
      Description("Raised when Marshal(Data) is called.")]
      remove
      {
      }
    }

    /// <summary>
    /// Content serialization makes the designer write the proxy's own settings rather than replace
    /// the object, so a getter alone is enough.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Content),
    Description("Specifies optional proxy information.")]
    public Proxy Proxy
    {
      get
      {
        return proxy;
      }
    }

    /// <summary>
    /// Hidden from the property grid because it is runtime connection state, not design-time
    /// configuration.
    /// </summary>
    [Browsable(false)]
    public IPEndPoint RemoteEndPoint
    {
      get
      {
        return remoteEndPoint;
      }
    }

    /// <summary>
    /// Serialized as content in the same way as Proxy; options are changed through the returned
    /// object's setters.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Content),
    Description("Specifies fine control over socket operation.")]
    public TcpSocketOption SocketOption
    {
      get
      {
        return socketOption;
      }
    }

    /// <summary>
    /// Telnet.OnStateChanged reads the state field to choose between its Connected and Disconnected
    /// branches.
    /// </summary>
    [Browsable(false)]
    public ConnectionState State
    {
      get
      {
        return state;
      }
    }

    [Category("Property Changed"),
    Description("Raised when the value of the State property changes.")]
    protected virtual void OnStateChanged(EventArgs e)
    {
    }

    [Category("Property Changed"),
    Description("Raised when the value of the State property changes.")]
    public event EventHandler StateChanged
    {
      [Category("Property Changed"),
      Description("Raised when the value of the State property changes.")]
      add
      {
      }
      [Category("Property Changed"),
      Description("Raised when the value of the State property changes.")]
      remove
      {
      }
    }

    /// <summary>
    /// Returns the NetworkStream subclass in this namespace, which stores read timeouts in its own
    /// field.
    /// </summary>
    [Browsable(false)]
    public NetworkStream NetworkStream
    {
      get
      {
        return networkStream;
      }
    }

    [Category("Marshaling Data"),
    Description("Raised when data is read or written.")]
    protected virtual void OnLog(LogEventArgs e)
    {
    }

    [Category("Marshaling Data"),
    Description("Raised when data is read or written.")]
    public event LogEventHandler Log
    {
      [Category("Marshaling Data"),
      Description("Raised when data is read or written.")]
      add
      {
      }
      [Category("Marshaling Data"),
      Description("Raised when data is read or written.")]
      remove
      {
      }
    }

    /// <summary>
    /// Takes a Data buffer and an arbitrary user-state object, the same pair that DataEventArgs is
    /// constructed from.
    /// </summary>
    public void Marshal(Data data, object userState)
    {
    }

    #region Security
    /// <summary>
    /// This method provides compatibility with desktop applications.
    /// </summary>   
    public void AuthenticateAsClient(string targetHost)
    {
      // Every authentication overload throws NotSupportedException, so a caller that uses them
      // must be ready to catch it.
      throw new NotSupportedException();
    }

    /// <summary>
    /// This method provides compatibility with desktop applications.
    /// </summary>   
    public void AuthenticateAsClient(string targetHost, X509CertificateCollection clientCertificates, SslProtocols enabledSslProtocols, bool checkCertificateRevocation, RemoteCertificateValidationCallback userCertificateValidationCallback, LocalCertificateSelectionCallback userCertificateSelectionCallback)
    {
      throw new NotSupportedException();
    }

    /// <summary>
    /// This method provides compatibility with desktop applications.
    /// </summary>   
    public void AuthenticateAsServer(X509Certificate serverCertificate)
    {
      throw new NotSupportedException();
    }

    /// <summary>
    /// This method provides compatibility with desktop applications.
    /// </summary>   
    public void AuthenticateAsServer(X509Certificate serverCertificate, bool clientCertificateRequired, SslProtocols enabledSslProtocols, bool checkCertificateRevocation, RemoteCertificateValidationCallback userCertificateValidationCallback)
    {
      // The callback parameter uses this namespace's delegate, whose X509Chain is the local
      // member-less class.
      throw new NotSupportedException();
    }

    /// <summary>
    /// This method provides compatibility with desktop applications.
    /// </summary>   
    public void ShutdownSsl()
    {
    }
    #endregion

    /// <summary>
    /// Of the three Connect overloads only the string form is virtual; the endpoint and
    /// address-array forms cannot be overridden.
    /// </summary>
    public void Connect(IPEndPoint remoteEndPoint)
    {
    }

    public void Connect(IPAddress[] addresses)
    {
    }

    /// <summary>
    /// Rlogin and Rsh override this overload to supply their own connection by host name.
    /// </summary>
    public virtual void Connect(string hostNameOrAddress)
    {
    }

    /// <summary>
    /// Virtual, unlike Abort, so subclasses can extend closing.
    /// </summary>
    public virtual void Close()
    {
    }

    public void Abort()
    {
    }

    /// <summary>
    /// The three Write overloads take a whole buffer, a string, or a slice given by offset and
    /// count.
    /// </summary>
    public void Write(byte[] buffer)
    {
    }

    public void Write(string text)
    {
    }

    public void Write(byte[] buffer, int offset, int count)
    {
    }
  }
}
