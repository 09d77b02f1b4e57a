/*
 * Streams SQL query results to a named service as JSON batches, and turns database rows into
 * dictionaries of strings. SendElementsFromQuery reads rows and makes each one a dictionary,
 * either directly by column position or through a caller's SendQueryFunction. It hands each full
 * batch to SendElements, which wraps the batch with the query id and passes it to SendData. A last
 * message that carries only the query id (and id, if given) ends the query. getFromDB instead
 * collects every row at once through AddRowToList, which builds a typed row object by reflection
 * and flattens it with serializeDBInfo and safeColumnToString.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Data;

using Gtk;

using Hyena.Xml;
using Hyena.Data;
using Hyena.Json;

using Hyena.Data.Sqlite;

using Banshee.Brarodex;
using Banshee.Streaming;

using Banshee.Base;
using Banshee.Library;
using Banshee.Collection;

using Banshee.Database;
using Banshee.Collection.Database;

using Banshee.ServiceStack;

namespace Banshee.Brarodex
{
public class CommonDatabaseExportJson : DataSender
{
	/// <summary>
	/// Callback that turns the reader's current row into entries appended to elements; it may add
	/// any number of entries, and columns is passed through unchanged from SendElementsFromQuery.
	/// </summary>
	public delegate void SendQueryFunction(HyenaDataReader reader, ArrayList elements, string[] columns);


	/// <summary>
	/// Returns a negative value if a batch send fails. When end_query is set it returns SendData's
	/// result for the end message, otherwise 0. With an empty list and end_query false nothing is
	/// sent. The end message has no elements key, which sets it apart from a batch message.
	/// </summary>
	protected int SendElements(string service_name, string id, ArrayList elements, object private_query_mutex, int private_query_id, int query_id, bool end_query)
	{
		if(elements.Count > 0)
		{
			JsonObject data = new JsonObject();
			data.Add("query_id", query_id);
			data.Add("elements", toJsonObject(elements));
			if(id != null)
				data.Add("id", id);
			if(SendData(service_name, data) < 0)
				return -1;

			// Pauses 10 ms after each batch; the list is cleared only after a successful send, so
			// on failure the caller's list still holds the unsent rows.
			Thread.Sleep(10);
			elements.Clear();
		}

		if(end_query == true)
		{
			JsonObject data = new JsonObject();
			data.Add("query_id", query_id);
			if(id != null)
				data.Add("id", id);
			return SendData(service_name, data);
		}
		return 0;
	}

	/// <summary>
	/// Runs the query and sends rows in batches of 51 (a batch is sent once the count goes past
	/// 50). It stops with -1 when the private query id no longer matches query_id, which means a
	/// newer query has replaced this one. It returns -2 if sending a batch fails, and -1 on any
	/// exception. private_query_id is the caller's shared query id, read under the mutex.
	/// </summary>
	protected int SendElementsFromQuery(string id, string query, ArrayList bindings, string[] columns, SendQueryFunction function, string service_name, object private_query_mutex, ref int private_query_id, int query_id)
	{
		// Checked before the query runs, so a query that has already been superseded costs no
		// database work.
		lock(private_query_mutex)
		{
			if(private_query_id != query_id)
				return -1;
		}

		ArrayList elements = new ArrayList();
		int ret;
		try {
			// bindings fills the query's parameters in order; a null bindings list throws here,
			// and the catch turns that into -1.
			using(HyenaDataReader reader = new HyenaDataReader(ServiceManager.DbConnection.Query(query, bindings.ToArray())))
			{
				while(reader.Read())     
				{
					if(function == null)
					{
						Dictionary<string, object> serialized_db_info = new Dictionary<string, object>();
						// Reads every column as a string by position, so columns must list names
						// in the SELECT's column order; for example, columns {"Title","Year"} maps
						// field 0 to Title and field 1 to Year.
						for(int i = 0 ; i < columns.Length ; i++)
							serialized_db_info.Add(columns[i], reader.Get<string>(i));

						elements.Add(serialized_db_info);
					}
					else
						function(reader, elements, columns);

					if(elements.Count > 50)
					{
						if(SendElements(service_name, id, elements, private_query_mutex, private_query_id, query_id, false) < 0)
							return -2;
						// Rechecked after each batch, so a newer query stops this one within one
						// batch; because private_query_id is passed by ref, the caller's latest
						// value is seen here.
						lock(private_query_mutex)
						{
							if(private_query_id != query_id)
								return -1;
						}
					}
				}
			}
			// Sends whatever is left, possibly nothing, followed by the end message.
			ret = SendElements(service_name, id, elements, private_query_mutex, private_query_id, query_id, true);
		} catch(Exception e)     
		{
			Hyena.Log.ErrorFormat("!!! SQL Error !!!");
			Hyena.Log.ErrorFormat("Error: {0}\n", e);
			ret = -1;
		}
		return ret;           
	}

	internal ArrayList getFromDB<T,P>(string query, ArrayList bindings)
	{
		return getFromDB<T, P>(query, bindings, null);
	}

	/// <summary>
	/// Returns every row as a dictionary, an empty list when there are no rows, or null on any
	/// exception, such as bad SQL, null bindings, or a failing reflection lookup or projection.
	/// </summary>
	internal ArrayList getFromDB<T,P>(string query, ArrayList bindings, string[] columns)
	{
		ArrayList elements = new ArrayList();

		try {
			using(HyenaDataReader reader = new HyenaDataReader(ServiceManager.DbConnection.Query(query, bindings.ToArray())))
			{
				while(reader.Read())     
				{
					AddRowToList<T, P>(reader, elements, columns);
				}
			}
			return elements;
		} catch(Exception e)     
		{
			Hyena.Log.ErrorFormat("!!! SQL Error !!!");
			Hyena.Log.ErrorFormat("Error: {0}\n", e);
			return null;
		}
	}

	public void AddRowToList<T,P>(HyenaDataReader reader, ArrayList elements, string[] columns)
	{
		Type type = typeof(T);
		Type provider_type = typeof(P);

		// T must expose a public static Provider property whose value is a P, and P a public
		// Load(IDataReader) that returns a T; if either is missing, the lookup yields null and the
		// following call throws.
		PropertyInfo pyInfo = type.GetProperty("Provider", BindingFlags.Public | BindingFlags.Static); 
		P provider_instance = (P) pyInfo.GetValue(null, null);

		object[] inputParameters = new object[] { reader.Reader };
		Type[] inputParametersTypes = new Type[] { typeof(IDataReader) };
		MethodInfo loadMethodInfo = provider_type.GetMethod("Load", inputParametersTypes);
		T iDBRow = (T) loadMethodInfo.Invoke(provider_instance, inputParameters);

		Dictionary<string, object> serialized_db_info = serializeDBInfo<T>(iDBRow);
		if(columns != null)
		{
			Dictionary<string, object> projection = new Dictionary<string, object>();
			for(int i = 0 ; i < columns.Length ; i++)
				projection.Add(columns[i], serialized_db_info[columns[i]]);

			serialized_db_info = projection;
		}

		elements.Add(serialized_db_info);
	}

	internal Dictionary<string, object> serializeDBInfo<T>(T iDBRow)
	{
		Dictionary<string, object> elements = new Dictionary<string, object>();

		Type type = typeof(T);
		FieldInfo[] fyInfo;
		// Fields are keyed by their attribute's ColumnName, but the properties below are keyed by
		// the property name, so projection lists must use those names. Two members producing the
		// same key make Add throw.
		fyInfo = type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
		foreach (FieldInfo f in fyInfo)
		{
			object[] attributes = f.GetCustomAttributes(typeof(AbstractDatabaseColumnAttribute), true);
			foreach (AbstractDatabaseColumnAttribute attribs in attributes)
			{
				string key = attribs.ColumnName;
				string value = safeColumnToString(f.GetValue(iDBRow));
				elements.Add(key, value);
			}
		}
		PropertyInfo[] pyInfo;
		pyInfo = type.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
		foreach (PropertyInfo p in pyInfo)
		{
			object[] attributes = p.GetCustomAttributes(typeof(AbstractDatabaseColumnAttribute), true);
			foreach (AbstractDatabaseColumnAttribute attribs in attributes)
			{
				string key = p.Name;
				string value = safeColumnToString(p.GetValue(iDBRow, null));
				elements.Add(key, value);
			}
		}
		return elements;
	}

	internal string safeColumnToString(object iColumn)
	{
		// A null becomes the text None instead of an empty string or a JSON null, so every
		// serialized value is a string.
		string toReturn = "None";
		if (iColumn != null)
		{
			toReturn = iColumn.ToString();
		}
		return toReturn;
	}
}
}
