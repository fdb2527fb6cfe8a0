/*
 * Declares a SQL command surface: text and command type, parameters added or set by position or
 * name, values read back, and execution with or without a reader.
 */
using System;
using System.Data;

namespace BraroRo.Data
{
    public interface ScriptSQLCommand
    {
        string CommandText { get; set;}
        CommandType CommandType { get; set;}
        void SetParameter(int i, Object param);
        void SetParameter(string name, Object param);
        void AddParameter(string name, FieldType paramtype);
        /// <summary>
        /// Two read-back forms: a string, or the value as an Object.
        /// </summary>
        string GetParameterValue(string name);
        Object GetParameterValueEx(string name);
        int ExecuteNonQuery();
        PamDBDataReader Execute();
    }
}
