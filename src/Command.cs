/*
 * Abstract database command that DbObject drives without knowing the provider. Parameters are
 * added after PrepareNew or Prepare, then one Execute method runs the command. A reader opened by
 * ExecuteReader is walked with Read and the getters until ReleaseReader or Release. Data sets are
 * filled with GetDataSet or PopulateDataSet and written back with ProcessDataSet, and
 * getParamDirection gives every concrete provider the same direction mapping.
 */
#region Using directives

using System.Data;

#endregion

namespace JalmeLia
{
    /// <summary>
    /// Summary description for Command.
    /// </summary>
    /// 

	public abstract class Command
	{	
        private DataSet ds = new DataSet();

        public Command()
        {
        }

        public abstract void AddParameter(string name, EDataType eType, EParamDirection direction);
        public abstract void AddParameter(string name, EDataType eType, EParamDirection direction, int size);
        public abstract void AddParameter(string name, EDataType eType, object paramValue, EParamDirection direction);
		public abstract void AddParameter(string name,  EDataType eType, object paramValue, EParamDirection direction, int size);
		public abstract void AddParameter(string name,  EDataType eType, object paramValue, EParamDirection direction, bool bNull);
		public abstract void AddParameter(string name,  EDataType eType, object paramValue, EParamDirection direction, int size, bool bNull);
		/// <summary>
		/// PrepareNew always builds a fresh provider command; Prepare reuses the current one when
		/// there is one.
		/// </summary>
		public abstract void PrepareNew(string commandString, bool isStoredProc);
		public abstract void Prepare(string commandString, bool isStoredProc);

		public abstract int ExecuteNonQuery();
		public abstract void ExecuteReader();
        public abstract object ExecuteScalar();
		/// <summary>
		/// Release also closes any open reader before freeing the command.
		/// </summary>
		public abstract void Release();
		public abstract void ReleaseReader();
		public abstract DataSet GetDataSet(string tableName);
		public abstract void PopulateDataSet(string dataTableName, ref DataSet dataSet);
		public abstract void ProcessDataSet(string dataTableName, DataSet dataSet);
		public abstract void ProcessDataSet(DataSet dataSet);

		public abstract bool Read();
		public abstract bool IsNull(string columnName);
		public abstract bool IsNull(int colIndex);
		public abstract object getValue(string columnName);
		public abstract object getValue(int colIndex);
		public abstract object getParameterValue(string parameterName);
		/// <summary>
		/// Together with getBytes and ReadBytes, reads binary columns of the current reader row.
		/// </summary>
		public abstract long getByteSize(string columnName);
		public abstract byte[] getBytes(string columnName);
		public abstract void ReadBytes(string columnName, long dataIndex, byte[] buffer, int buffIndex, int length);
		public abstract int getFieldCount();
		public abstract string getFieldName(int index);
        
        /// <summary>
        /// eInput, eOutput and eInputOutput map one to one; any other value becomes ReturnValue.
        /// </summary>
        protected System.Data.ParameterDirection getParamDirection(EParamDirection direction)
		{
			switch(direction)
			{
				case JalmeLia.EParamDirection.eInput : return System.Data.ParameterDirection.Input;                    
				case JalmeLia.EParamDirection.eOutput : return System.Data.ParameterDirection.Output;                    
				case JalmeLia.EParamDirection.eInputOutput : return System.Data.ParameterDirection.InputOutput;                    
				default : return System.Data.ParameterDirection.ReturnValue;	                                      
			}
		}		
	}
}
