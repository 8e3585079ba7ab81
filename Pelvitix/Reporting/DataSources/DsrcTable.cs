/*
 * Exposes a DataTable as a forward-only record cursor for IDataSource. RecordIndex starts at -1,
 * before the first row. MoveToNextRecord and GetNextRecord advance it, and Reset rewinds it.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace Pelvitix.Reporting.DataSources
{
	public class DsrcTable : IDataSource
	{
		private DataTable source;

		private int _RecordIndex = -1;

		public int RecordCount => source.Rows.Count;

		public int RecordIndex
		{
			get
			{
				return _RecordIndex;
			}
			set
			{
				// Out-of-range values are silently ignored.
				if (value >= 0 && value < RecordCount)
				{
					_RecordIndex = value;
				}
			}
		}

		/// <summary>
		/// True once the cursor is on the last row; for 3 rows it advances -1, 0, 1, 2, then stops.
		/// An empty table is at end immediately.
		/// </summary>
		public bool IsEof => _RecordIndex >= RecordCount - 1;

		public string DataSourceName
		{
			get
			{
				return source.TableName;
			}
			set
			{
				source.TableName = value;
			}
		}

		internal DsrcTable(DataTable table)
		{
			if (table == null)
			{
				// A null table becomes an empty one, so RecordCount is 0.
				source = new DataTable();
			}
			else
			{
				source = table;
			}
		}

		public bool MoveToNextRecord()
		{
			bool Result = false;
			if (!IsEof)
			{
				_RecordIndex++;
				Result = true;
			}
			return Result;
		}

		public Dictionary<string, object> GetRecord(int recIndex)
		{
			Dictionary<string, object> Result = new Dictionary<string, object>(source.Columns.Count);
			if (recIndex >= 0 && recIndex < RecordCount)
			{
				for (int i = 0; i < source.Columns.Count; i++)
				{
					object value = source.Rows[recIndex][i];
					if (value is DBNull)
					{
						value = null;
					}
					// Each value is stored under its column name and its 1-based position, so
					// column names must not equal a position such as "2", or Add throws.
					Result.Add(source.Columns[i].ColumnName, value);
					Result.Add((i + 1).ToString(), value);
				}
			}
			return Result;
		}

		public Dictionary<string, object> GetNextRecord()
		{
			if (MoveToNextRecord())
			{
				return GetRecord(RecordIndex);
			}
			// At the end, an empty record is returned and the cursor stays put.
			return new Dictionary<string, object>();
		}

		public string GetValue(int valueIndex)
		{
			string s = null;
			try
			{
				// Any failure, including the index still at -1, yields null; a DBNull cell gives
				// an empty string.
				s = source.Rows[RecordIndex][valueIndex].ToString();
			}
			catch (Exception)
			{
			}
			return s;
		}

		public string GetValue(string valueName)
		{
			string Result = null;
			try
			{
				Result = source.Rows[RecordIndex][valueName].ToString();
			}
			catch (Exception)
			{
			}
			return Result;
		}

		public void Reset()
		{
			_RecordIndex = -1;
		}
	}
}
