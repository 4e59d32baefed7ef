/*
 * Defines the license and authentication exception types; LicenseException exposes the type its
 * license concerns through a read-only property.
 */
using System;

namespace Briderix.Common
{
  public abstract class BriderixLicenseException : Exception
  {
    public BriderixLicenseException()
    {
    }
  }

  public class AuthenticationException : SystemException
  {
  }

  public partial class LicenseException : SystemException
  {
    public Type LicensedType
    {
      get
      {
        return licensedType;
      }
    }
  }
}
