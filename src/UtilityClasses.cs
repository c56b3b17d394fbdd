/*
 * Shared enums for the provider classes; EDataType is the provider-neutral type that each command
 * maps to its own parameter type.
 */
namespace JalmeLia
{
	public enum		CompareOrder			{Ascending, Descending}
	
	public enum		EDBProvider				{OLEDB=1, SQLCLIENT=2, ORACLECLIENT=3}
	/// <summary>
	/// Numbered consecutively from 0, so eCursor is 31.
	/// </summary>
	public enum		EDataType				{eBigInt=0, eBinary, eBoolean, eBSTR,
											eChar, eCurrency, eDate, eDBDate, eDBTime, eDBTimeStamp,
											eDecimal, eDouble, eGuid, eInteger,
											eLongVarBinary, eLongVarChar, eLongVarWChar,
											eNumeric, eSingle, eSmallInt, eTinyInt, eUnsignedBigInt,
											eUnsignedInt, eUnsignedSmallInt, eUnsignedTinyInt,
											eVarBinary, eVarChar, eVariant, eVarNumeric, eVarWChar,
											eWChar, eCursor}
	public enum		EParamDirection			{eInput = 0, eOutput, eInputOutput, eReturnValue}
}
