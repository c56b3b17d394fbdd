/*
 * Holds one named, typed value together with its null, dirty, required and read-only flags.
 * Assigning Value keeps the null flag in step and marks the field dirty. The constructors write
 * the value directly, so a default value starts clean.
 */
using System;

namespace JalmeLia
{
	/// <summary>
	/// HEART OF THE MATTER
	/// </summary>
	[Serializable]
	public class PersistentField 
	{
		#region Properties

					string			_name;
					bool			_isNull		= true;
					bool			_isDirty	= false;
					bool			_isRequired	= false;
					bool			_isReadOnly	= false;
		protected	EDataType		_dataType;
					object			_value		= null;
		#endregion



		#region Methods

		public		PersistentField()
		{
		}


		
		public		PersistentField(
			string name, 
			bool isRequired,
			bool isReadOnly,
			EDataType dataType, 
			object defaultVal)
		{
			this._name			= name;
			this._isRequired	= isRequired;
			this._isReadOnly	= isReadOnly;
			this._dataType		= dataType;

			// A null default leaves the field null; any other default clears the null flag without
			// setting Dirty.
			if(defaultVal != null)
			{
				this._value		= defaultVal;
				this._isNull	= false;
			}
		}



		public		PersistentField(
			string name, 
			bool isRequired,
			bool isReadOnly,
			EDataType dataType) : this(name, isRequired, isReadOnly, dataType, null)
		{
		}



		public string Name
		{
			get 
			{
				return _name;
			}
		}



		public bool Required
		{
			get
			{
				return _isRequired;
			}
		}



		public bool ReadOnly
		{
			get
			{
				return _isReadOnly;
			}
			set
			{
				_isReadOnly = value;
			}
		}



		public bool Null
		{
			get 
			{
				return _isNull;
			}
			set
			{
				this._isNull	= value;
				// Setting Null to true discards the value; setting it to false leaves the value as
				// it was, even if that is null.
				if(value == true)
				{
					this._value	= null;
				}
			}
		}



		public bool Dirty
		{
			get 
			{
				return _isDirty;
			}
			set
			{
				_isDirty = value;
			}
		}



		public EDataType Type
		{
			get 
			{
				return _dataType;
			}
		}



		public virtual object Value
		{
			get
			{
				return _value; 
			}
			set
			{
				this._value	= value;
				// The null flag follows the assigned value, and every assignment marks the field
				// dirty, even one that repeats the current value.
				if(value == null)	this._isNull	= true;
				else this._isNull	= false;

				this.Dirty		= true;
			}
		}
		#endregion
	}
}
