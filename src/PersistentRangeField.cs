/*
 * A field whose Value setter enforces optional lower and upper bounds before storing the value
 * through the base setter. How a bound is compared depends on the field's EDataType: numbers and
 * dates by value, strings by length. Every other type is accepted unchecked. Bounds come from the
 * constructors or from setRange, and the minimum is never checked against the maximum.
 */
using System;

namespace JalmeLia
{
	[Serializable]
	public class PersistentRangeField : PersistentField
	{

		/// <summary>
		/// Both bounds default to null, meaning no limit on that side.
		/// </summary>
		private object _minValue	= null;
		private object _maxValue		= null;

		
		public PersistentRangeField(
			string name, 
			bool isRequired,
			bool isReadOnly,
			EDataType dataType, 
			object defaultVal) : base(name, isRequired, isReadOnly, dataType, defaultVal)
		{
		}

		
		public PersistentRangeField(
			string name, 
			bool isRequired,
			bool isReadOnly,
			EDataType dataType) : base(name, isRequired, isReadOnly, dataType, null)
		{
		}



		public PersistentRangeField()	: base()
		{
		}



		public PersistentRangeField(
			string name, 
			bool isRequired,
			bool isReadOnly,
			EDataType dataType, 
			object defaultVal, 
			object minValue,
			object maxValue) : base(name, isRequired, isReadOnly, dataType, defaultVal)
		{
			// The default value goes straight into the base field and is not range-checked.
			this._minValue	= minValue;
			this._maxValue	= maxValue;
		}



		public PersistentRangeField(
			string name, 
			bool isRequired,
			bool isReadOnly,
			EDataType dataType, 
			object minValue,
			object maxValue) : base(name, isRequired, isReadOnly, dataType, null)
		{
			this._minValue	= minValue;
			this._maxValue	= maxValue;
		}


		
		public void setRange(object minValue, object maxValue)
		{
			this._minValue	= minValue;
			this._maxValue	= maxValue;
		}



		public object getMinValue()
		{
			return _minValue;
		}



		public object getMaxValue()
		{
			return _maxValue;
		}



		public override object Value
		{
			get
			{
				return base.Value;
			}
			set
			{
				bool isInRange	= false;
				// A null value always passes, as does any value when neither bound is set.
				if((_minValue == null && _maxValue == null) || value == null)	isInRange = true;
				else switch(this._dataType)
				{
					case EDataType.eBigInt : 
					{
						// Each bound is optional; the minimum is tested first, and a failure there
						// ends the case before the maximum test can reset isInRange.
						if(_minValue != null) 
						{
							isInRange = Convert.ToInt64(value) >= Convert.ToInt64(_minValue);
							if(!isInRange) break;
						}
						if(_maxValue != null)
						{
							isInRange = Convert.ToInt64(value) <= Convert.ToInt64(_maxValue);
						}
						break;
					}
					case EDataType.eInteger : 
					{
						if(_minValue != null) 
						{
							// Direct unboxing: the value and bounds must be boxed int, so a boxed
							// long or short throws InvalidCastException instead of being compared.
							isInRange = (int)value >= (int)_minValue;
							if(!isInRange) break;
						}
						if(_maxValue != null)
						{
							isInRange = (int)value <= (int)_maxValue;
						}
						break;
					}
					case EDataType.eSmallInt : 
					{
						if(_minValue != null) 
						{
							isInRange = Convert.ToInt16(value) >= Convert.ToInt16(_minValue);
							if(!isInRange) break;
						}
						if(_maxValue != null)
						{
							isInRange = Convert.ToInt16(value) <= Convert.ToInt16(_maxValue);
						}
						break;
					}
					case EDataType.eTinyInt : 
					{
						if(_minValue != null) 
						{
							// Compared as Byte, so inputs outside 0 to 255 make Convert.ToByte
							// throw OverflowException rather than fail the range test.
							isInRange = Convert.ToByte(value) >= Convert.ToByte(_minValue);
							if(!isInRange) break;
						}
						if(_maxValue != null)
						{
							isInRange = Convert.ToByte(value) <= Convert.ToByte(_maxValue);
						}
						break;
					}

					case EDataType.eChar : 
					case EDataType.eVarChar : 
					{
						if(_minValue != null) 
						{
							// For text the bounds are lengths held as boxed int. Example: bounds 2
							// and 5 with value "abcdef" give length 6, and 6 <= 5 is false, so the
							// setter throws.
							isInRange = ((string)value).Length >= (int)_minValue;
							if(!isInRange) break;
						}
						if(_maxValue != null)
						{
							isInRange = ((string)value).Length <= (int)_maxValue;
						}
						break;
					}
					case EDataType.eDecimal : 
					{
						if(_minValue != null) 
						{
							isInRange = Convert.ToDecimal(value) >= Convert.ToDecimal(_minValue);
							if(!isInRange) break;
						}
						if(_maxValue != null)
						{
							isInRange = Convert.ToDecimal(value) <= Convert.ToDecimal(_maxValue);
						}
						break;
					}
					case EDataType.eDouble : 
					case EDataType.eNumeric : 
					{
						if(_minValue != null) 
						{
							// eDouble and eNumeric share double comparison; for example, a minimum
							// of 0 with value -1.5 fails the first test.
							isInRange = Convert.ToDouble(value) >= Convert.ToDouble(_minValue);
							if(!isInRange) break;
						}
						if(_maxValue != null)
						{
							isInRange = Convert.ToDouble(value) <= Convert.ToDouble(_maxValue);
						}
						break;
					}
					case EDataType.eDBDate : 
					case EDataType.eDBTime : 
					{
						if(_minValue != null) 
						{
							// The value and bounds must be DateTime, and the comparison includes
							// the time of day.
							isInRange = (DateTime)value >= (DateTime)_minValue;
							if(!isInRange) break;
						}
						if(_maxValue != null)
						{
							isInRange = (DateTime)value <= (DateTime)_maxValue;
						}
						break;
					}
					default :
					{
						// Types such as eBoolean, eDate and eDBTimeStamp have no rule here and
						// always pass.
						isInRange = true;
						break;
					}
				}
				if(!isInRange) 
					throw new Exception("Value specified does not fall within the required range.");
				
				// The base setter then marks the field dirty and updates its null flag.
				base.Value	= value;
			}
		}
	}
}
