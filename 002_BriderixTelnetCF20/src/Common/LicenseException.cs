/*
 * An exception tied to a licensed type. Every constructor ends by storing the type and instance
 * and setting the same fixed HResult. The two shorter constructors build their message from type
 * names.
 */
namespace Briderix.Common
{
	using System;

	public class LicenseException : SystemException
	{
		internal LicenseException (Type type)
			: this(type, null, "LicExceptionTypeOnly: " + type.FullName) {}

		/// <summary>
		/// The instance must not be null, because its runtime type name is read to build the
		/// message.
		/// </summary>
		internal LicenseException(Type type, object instance)
			: this(type, null, "LicExceptionTypeAndInstance: " +
				type.FullName + " : " + instance.GetType().FullName) {}

		internal LicenseException(Type type, object instance, string message)
			: base(message)
		{
			licensed_type = type;
			instance_object = instance;
			this.HResult = -2146232063;
		}

		/// <summary>
		/// Wraps a lower-level failure, such as the license reader's deserialization error, so the
		/// cause stays reachable as InnerException.
		/// </summary>
		internal LicenseException(Type type, object instance, string message, Exception innerException)
			: base(message, innerException)
		{
			licensed_type = type;
			instance_object = instance;
			this.HResult = -2146232063;
		}

		public Type LicensedType { get { return licensed_type;} }

		private object instance_object;
		private Type licensed_type;
	}

}
