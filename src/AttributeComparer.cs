/*
 * Orders two objects by a list of public property values read through reflection, for use with
 * ArrayList.Sort or any other IComparer consumer. Sort keys are added in priority order, each with
 * its own direction, and stored across three parallel lists at the same index. Compare walks the
 * keys in that order and returns at the first key that differs. Null objects and null or missing
 * property values sort first under Ascending.
 */
#region Using directives

using System;
using System.Collections;
using System.ComponentModel;
using System.Reflection;

#endregion

namespace JalmeLia
{
    /// <summary>
    /// Summary description for AttributeComparer.
    /// </summary>
    public class AttributeComparer : IComparer
    {
        /// <summary>
        /// Descriptor given to a constructor; Compare takes the property name from it for every key
        /// marked AsPropDesc.
        /// </summary>
        private PropertyDescriptor sortProperty;

        /// <summary>
        /// Records for each key whether its list entry is a plain name or a PropertyDescriptor, so
        /// Compare knows how to get the property name.
        /// </summary>
        private enum eAttributeName
        {
            AsString,
            AsPropDesc
        }

        public AttributeComparer()
        {
        }

        public AttributeComparer(PropertyDescriptor attributeName)
        {
            AddAttribute(attributeName, CompareOrder.Ascending);
        }

        public AttributeComparer(PropertyDescriptor attributeName, ListSortDirection listSortOrder)
        {
            _attributes = new ArrayList();
            _sortOrder = new ArrayList();
            _types = new ArrayList();
            // ListSortDirection is converted to CompareOrder by its numeric value.
            AddAttribute(attributeName, (CompareOrder) listSortOrder);
        }

        private static BindingFlags _flags = BindingFlags.GetProperty | 
            BindingFlags.Instance | 
            BindingFlags.Public;
        private ArrayList _attributes = new ArrayList();
        private ArrayList _sortOrder = new ArrayList();
        private ArrayList _types = new ArrayList(); 

        public virtual void AddAttribute(string attributeName)
        {
            AddAttribute(attributeName, CompareOrder.Ascending);
        }

        /// <summary>
        /// Appends a key: keys added earlier decide first, and later ones only break ties.
        /// </summary>
        public virtual void AddAttribute(string attributeName, CompareOrder eOrder)
        {
            _attributes.Add(attributeName);
            _sortOrder.Add(eOrder);
            _types.Add(eAttributeName.AsString);
        }

        private void AddAttribute(PropertyDescriptor prop, CompareOrder eOrder)
        {
            sortProperty = prop;
            _attributes.Add(sortProperty);
            _sortOrder.Add(eOrder);
            _types.Add(eAttributeName.AsPropDesc);
        }

        public int Compare(Object firstObj, Object secondObj)
        {
            if (firstObj == null && secondObj == null)
                return 0;

            if (firstObj == null)
                return -1;

            if (secondObj == null)
                return 1;

            Type thisType = firstObj.GetType();
            Type otherType = secondObj.GetType();
            int count = _attributes.Count;
            for (int i = 0; i < count; i++)
            {
                string attrName;
                if (eAttributeName.AsPropDesc == (eAttributeName) _types[i])
                    attrName = this.sortProperty.Name;
                else
                    attrName = (string) _attributes[i];
                CompareOrder eOrder = (CompareOrder) _sortOrder[i];
                object myValue = null;
				object otherValue = null;
                // A property missing on either type leaves that side null, so objects of unrelated
                // types still compare instead of throwing.
                if (thisType.GetProperty(attrName) != null)
                    myValue = GetObjectValue(thisType, firstObj, attrName);
                if (otherType.GetProperty(attrName) != null)
                    otherValue = GetObjectValue(otherType, secondObj, attrName);

                int compareValue = 0;
                // For example, null against 5 gives -1, so a null value sorts before any value
                // under Ascending and after it under Descending; two nulls count as equal and move
                // on to the next key.
                if ((myValue == null) || (otherValue == null))
                {
                    if ((myValue == null) && (otherValue == null))
                        continue;
                    if (myValue == null)
                        compareValue = -1;
                    if (otherValue == null)
                        compareValue = 1;
                }
                else
                {
                    // Non-null values must implement IComparable and accept the other value's
                    // type, otherwise the cast or CompareTo throws.
                    IComparable myComp = (IComparable) myValue;
                    compareValue = myComp.CompareTo(otherValue);
                }
                if (compareValue != 0)
                {
                    // Descending only negates the result, so 1 becomes -1.
                    if (eOrder.Equals(CompareOrder.Descending))
                        return -compareValue;

                    return compareValue;
                }
            }
            // When every key is equal, or there are no keys, the objects are equal.
            return 0;
        }

        private object GetObjectValue(Type type, object instance, string attributeName)
        {
            // Calls the public instance getter with no arguments.
            return type.InvokeMember(attributeName,
                _flags, null, instance, new object[] { });
        }
    }
}
