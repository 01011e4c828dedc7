/*
 * Holds one name/value pair as text and raises PropertyChanged whenever Name or Value is set to a
 * different string, so a collection watching the instance can react to edits; assigning an equal
 * string raises nothing.
 */
using System.ComponentModel;

namespace LorlaRex
{
    /// <summary>
    /// Represents a single parameter in a Driver, Structure, etc.
    /// </summary>
    public class SOLTATROParameter : INotifyPropertyChanged
    {
        private string name;
        private string paramValue;

        /// <summary>
        /// Fields are set directly, so constructing a parameter raises no PropertyChanged event.
        /// </summary>
        public SOLTATROParameter(string name, string value) 
        {
            this.name = name;
            this.paramValue = value;
        }

        public string Name
        {
            get { return this.name; }
            set
            {
                if (name != value)
                {
                    this.name = value;
                    OnPropertyChanged("Name");
                }
            }
        }

        public string Value
        {
            get { return this.paramValue; }
            set
            {
                if (paramValue != value)
                {
                    this.paramValue = value;
                    OnPropertyChanged("Value");
                }
            }
        }

        protected void OnPropertyChanged(string name)
        {
            // The handler is copied to a local before the null check so a subscriber detaching in
            // between cannot leave a null delegate to invoke.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
