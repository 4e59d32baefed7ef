/*
 * Base component that delivers error and user-state notifications to subscribers, moving onto the
 * GUI thread when a SynchronizingObject is set. Marshal wraps its argument in event args.
 * MarshalEventArgs then decides whether Control.Invoke is needed, and Marshaling dispatches to
 * OnError or OnUserState by the argument's type. RunWorkItem is the thread-pool entry point: it
 * hands a WorkItem to the overridable ExecuteWorkItem and sends any exception through the Error
 * event. Derived classes override ExecuteWorkItem to call the stored delegate.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Briderix.Support;

namespace Briderix.Common
{
	public class ComponentBase : Component
	{
		public object		Tag;
		/// <summary>
		/// Encoding that derived classes use to convert between strings and bytes; it starts as the
		/// system default.
		/// </summary>
		public Encoding		Encoding = Encoding.Default;

		#region *** Constructor ***
		internal ComponentBase()
		{
			LicenseValidator.ValidateLicense(this);
		}
		#endregion

		#region *** Synchronous to the GUI thread ***
		private Control		m_SynchronizingObject;
		#endregion

		#region *** Marshaling Callback information to Target Thread ***

		public Control SynchronizingObject
		{
			get
			{
				return this.m_SynchronizingObject;
			}
			set
			{
				this.m_SynchronizingObject = value;
			}
		}

		/// <summary>
		/// Reads the public instance field or property called name from obj through reflection; if
		/// no such member exists, InvokeMember throws.
		/// </summary>
		private object Cast(object obj, string name)
		{
			return
				obj.GetType().InvokeMember(	name,
												BindingFlags.GetField |
												BindingFlags.GetProperty |
												BindingFlags.Public |
												BindingFlags.Instance,
												null,
												obj,
												null);
		}

		private bool CheckBriderixReference(IEnumerable obj)
		{
			foreach(object item in obj)
			{
				//IReferences
				object name = Cast(item, "Name");

				if((string)name == "References")
				{
					IEnumerable projectItems = (IEnumerable)Cast(item, "ProjectItems");

					foreach(object briderixRef in projectItems)
					{
						//IProjectItem
						object briderixRefName = Cast(briderixRef, "Name");

						//IProjectItem
						if(((string)briderixRefName).StartsWith("Briderix."))
						{
							return true;
						}
					}
				}

			}

			return false;
		}

		public void Marshal(Exception exception)
		{
			this.MarshalEventArgs(new ComponentErrorEventArgs(exception));
		}

		public void Marshal(object userState)
		{
			this.MarshalEventArgs(new UserStateEventArgs(userState));
		}

		private void MarshalEventArgs(object eventargs)
		{
			// Control.Invoke blocks until the GUI thread has run Marshaling, so handlers finish
			// before Marshal returns; with no SynchronizingObject, or when already on its thread,
			// the handlers run inline.
			if(this.SynchronizingObject != null && this.SynchronizingObject.InvokeRequired)
			{
				this.SynchronizingObject.Invoke(new WaitCallback(this.Marshaling), new object[]{eventargs});
				return;
			}

			this.Marshaling(eventargs);
		}

		/// <summary>
		/// Arguments that are neither ComponentErrorEventArgs nor UserStateEventArgs are ignored
		/// without raising anything.
		/// </summary>
		private	void Marshaling(object args)
		{
			if(args is ComponentErrorEventArgs)
			{
				this.OnError(args as ComponentErrorEventArgs);
				return;
			}

			if(args is UserStateEventArgs)
			{
				this.OnUserState(args as UserStateEventArgs);
				return;
			}
		}

		#endregion

		#region *** OnInvoke override ***

		#region ***	Marshalled Invoke ***

		internal	virtual void ExecuteWorkItem(WorkItem data)
		{
		}

		/// <summary>
		/// Expects a WorkItem; an exception from ExecuteWorkItem is raised through Error, on the
		/// GUI thread if one is set, instead of escaping the pool thread.
		/// </summary>
		internal	void RunWorkItem(object arg)
		{
			try
			{
				WorkItem data = arg as WorkItem;
				this.ExecuteWorkItem(data);
			}
			catch(Exception exception)
			{
				this.Marshal(exception);
			}
		}
		#endregion

		#region *** OnError ***

		public event ComponentErrorEventHandler Error;

		protected virtual void OnError(ComponentErrorEventArgs e)
		{
			if(Error != null)
			{
				Error(this, e);
			}
		}

		#endregion

		#region *** OnUserState ***

		public event UserStateEventHandler UserState;

		protected virtual void OnUserState(UserStateEventArgs e)
		{
			if(UserState != null)
			{
				UserState(this, e);
			}
		}

		#endregion

		#region *** SendOrPostCallback Method ***

		/// <summary>
		/// Pairs a delegate with its arguments; an ExecuteWorkItem override casts Callback back to
		/// the concrete delegate type before calling it.
		/// </summary>
		internal class	WorkItem
		{
			internal readonly object[]	Arguments;
			internal readonly Delegate	Callback;

			internal WorkItem(Delegate worker, params object[] args)
			{
				this.Arguments	= args;
				this.Callback		= worker;
			}
		}
		#endregion

		#endregion

	}
}
