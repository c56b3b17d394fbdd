/*
 * A list of objects that also remembers which items were removed and, on request, which were
 * added, so a caller can later persist just those changes. Removal records an item only when its
 * PersistentObject IsNew flag is false, because an item never saved needs no delete. Load copies a
 * data row into an object's properties by column name. The Sort overloads reorder the inner list,
 * for example with an AttributeComparer.
 */
#region Using directives

using System;
using System.Data;
using System.Reflection;
using System.Collections;

#endregion

namespace JalmeLia
{
    /// <summary>
    /// Summary description for Collection.
    /// </summary>
    /// 
    [Serializable]
    public class Collection : CollectionBase
    {
        /// <summary>
        /// Items removed through Remove or RemoveAt that were not new; this class only ever appends
        /// to these lists.
        /// </summary>
        private ArrayList _deletedItems = null;
        private ArrayList _addedItems = null;

        public Collection()
        {
            _deletedItems = new ArrayList();
            _addedItems = new ArrayList();
        }

        public int IndexOf(Object value)
        {
            return ((IList) this).IndexOf(value);
        }

        public bool Contains(Object value)
        {
            return ((IList) this).Contains(value);
        }

		/// <summary>
		/// Created lazily as well as in the constructor, so the getter never returns null.
		/// </summary>
		public ArrayList MarkedDeletedItems 
        {
            get
            {
                if (_deletedItems == null)
                    _deletedItems = new ArrayList(); 
                return _deletedItems;
            }
        } 

		public ArrayList MarkedAddedItems 
        {
            get
            {
                if (_addedItems == null)
                    _addedItems = new ArrayList();
                return _addedItems;
            }
        } 

        /// <summary>
        /// Returns a new ArrayList snapshot; adding to or removing from it leaves this collection
        /// unchanged.
        /// </summary>
        public ArrayList Items
        {
            get
            {
                ArrayList alItems = new ArrayList();
                for (int i=0; i < Count;i++) 
                    alItems.Add(((IList) this)[i]);
                return alItems;
            }
        }

        public void Add(object value)
        {
            ((IList) this).Add(value);
        }

        /// <summary>
        /// Only this overload records the item as added; plain Add leaves MarkedAddedItems
        /// untouched.
        /// </summary>
        public void Add(object value, bool bMarkAsAdded)
        {
            ((IList) this).Add(value);
            if (bMarkAsAdded) _addedItems.Add(value);
        }

        public void Remove(object value)
        {
            // Goes to InnerList directly, so CollectionBase's OnRemove hooks are skipped, unlike
            // RemoveAt. Every removed item must be a PersistentObject or the cast throws.
            this.InnerList.Remove(value);
			if (!((PersistentObject)value).IsNew)
				_deletedItems.Add(value);
        }

        public void RemoveAt(int nIndex)
        {
            // Fetched before removal because the index no longer refers to it afterwards.
            Object value = this.InnerList[nIndex];
            base.RemoveAt(nIndex);
            if (!((PersistentObject)value).IsNew)
            _deletedItems.Add(value);
        }

        protected void Load(System.Data.DataColumnCollection dcColl, DataRow dRow, Object obj)
        {
            Type t1 = obj.GetType();
            // For each column, sets the object's property of the same name to the row's value; a
            // column with no matching property, or a value of the wrong type, throws inside
            // InvokeMember and is ignored so the remaining columns still load.
            for ( int i = 0; i <= dcColl.Count-1; i++)
            {
                try
                {
					t1.InvokeMember(dcColl[i].ColumnName,
						BindingFlags.SetProperty,
						null,
						obj,
						new object[] {dRow[dcColl[i].ColumnName]});

                }
                catch(System.Exception e)
                {
                    e.ToString();
                }
            }

        }

        /// <summary>
        /// This fixed method sorts the items in the default list 
        /// using the default comparer.
        /// </summary>
        public void Sort() 
        {
            // Uses each item's own IComparable and throws if the items do not implement it.
            InnerList.Sort();
        }

        /// <summary>
        /// This overload provides the ability to sort this list 
        /// using an instance of your own custom comparer. The sort 
        /// method performs this comparison by calling the Compare 
        /// of that instance.
        /// </summary>
        /// <param name="comparer"></param>
        public void Sort(IComparer comparer) 
        {
            InnerList.Sort(comparer);
        }

        /// <summary>
        /// Sorts the elements in a range of elements in List using the specified comparer.
        /// </summary>
        /// <param name="index"></param>
        /// <param name="count"></param>
        /// <param name="comparer"></param>
        public void Sort(int index, int count, IComparer comparer) 
        {
            // Sorts only count items, starting at index.
            InnerList.Sort(index, count, comparer);
        }

    }
}
