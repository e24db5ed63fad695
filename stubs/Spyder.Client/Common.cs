// Replacement for the Spyder client library's register types, written from what Preset Recall
// calls; it is not the maker's library.
using System.ComponentModel;

namespace Spyder.Client.Common
{
    /// <summary>
    /// The kinds of register a server holds; Preset Recall asks only for command keys.
    /// </summary>
    public enum RegisterType
    {
        CommandKeys
    }

    /// <summary>
    /// A register as the server describes it.
    /// </summary>
    public interface IRegister
    {
        int RegisterID { get; }
        int PageIndex { get; }
        string Name { get; }

        /// <summary>
        /// The ID of what the register runs on the server (for a command key, its script).
        /// </summary>
        int LookupID { get; }
    }

    /// <summary>
    /// A register that can be bound to a view.
    /// </summary>
    public class Register : IRegister, INotifyPropertyChanged
    {
        public int RegisterID { get; set; }
        public int PageIndex { get; set; }
        public string Name { get; set; }
        public int LookupID { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Copies the values of another register; subclasses add their own.
        /// </summary>
        public virtual void CopyFrom(IRegister copyFrom)
        {
            this.RegisterID = copyFrom.RegisterID;
            this.PageIndex = copyFrom.PageIndex;
            this.Name = copyFrom.Name;
            this.LookupID = copyFrom.LookupID;
        }
    }

    /// <summary>
    /// A page of registers.
    /// </summary>
    public class RegisterPage
    {
        public int PageIndex { get; set; }
        public string Name { get; set; }

        /// <summary>
        /// A list shows the page by its name.
        /// </summary>
        public override string ToString()
        {
            return this.Name;
        }
    }
}
