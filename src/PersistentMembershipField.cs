/*
 * A field that accepts only values found in its list of allowed members, checked with
 * ArrayList.Contains, which compares by Equals.
 */
using System;
using System.Collections;

namespace JalmeLia
{

	[Serializable]
	public class PersistentMembershipField : PersistentField
	{
		public ArrayList	_values;


		public PersistentMembershipField(
			string		name, 
			bool		isRequired,
			bool		isReadOnly,
			EDataType	dataType, 
			object		defaultVal) 
			: base(name, isRequired, isReadOnly, dataType, defaultVal)
		{
			_values		= new ArrayList();
		}



		public PersistentMembershipField()	: base()
		{
			_values		= new ArrayList();
		}


		
		public PersistentMembershipField(
			string		name,
			bool		isRequired,
			bool		isReadOnly,
			object		defaultVal,
			EDataType	dataType,
			ArrayList	values) : base(name, isRequired, isReadOnly, dataType, defaultVal)
		{
			// The list is stored by reference, as in setMembers, so later changes to the caller's
			// ArrayList change the allowed values.
			_values	= values;
		}



		public void setMembers(ArrayList values)
		{
			_values		= values;
		}


		
		public ArrayList getMembers()
		{
			return _values;
		}



		public bool IsMember(object objValue)
		{
			return _values.Contains(objValue);
		}



		public override object Value
		{
			get
			{
				return base.Value;
			}
			set
			{
				// Example: with members "A" and "B", assigning "C" throws; null is rejected too
				// unless the list holds null. A constructor default bypasses this check.
				if(!this._values.Contains(value))
					throw new Exception("Value specified is not part of lookup values.");
				base.Value	= value;
			}
		}

	}
}
