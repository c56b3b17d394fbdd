/*
 * Base for COM+ serviced business objects that keep their persistent fields in a table keyed by
 * field name. Dirty combines the fields' flags on read and sets every field on write.
 * ValidateRequiredFields checks the whole set in one pass.
 */
using System;
using System.Collections;
using System.EnterpriseServices;

namespace JalmeLia
{

	/// <summary>
	/// VERY IMPORTANT, VERY CORE TO THE JalmeLia
	/// </summary>
	[Serializable]
	public abstract class PersistentObject : ServicedComponent
	{

		private Hashtable _fields;
		private bool	  _isNew	= true;


		public PersistentObject()
			: base()
		{
			_fields		= new Hashtable();
		}


		
		public bool IsNew
		{
			get
			{
				return _isNew;
			}
			set
			{
				this._isNew	= value;
			}
		}


		
		public bool Dirty
		{
			get
			{
				PersistentField objTemp;
				// True as soon as any field is dirty; an object with no fields is never dirty.
				bool			blnReturn	= false;

				IDictionaryEnumerator myEnumerator	= _fields.GetEnumerator();
				while(myEnumerator.MoveNext())
				{
					objTemp	= (PersistentField) myEnumerator.Entry.Value;
					if(objTemp.Dirty) 
					{
						blnReturn	= true;
						break;
					}
				}
				return blnReturn;
			}
			set
			{
				PersistentField objTemp;
				
				IDictionaryEnumerator myEnumerator	= _fields.GetEnumerator();
				while(myEnumerator.MoveNext())
				{
					objTemp	= (PersistentField) myEnumerator.Entry.Value;
					objTemp.Dirty = value;
				}
			}
		}



		public PersistentField this[string name]
		{
			get 
			{
				// An unknown name yields null rather than an exception.
				return (PersistentField)_fields[name];
			}
		}



		protected void AddField(PersistentField value)
		{
			// A field with the same name replaces the earlier one.
			_fields[value.Name] = value;
		}



		protected void RemoveField(string name)
		{
			_fields.Remove(name);
		}



		public virtual void ValidateRequiredFields()
		{
			bool isEncounteredError		= false;
			string errorString			= "";
			PersistentField objTemp;

			IDictionaryEnumerator myEnumerator	= _fields.GetEnumerator();
			while(myEnumerator.MoveNext())
			{
				objTemp	= (PersistentField) myEnumerator.Entry.Value;
				// Read-only fields are skipped even when required and null.
				if(!objTemp.ReadOnly && objTemp.Required && objTemp.Null)
				{
					// Messages for every failing field are joined before one exception is thrown,
					// in Hashtable order, which is not fixed; null required fields Id and Name
					// give two sentences in one message.
					errorString			+= "Required Field "+objTemp.Name+" is NULL. ";
					isEncounteredError	= true;
				}
			}
			if(isEncounteredError) throw new Exception(errorString);
		}


	}
}
