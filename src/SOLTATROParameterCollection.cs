using System.Linq;
using System.Collections.Specialized;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Collections.Generic;
using System;

namespace LorlaRex
{
    /// <summary>
    /// Edits to an item's properties are re-raised as a Replace event, so collection listeners also
    /// see in-place changes.
    /// </summary>
    public class FullObservableCollection<T> : ObservableCollection<T> where T : INotifyPropertyChanged
    {
        public FullObservableCollection()
        {
            this.CollectionChanged += this.FullObservableCollection_CollectionChanged;
        }

        private void FullObservableCollection_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
                foreach (T item in e.NewItems)
                    if (IsItemModified(e, item))
                        ItemModified(item);
                    else
                        ItemAdded(item);

            if (e.OldItems != null)
                foreach (T item in e.OldItems)
                    if (!IsItemModified(e, item))
                        ItemRemoved(item);
        }

        protected virtual void ItemAdded(T item)
        {
            item.PropertyChanged += this.Item_PropertyChanged;
        }

        protected virtual void ItemRemoved(T item)
        {
            item.PropertyChanged -= this.Item_PropertyChanged;
        }

        protected virtual void ItemModified(T item)
        {
        }

        /// <summary>
        /// Clear raises Reset with no old items, so handlers are detached here first.
        /// </summary>
        protected override void ClearItems()
        {
            foreach (T item in this)
                ItemRemoved(item);
            base.ClearItems();
        }

        /// <summary>
        /// A Replace with the same item as old and new is an edit, not add plus remove. Handlers
        /// stay attached once, with no duplicate and no loss.
        /// </summary>
        private bool IsItemModified(NotifyCollectionChangedEventArgs e, object item)
        {
            if (e.Action != NotifyCollectionChangedAction.Replace)
                return false;

            return e.NewItems.Contains(item) && e.OldItems.Contains(item);
        }

        private void Item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            T item = (T)sender;

            // IndexOf gives the first equal item's position.
            var eReplace = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, item, item, this.IndexOf(item));
            this.OnCollectionChanged(eReplace);
        }
    }

	/// <summary>
	/// A collection of parameters, with an indexing operator
	/// </summary>
	public class SOLTATROParameterCollection : FullObservableCollection<SOLTATROParameter>
	{
		/// <summary>
		/// Indexing operator, useful to read or change the value of a parameter,
		/// or to add new parameter in the collection
		/// </summary>
		/// <param name="name">the name of the parameter whose value you want to set or read</param>
		/// <returns></returns>
		public string this[string name]
		{
			get
			{
				try
				{
					// A missing name returns null; with duplicate names the first one wins.
					return Items.First(x => x.Name == name).Value;
				}
				catch
				{
					return null;
				}
			}
			set
			{
				SOLTATROParameter param;
				try
				{
					param = Items.First(x => x.Name == name);
					param.Value = value;
				}
				catch
				{
					// Setting an unknown name adds a new parameter.
					Add(new SOLTATROParameter(name, value));
				}
			}
		}
        
		/// <summary>
		/// It removes a parameter from collection, along its name
		/// </summary>
		/// <param name="name">the name of the removing item</param>
		/// <returns></returns>
        public bool Remove(string name)
        {
            try
            {
                // Returns false when no parameter has that name.
                return base.Remove(Items.First(x => x.Name == name));
            }
            catch
            {
                return false;
            }
        }


        public void CopyFrom(SOLTATROParameterCollection collection)
        {
            // Copies are appended without clearing, so names already present end up duplicated.
            foreach(var p in collection)
                this.Add(new SOLTATROParameter(p.Name, p.Value));            
        }
	}
}
