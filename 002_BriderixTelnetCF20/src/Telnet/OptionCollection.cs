using System.Collections.Generic;

namespace Briderix.Telnet
{
    /// <summary>Represents a collection of TELNET options.</summary>
    public class OptionCollection : System.Collections.Generic.List<Option>
    {
        /// <summary>Constructs a new <see cref="T:OptionCollection">OptionCollection</see> instance.</summary>
        public OptionCollection()
        {
        }

        /// <summary>Adds a new <see cref="Option">Option</see> to the collection.</summary>
		/// <remarks>
		/// If the collection already contains an option of the same <see cref="P:Option.Code">Code</see> as 
		/// the one being added, the existing option will be removed first.
		/// </remarks>
        /// <param name="value">The option to be added.</param>
        public void Add(Option value)
        {
            // Find returns null when no option has this code; Remove(null) then removes nothing
            // unless the list holds a null entry. A null value throws when Code is read.
            this.Remove(this.Find(value.Code));
            // This method hides List.Add rather than overriding it. Calls through a List<Option>
            // or IList reference skip the replacement and can leave duplicate codes.
            base.Add(value);
        }

        /// <summary>Adds an array of <see cref="Option">Option</see> objects to the collection.</summary>
		/// <remarks>
		/// If the collection already contains any options of the same <see cref="P:Option.Code">Code</see>
		/// as those being added, the existing options will be removed first.
		/// </remarks>
        /// <param name="items">The array of objects to add.</param>
        public void AddRange(Option[] items)
        {
            foreach (Option opt in items)
            {
                // Later items with the same Code replace earlier ones, so only the last one stays.
                this.Add(opt);
            }
        }

        /// <summary>Finds an <see cref="Option">Option</see> in the collection, based on the value in its 
		/// <see cref="P:Option.Code">Code</see> property.</summary>
        /// <param name="code">The <see cref="P:Option.Code">Code</see> to find.</param>
        /// <returns>The matching <see cref="Option">Option</see>, or <b>null</b> if not found.</returns>
        public Option Find(OptionCode code)
        {
            foreach (Option opt in this)
            {
                if (opt.Code == code)
                {
                    // The first match in list order wins.
                    return opt;
                }
            }

            return null;
        }

        /// <summary>Returns <b>true</b> if the Transmit Binary option exists in the collection and has a value of On</summary>
		/// <remarks>This convenience property tests whether Transmit Binary is active, and so simplifies the task of fast-tracking binary data through a TELNET connection.</remarks>
        public bool TransmitBinary
        {
            get
            {
                Option opt = this.Find(OptionCode.TransmitBinary);
                // False when the option is missing, as well as when its state is not On.
                return (opt != null && opt.State == OptionState.On);
            }
        }

    }
}
