/*
 * Holds proxy settings (address family, host, credentials, port and proxy kind) as write-only
 * properties that store into backing fields. The attributes give the designer reset defaults and
 * descriptions. The ExpandableObjectConverter lets a property grid show the object as a node with
 * these settings beneath it.
 */
using System;
using System.ComponentModel;
using System.Net.Sockets;

namespace Briderix.Common
{
  [TypeConverter(@"
      System.ComponentModel.ExpandableObjectConverter, System
    ")]
  public partial class Proxy
  {
    /// <summary>
    /// Described as InterNetwork or InterNetworkV6, but the setter stores any AddressFamily value
    /// it is given.
    /// </summary>
    [Description("A value which specifies AddressFamily.InterNetwork or AddressFamily.InterNetworkV6.")]
    public AddressFamily AddressFamily
    {
      set
      {
        addressFamily = value;
      }
    }

    [DefaultValue(typeof(string), ""),
    Description("A value which specifies the proxy server to use.")]
    public string HostNameOrAddress
    {
      set
      {
        hostNameOrAddress = value;
      }
    }

    [DefaultValue(typeof(string), @"
        "),
    Description("A value which specifies the proxy password to use.")]
    public string Password
    {
      set
      {
        password = value;
      }
    }

    /// <summary>
    /// The designer default is 0; any int is stored as given, with no range applied here.
    /// </summary>
    [DefaultValue(typeof(int), "0"),
    Description("A value which specifies the proxy port to connect to.")]
    public int Port
    {
      set
      {
        port = value;
      }
    }

    [Description("Specifies the type of proxy to use.")]
    public ProxyType Type
    {
      set
      {
        type = value;
      }
    }

    [DefaultValue(typeof(string), ""),
    Description("Specifies the Username to use for proxy authentication.")]
    public string Username
    {
      set
      {
        username = value;
      }
    }
  }
}
