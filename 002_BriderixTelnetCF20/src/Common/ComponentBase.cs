/*
 * Lets components raise Error and UserState events on the thread of a chosen Control, and run
 * queued work items whose failures come back as Error events. Marshal wraps its argument in event
 * args and hands it to InvokeOnCreatorThread. That method either invokes InvokeEventHandler
 * through the control or calls it directly, and InvokeEventHandler then picks OnError or
 * OnUserState by the argument's type. ProcessWorkItem is the thread-pool entry that calls the
 * overridable RunWorkItem. At design time the SynchronizingObject getter also fills itself from
 * the designer and records the component's type name in the project's licenses.licx file.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Text;

namespace Briderix.Common
{
	/// <summary>
	/// Base class for components with UI thread synchronization they raising events.
	/// </summary>
	public class ComponentBase: Component
	{
		/// <summary>
		/// Control whose thread receives raised events; while null, handlers run on whichever
		/// thread raises them.
		/// </summary>
		private Control synchronizingObject;
		/// <summary>
		/// Subscriber lists for Error and UserState, changed only through the explicit event
		/// accessors below.
		/// </summary>
		private ComponentErrorEventHandler errorInvoker;
		private UserStateEventHandler userStateInvoker;
        /// <summary>
        /// Public field rather than a property; it starts as the system default encoding, and
        /// derived classes use it to turn text into bytes and back.
        /// </summary>
        public Encoding Encoding = System.Text.Encoding.Default; 
        
        /// <summary>
        /// User-defined data associated with the component.
        /// </summary>
        public object Tag;

		/// <summary>
		/// Initializes a new instance of the <see cref="ComponentBase"/> class.
		/// </summary>
		internal ComponentBase()
		{
			// Runs for every instance, including derived classes, since their constructors chain
			// to this one.
			Licensing.LicenseValidator.CheckLicense(this);
		}

        public Control SynchronizingObject
        {
            get
            {
                try
                {
                    // Outside the designer, or once a control is cached, the getter only returns
                    // the field. The rest runs in design mode while no control is set, so each
                    // such read repeats the search and the license-file work.
                    if (synchronizingObject != null || Site == null || !Site.DesignMode)
                    {
                        return synchronizingObject;
                    }
                    // The designer host type is found by name, and its Components property is read
                    // by reflection rather than through a compiled reference.
                    object host = Site.GetService(Type.GetType("System.ComponentModel.Design.IDesignerHost, System"));
                    object components = host.GetType().InvokeMember("Components", BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty, null, host, null);
                    // The first component that is a Control becomes the cached synchronizing
                    // object, and later reads return it at once.
                    foreach (IComponent component in components as System.Collections.ICollection)
                    {
                        if (!(component is Control))
                        {
                            continue;
                        }
                        synchronizingObject = component as Control;
                        break;
                    }
                    // Walks from the designer's automation object to the active document, its
                    // project item and the collection holding that item. A null at any step makes
                    // GetPropertyValue throw, which ends in the empty catch.
                    object dte = Site.GetService(Type.GetType("EnvDTE.DTE, EnvDTE"));
                    object activeDocument = GetPropertyValue(dte, "ActiveDocument");
                    object projectItem = GetPropertyValue(activeDocument, "ProjectItem");
                    System.Collections.IEnumerable collection = GetPropertyValue(projectItem, "Collection") as System.Collections.IEnumerable;
                    // Unless a reference name starts with the prefix IsLicenseing checks, no
                    // license file is touched.
                    if (!IsLicenseing(collection))
                    {
                        return synchronizingObject;
                    }
                    // Looks for a Properties item and, inside it, a licenses.licx item. If neither
                    // is found, the loops fall through to creating the file below.
                    foreach (object item in collection)
                    {
                        string name = GetPropertyValue(item, "Name") as string;
                        if (name != "Properties")
                        {
                            continue;
                        }
                        System.Collections.IEnumerable subcollection = GetPropertyValue(item, "ProjectItems") as System.Collections.IEnumerable;

                        foreach (object subitem in subcollection)
                        {
                            string filename = GetPropertyValue(subitem, "Name") as string;
                            if (filename != "licenses.licx")
                            {
                                continue;
                            }
                            // FileNames is read with index 0 to get the file's full path on disk.
                            filename = subitem.GetType().InvokeMember("FileNames", BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty, null, subitem, new object[] { 0 }) as string;
                            using (System.IO.StreamReader reader = new System.IO.StreamReader(filename))
                            {
                                string textLine;
                                while ((textLine = reader.ReadLine()) != null)
                                {
                                    // An exact match on the assembly-qualified type name means the
                                    // entry already exists, so the file is left unchanged.
                                    if (textLine == this.GetType().AssemblyQualifiedName)
                                    {
                                        return synchronizingObject;
                                    }
                                }
                                reader.Close();
                            }
                            // Opened with append set to true, so the type name becomes a new last
                            // line and existing entries are kept.
                            using (System.IO.StreamWriter writer = new System.IO.StreamWriter(filename, true))
                            {
                                writer.WriteLine(this.GetType().AssemblyQualifiedName);
                            }
                            return synchronizingObject;
                        }
                    }
                    // Reached when no licenses.licx item exists. The file is written first,
                    // without append, so any file already at that path is overwritten, and only
                    // then added to the project through AddFromFile.
                    string filenameFull = GetPropertyValue(activeDocument, "Path") as string;
                    System.IO.FileInfo fileInfo = new System.IO.FileInfo(filenameFull);
                    // For example, an active document at C:\App\Form1.cs gives
                    // C:\App\Properties\licenses.licx.
                    string path = fileInfo.DirectoryName + "\\Properties\\licenses.licx";
                    using (System.IO.StreamWriter writer = new System.IO.StreamWriter(path))
                    {
                        writer.WriteLine(this.GetType().AssemblyQualifiedName);
                    }
                    object licenseLX = GetPropertyValue(activeDocument, "ProjectItem");
                    object collection2 = GetPropertyValue(licenseLX, "Collection");
                    collection2.GetType().InvokeMember("AddFromFile", BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Instance, null, collection2, new object[] { path });
                }
                catch (Exception)
                {
                }
                // Every design-time failure is swallowed, so reading the property never throws; it
                // returns whatever control was cached, possibly null.
                return synchronizingObject;
            }
            set
            {
                synchronizingObject = value;
            }
        }

        /// <summary>
        /// Reads a public instance property by reflection; a null target or a missing property
        /// throws to the caller.
        /// </summary>
        private object GetPropertyValue(object target, string name)
        {
            return target.GetType().InvokeMember(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty, null, target, null);
        }

        /// <summary>
        /// Returns true as soon as an item under a top-level item named References has a name
        /// starting with the fixed prefix, and false if none does. A null name inside References
        /// throws.
        /// </summary>
        private bool IsLicenseing(System.Collections.IEnumerable col)
        {
            foreach (object item in col)
            {
                string name = GetPropertyValue(item, "Name") as string;
                if (name != "References")
                {
                    continue;
                }
                System.Collections.IEnumerable subcollection = GetPropertyValue(item, "ProjectItems") as System.Collections.IEnumerable;

                foreach (object subitem in subcollection)
                {
                    string filename = GetPropertyValue(subitem, "Name") as string;
                    if (filename.StartsWith("Briderix."))
                    {
                        return true;
                    }
                }
            }
            return false;
        }


		/// <summary>
		/// Raises a thread-safe <see cref="Error"/> event on the user interface (UI) thread.
		/// </summary>
		/// <param name="exception"></param>
		public void Marshal(Exception exception)
		{
			// The overload is chosen by static type: an exception typed as object goes to the
			// Object overload and raises UserState, not Error.
			this.InvokeOnCreatorThread(new ComponentErrorEventArgs(exception));
		}

		/// <summary>
		/// Raises a thread-safe <see cref="UserState"/> event on the user interface (UI) thread.
		/// </summary>
		/// <param name="userState"></param>
		public void Marshal(Object userState)
		{
			this.InvokeOnCreatorThread(new UserStateEventArgs(userState));
		}

		/// <summary>
		/// Invokes an event handler on the creator thread.
		/// </summary>
		/// <param name="state"></param>
		private void InvokeOnCreatorThread(object state)
		{
			// Invoke blocks the caller until the handlers finish on the control's thread. With no
			// control, or when already on its thread, the handlers run on the current thread.
			if (this.SynchronizingObject != null && this.SynchronizingObject.InvokeRequired)
			{
				this.SynchronizingObject.Invoke(new WaitCallback(InvokeEventHandler), new object[] { state });
			}
			else
			{
				this.InvokeEventHandler(state);
			}
		}

		/// <summary>
		/// Invokes the specified event handler.
		/// </summary>
		/// <param name="state"></param>
		private void InvokeEventHandler(Object state)
		{
			// Any other argument type is ignored, and no event is raised.
			if (state is ComponentErrorEventArgs)
			{
				this.OnError(state as ComponentErrorEventArgs);
			}
			else if (state is UserStateEventArgs)
			{
				this.OnUserState(state as UserStateEventArgs);
			}
		}

		/// <summary>
		/// Does nothing here; derived classes such as Rexec override it to call the delegate stored
		/// in the work item.
		/// </summary>
		internal virtual void RunWorkItem(WorkItem workItem)
		{
		}

		/// <summary>
		/// Invokes an event handler.
		/// </summary>
		/// <param name="state">A <see cref="WorkItem"/>.</param>
		internal void ProcessWorkItem(Object state)
		{
			// Matches WaitCallback so it can be queued on the thread pool; a state that is not a
			// WorkItem arrives as null.
			try
			{
				WorkItem workItem = state as WorkItem;
				this.RunWorkItem(workItem);
			}
			catch (Exception exception)
			{
				// Exceptions from the work item become the Error event instead of leaving the pool
				// thread, raised on the control's thread when one is set.
				this.Marshal(exception);
			}
		}

		/// <summary>
		/// Pairs a delegate with its call arguments. The array is stored as passed, so later
		/// changes the caller makes to it are visible.
		/// </summary>
		internal class WorkItem
		{
			//
			// Fields
			//
			internal readonly object[] Arguments;

			internal readonly Delegate Callback;

			//
			// Constructors
			//
			internal WorkItem(Delegate callback, params object[] arguments)
			{
				this.Arguments = arguments;
				this.Callback = callback;
			}
		}

		//
		// Protected Methods
		//
		/// <summary>
		/// Raises the <see cref="Error"/> event.
		/// </summary>
		/// <param name="e"></param>
		protected virtual void OnError(ComponentErrorEventArgs e)
		{
			// With no subscribers, the event is dropped without effect.
			if (this.errorInvoker != null)
			{
				this.errorInvoker(this, e);
			}
		}

		/// <summary>
		/// Raises the <see cref="UserState"/> event.
		/// </summary>
		/// <param name="e"></param>
		protected virtual void OnUserState(UserStateEventArgs e)
		{
			if (this.userStateInvoker != null)
			{
				this.userStateInvoker(this, e);
			}
		}

		//
		// Events
		//
		/// <summary>
		/// Occurs when an exception is thrown when the component begins execution on another thread.
		/// </summary>
		public event ComponentErrorEventHandler Error
		{
			add
			{
				this.errorInvoker += value;
			}
			remove
			{
				this.errorInvoker -= value;
			}
		}

		/// <summary>
		/// Occurs when the component is invoked from a delegate running on another thread.
		/// </summary>
		public event UserStateEventHandler UserState
		{
			add
			{
				this.userStateInvoker += value;
			}
			remove
			{
				this.userStateInvoker -= value;
			}
		}
	}
}
