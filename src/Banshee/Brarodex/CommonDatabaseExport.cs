/*
 * Turns SQLite query results into lists of string dictionaries and converts those dictionaries
 * into XML-RPC structs. getFromDB runs a query with positional bindings and loads each row through
 * the model type's static Provider, found by reflection. serializeDBInfo then flattens the loaded
 * object, keying each value by column or property name and rendering nulls through
 * safeColumnToString. The toXmlRpcStruct overloads wrap one dictionary, an array of them, or the
 * ArrayList that getFromDB returns. QueryFilterElementCategory is a lighter path that reads only
 * the first two columns of each row as id and label.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Data;
using System.Linq;

using Hyena;
using Hyena.Data.Sqlite;
using Hyena.Collections;
using Banshee.Collection;
using Banshee.Collection.Database;
using Banshee.Configuration;
using Banshee.MediaEngine;
using Banshee.ServiceStack;
using Banshee.Sources;
using Hyena.Json;

using CookComputing.XmlRpc;

using Banshee.Base;
using Banshee.Query;

namespace Banshee.Brarodex
{
		internal class CommonDatabaseExport
		{
				/***
				 * Generic parser method for any DB query. If a set of fields is passed
				 * then it will send only those fields.
				 * */
				internal static ArrayList getFromDB<T, P> (string query,
								ArrayList bindings)
				{
						// Passing null for the field filter keeps every serialized column in each
						// row.
						return getFromDB<T,P> (query, bindings, null);
				}

				/// <summary>
				/// T must expose a public static Provider property whose value is a P, and P must
				/// have a public Load(IDataReader) method returning T. A missing member fails at
				/// the reflection calls below and lands in the catch. Any exception makes this
				/// return null, not an empty list, so callers must check for null.
				/// </summary>
				internal static ArrayList getFromDB<T, P> (string query,
								ArrayList bindings, string[] filter_fields)
				{
						var results = new ArrayList ();

						try {
								using (HyenaDataReader reader = new HyenaDataReader (ServiceManager.DbConnection.Query (query, bindings.ToArray ()))) {
										while (reader.Read ()) {
												Type info_type = typeof (T);
												Type provider_type = typeof (P);

												PropertyInfo prop = info_type.GetProperty ("Provider", BindingFlags.Public | BindingFlags.Static);
												P provider = (P) prop.GetValue (null, null);

												// Load receives the raw IDataReader positioned on
												// the current row, so the provider reads its columns
												// directly from it.
												object[] args = new object[1] { reader.Reader };
												Type[] types = new Type[1] { typeof (IDataReader) };
												MethodInfo mi = provider_type.GetMethod ("Load", types);
												T info = (T) mi.Invoke (provider, args);

												Dictionary<string, string> row_info = serializeDBInfo<T> (info);
												// The projection keeps only the named keys. A name
												// absent from the serialized row throws
												// KeyNotFoundException, which the catch turns into a
												// null result, and a repeated name throws on Add.
												if (filter_fields != null) {
														Dictionary<string, string> filtered_row_info = new Dictionary<string, string>();
														for (int i = 0; i < filter_fields.Length; i++) {
					                                        filtered_row_info.Add(filter_fields[i], row_info[filter_fields[i]]);
														}
														row_info = filtered_row_info;
												}
												results.Add(row_info);
										}
								}

								return results;
						} catch (Exception error) {
								Log.ErrorFormat ("!!! SQL Error !!!");
								Log.ErrorFormat ("Error: {0}\n", error);
								return null;
						}
				}

				internal static Dictionary<string, string> serializeDBInfo<T> (T iDBRow)
				{
						var results = new Dictionary<string, string> ();
						// Fields with a database column attribute are keyed by the attribute's
						// ColumnName, private fields included. Two attributes mapping to the same
						// key make Add throw ArgumentException.
						foreach (FieldInfo info in typeof (T).GetFields (BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)) {
								var attribs = info.GetCustomAttributes (typeof (AbstractDatabaseColumnAttribute), true);
								foreach (AbstractDatabaseColumnAttribute attrib in attribs) {

										string colName = attrib.ColumnName;
										string valueColumn = safeColumnToString (info.GetValue (iDBRow));
										results.Add (colName, valueColumn);
								}
						}
				   
						// Properties are keyed by the property name rather than the attribute's
						// column name, so a property named like a field's column collides with it
						// on Add.
						foreach (PropertyInfo info in typeof (T).GetProperties (BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)) {
								var attribs = info.GetCustomAttributes (typeof (AbstractDatabaseColumnAttribute), true);
						
								foreach (AbstractDatabaseColumnAttribute attrib in attribs) {
										var attribName = "" + attrib;
										string colName = info.Name;
										string valueColumn = safeColumnToString (info.GetValue (iDBRow, null));
										results.Add (colName, valueColumn);
								}
						}

						return results;
				}

				internal static String safeColumnToString (object iColumn)
				{
						// Null becomes the literal text "None", so every dictionary value is a
						// non-null string; for example, a null column value serializes as "None".
						String results = "None";
						if (iColumn != null)
								results = iColumn.ToString ();
				
						return results;
				}

				internal static XmlRpcStruct toXmlRpcStruct (
								Dictionary<string, string> iDict)
				{
						// Copies each key/value pair one to one; an empty dictionary yields an
						// empty struct.
						XmlRpcStruct results = new XmlRpcStruct ();
						foreach (KeyValuePair<String,String> item in iDict) {
								results.Add (item.Key, item.Value);
						}
				
						return results;
				}

				internal static XmlRpcStruct[] toXmlRpcStruct (
								Dictionary<string, string>[] iDict)
				{
						XmlRpcStruct[] results = new XmlRpcStruct[iDict.Length];
						for (int i = 0; i < iDict.Length; i++) {
								results [i] = toXmlRpcStruct (iDict [i]);
						}
				
						return results;
				}

				internal static XmlRpcStruct[] toXmlRpcStruct (ArrayList iDict)
				{
						// Each ArrayList item must be a Dictionary<string,string>, as produced by
						// getFromDB; any other element type throws InvalidCastException in the
						// foreach.
						XmlRpcStruct[] results = new XmlRpcStruct[iDict.Count];
						int i = 0;
						foreach (Dictionary<string,string> item in iDict) {
								results [i] = toXmlRpcStruct (item);
								i++;
						}
				
						return results;
				}

				internal static ArrayList QueryFilterElementCategory (string query, ArrayList args)
				{
						ArrayList filter_elements = new ArrayList ();
						// Unlike getFromDB, errors here are not caught and reach the caller. The
						// query must select the id in column 0 and the label in column 1.
						using (HyenaDataReader reader = new HyenaDataReader (ServiceManager.DbConnection.Query (query, args.ToArray ()))) {
								while (reader.Read ()) {
										Dictionary<string, string> current_element = new Dictionary<string, string> ();
										current_element.Add ("id", reader.Get<string> (0));
										current_element.Add ("label", reader.Get<string> (1));
	                                    filter_elements.Add(current_element);
								}
						}
						return filter_elements;
				}
		}
}
