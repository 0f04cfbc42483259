/*
 * Builds SQL Server parameters, connections, commands and data adapters for the provider-neutral
 * DataAccess layer, mapping DataAccess.DataType values to SqlDbType. Commands it constructs, and
 * the SelectCommand of adapters made from command text, get their CommandTimeout from GetTimeOut,
 * which reads the TimeOut app setting on each call and otherwise uses 600 seconds. Adapters built
 * with no arguments or from an existing command are left untouched, so such a command keeps
 * whatever timeout it already had. As in the OLE DB factory, returned parameters are not attached
 * to any command.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.Common;
using System.Configuration;
using System.Text.RegularExpressions;
namespace Dorvitec.DB
{
    /// <summary>
    /// Has no access modifier, so it is internal to its assembly.
    /// </summary>
    class SqlDataAccess
    {
        /// <summary>
        /// Returns the TimeOut app setting in seconds when it consists only of ASCII digits, and
        /// 600 otherwise. For example "45" gives 45 and "0" gives 0, which SqlCommand treats as no
        /// time limit, while " 45", "45s", "-5", an empty or blank value, or a missing key all give
        /// 600. A digit string above Int32.MaxValue, such as "3000000000", passes the pattern and
        /// makes Convert.ToInt32 throw an OverflowException.
        /// </summary>
        private static int GetTimeOut()
        {
            int timeOut = 600;
            // Read on every call, so nothing is cached in this class.
            string timeOutStr = ConfigurationManager.AppSettings["TimeOut"];

            if (timeOutStr != null)
            {
                if (timeOutStr.Trim() != "")
                {
                    // The anchored pattern rejects signs, inner spaces and decimal points, so
                    // Convert.ToInt32 only receives unsigned digits.
                    if (Regex.IsMatch(timeOutStr, @"^[0-9]+$"))
                    {
                        return Convert.ToInt32(timeOutStr);
                    }
                }
            }
            return timeOut;
        }

        /// <summary>
        /// Maps the type without size or direction; unlike the OLE DB version, Text and Image keep
        /// the SQL Server types Text and Image, and Guid has its own case.
        /// </summary>
        public static SqlParameter AddParameter(string name, DataAccess.DataType type)
        {
            switch (type)
            {
                case DataAccess.DataType.Varchar:
                    {
                        return new SqlParameter(name, SqlDbType.VarChar);
                    }
                case DataAccess.DataType.Integer:
                    {
                        return new SqlParameter(name, SqlDbType.Int);
                    }
                case DataAccess.DataType.Decimal:
                    {
                        return new SqlParameter(name, SqlDbType.Decimal);
                    }
                case DataAccess.DataType.DateTime:
                    {
                        return new SqlParameter(name, SqlDbType.DateTime);
                    }
                case DataAccess.DataType.Image:
                    {
                        return new SqlParameter(name, SqlDbType.Image);
                    }
                case DataAccess.DataType.Text:
                    {
                        return new SqlParameter(name, SqlDbType.Text);
                    }
                // Guid maps to UniqueIdentifier, the SQL Server 16-byte GUID type.
                case DataAccess.DataType.Guid:
                    return new SqlParameter(name, SqlDbType.UniqueIdentifier);
                // Types without a case fall back to VarChar.
                default:
                    {
                        return new SqlParameter(name, SqlDbType.VarChar);
                    }
            }
        }

        /// <summary>
        /// Same mapping as the two-argument overload, with size passed straight to the SqlParameter
        /// constructor for every type.
        /// </summary>
        public static SqlParameter AddParameter(string name, DataAccess.DataType type, int size)
        {
            switch (type)
            {
                case DataAccess.DataType.Varchar:
                    {
                        return new SqlParameter(name, SqlDbType.VarChar, size);
                    }
                case DataAccess.DataType.Integer:
                    {
                        return new SqlParameter(name, SqlDbType.Int, size);
                    }
                case DataAccess.DataType.Decimal:
                    {
                        return new SqlParameter(name, SqlDbType.Decimal, size);
                    }
                case DataAccess.DataType.DateTime:
                    {
                        return new SqlParameter(name, SqlDbType.DateTime, size);
                    }
                case DataAccess.DataType.Image:
                    {
                        return new SqlParameter(name, SqlDbType.Image, size);
                    }
                case DataAccess.DataType.Text:
                    {
                        return new SqlParameter(name, SqlDbType.Text, size);
                    }
                case DataAccess.DataType.Guid:
                    return new SqlParameter(name, SqlDbType.UniqueIdentifier, size);
                default:
                    {
                        return new SqlParameter(name, SqlDbType.VarChar, size);
                    }
            }
        }

        /// <summary>
        /// Adds the direction to the size overload, so Output, InputOutput or ReturnValue
        /// parameters can be created and their Value read after execution.
        /// </summary>
        public static SqlParameter AddParameter(string name, DataAccess.DataType type, int size, ParameterDirection parameterDirection)
        {
            // Every case assigns sp, sets Direction and returns, so this null is never returned.
            SqlParameter sp = null;

            switch (type)
            {
                case DataAccess.DataType.Varchar:
                    {
                        sp = new SqlParameter(name, SqlDbType.VarChar, size);
                        sp.Direction = parameterDirection;
                        return sp;
                    }
                case DataAccess.DataType.Integer:
                    {
                        sp = new SqlParameter(name, SqlDbType.Int, size);
                        sp.Direction = parameterDirection;
                        return sp;
                    }
                case DataAccess.DataType.Decimal:
                    {
                        sp = new SqlParameter(name, SqlDbType.Decimal, size);
                        sp.Direction = parameterDirection;
                        return sp;
                    }
                case DataAccess.DataType.DateTime:
                    {
                        sp = new SqlParameter(name, SqlDbType.DateTime, size);
                        sp.Direction = parameterDirection;
                        return sp;
                    }
                case DataAccess.DataType.Image:
                    {
                        sp = new SqlParameter(name, SqlDbType.Image, size);
                        sp.Direction = parameterDirection;
                        return sp;
                    }
                case DataAccess.DataType.Text:
                    {
                        sp = new SqlParameter(name, SqlDbType.Text, size);
                        sp.Direction = parameterDirection;
                        return sp;
                    }
                case DataAccess.DataType.Guid:
                    {
                        sp = new SqlParameter(name, SqlDbType.UniqueIdentifier, size);
                        sp.Direction = parameterDirection;
                        return sp;
                    }
                default:
                    {
                        sp = new SqlParameter(name, SqlDbType.VarChar, size);
                        sp.Direction = parameterDirection;
                        return sp;
                    }
            }
        }

        /// <summary>
        /// Not opened here; callers open it themselves or let an adapter open and close it around
        /// Fill.
        /// </summary>
        public static SqlConnection NewConnection(string connectionString)
        {
            return new SqlConnection(connectionString);
        }

        /// <summary>
        /// Sets the configured timeout at once, so a caller that later assigns Connection and
        /// CommandText keeps it unless it changes CommandTimeout itself.
        /// </summary>
        public static SqlCommand NewCommand()
        {
            SqlCommand command = new SqlCommand();
            command.CommandTimeout = SqlDataAccess.GetTimeOut();
            return command;
        }

        /// <summary>
        /// Binds text and connection and applies the configured timeout, replacing the SqlCommand
        /// default of 30 seconds.
        /// </summary>
        public static SqlCommand NewCommand(string commandText, SqlConnection connection)
        {
            SqlCommand command = new SqlCommand(commandText, connection);
            command.CommandTimeout = SqlDataAccess.GetTimeOut();
            return command;
        }

        /// <summary>
        /// This adapter has no SelectCommand yet, so no timeout can be applied here; commands
        /// assigned later keep their own.
        /// </summary>
        public static SqlDataAdapter NewDataAdapater()
        {
            return new SqlDataAdapter();
        }

        /// <summary>
        /// The given command is used as it is, so its timeout comes from wherever it was built, for
        /// example NewCommand.
        /// </summary>
        public static SqlDataAdapter NewDataAdapater(SqlCommand command)
        {
            return new SqlDataAdapter(command);
        }

        public static SqlDataAdapter NewDataAdapater(string commandText, SqlConnection connection)
        {
            // This constructor creates the SelectCommand from the text, which is why SelectCommand
            // is non-null on the next line and can take the configured timeout.
            SqlDataAdapter adapter = new SqlDataAdapter(commandText, connection);
            adapter.SelectCommand.CommandTimeout = SqlDataAccess.GetTimeOut();
            return adapter;
        }

        public static SqlDataAdapter NewDataAdapater(string commandText, string connectionString)
        {
            // The adapter creates its own SqlConnection from the string and opens and closes it
            // around Fill.
            SqlDataAdapter adapter = new SqlDataAdapter(commandText, connectionString);
            adapter.SelectCommand.CommandTimeout = SqlDataAccess.GetTimeOut();
            return adapter;
        }
    }
}
