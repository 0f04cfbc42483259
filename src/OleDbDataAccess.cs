/*
 * Turns the provider-neutral DataAccess.DataType values into OLE DB parameters and wraps the
 * constructors of OleDbConnection, OleDbCommand and OleDbDataAdapter in static factory methods.
 * The three AddParameter overloads share one type mapping and differ only in whether they also set
 * the size and the direction. None of them attaches the parameter to a command, so the caller must
 * add the returned object to a command's Parameters collection. Unlike the SQL Server factory, the
 * commands and adapters made here keep the provider's default timeout.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.Data.Common;
namespace Dorvitec.DB
{
    /// <summary>
    /// Has no access modifier, so it is internal and only code in the same assembly can call its
    /// static factories.
    /// </summary>
    class OleDbDataAccess
    {
        /// <summary>
        /// Maps the type with no size or direction, so Size stays at the provider default and
        /// Direction stays Input.
        /// </summary>
        public static OleDbParameter AddParameter(string name, DataAccess.DataType type)
        {
            switch (type)
            {
                case DataAccess.DataType.Varchar:
                    {
                        return new OleDbParameter(name, OleDbType.VarChar);
                    }
                case DataAccess.DataType.Integer:
                    {
                        return new OleDbParameter(name, OleDbType.Integer);
                    }
                case DataAccess.DataType.Decimal:
                    {
                        return new OleDbParameter(name, OleDbType.Decimal);
                    }
                case DataAccess.DataType.DateTime:
                    {
                        // DataType.DateTime goes to OleDbType.Date, which carries both the date
                        // and the time of day.
                        return new OleDbParameter(name, OleDbType.Date);
                    }
                case DataAccess.DataType.Image:
                    {
                        // Image values are sent as raw bytes through OleDbType.Binary.
                        return new OleDbParameter(name, OleDbType.Binary);
                    }
                case DataAccess.DataType.Text:
                    {
                        // Text maps to LongVarChar, the long non-Unicode string type, instead of
                        // VarChar.
                        return new OleDbParameter(name, OleDbType.LongVarChar);
                    }
                // Any value without a case, DataType.Guid among them, falls back to VarChar.
                default:
                    {
                        return new OleDbParameter(name, OleDbType.VarChar);
                    }
            }
        }

        /// <summary>
        /// Uses the same mapping as the two-argument overload and passes size on to the parameter's
        /// Size, which for variable-length types such as Varchar is the most characters or bytes
        /// sent.
        /// </summary>
        public static OleDbParameter AddParameter(string name, DataAccess.DataType type, int size)
        {
            switch (type)
            {
                case DataAccess.DataType.Varchar:
                    {
                        return new OleDbParameter(name, OleDbType.VarChar, size);
                    }
                case DataAccess.DataType.Integer:
                    {
                        return new OleDbParameter(name, OleDbType.Integer, size);
                    }
                case DataAccess.DataType.Decimal:
                    {
                        return new OleDbParameter(name, OleDbType.Decimal, size);
                    }
                case DataAccess.DataType.DateTime:
                    {
                        return new OleDbParameter(name, OleDbType.Date, size);
                    }
                case DataAccess.DataType.Image:
                    {
                        return new OleDbParameter(name, OleDbType.Binary, size);
                    }
                case DataAccess.DataType.Text:
                    {
                        return new OleDbParameter(name, OleDbType.LongVarChar, size);
                    }
                default:
                    {
                        return new OleDbParameter(name, OleDbType.VarChar, size);
                    }
            }
        }

        /// <summary>
        /// Builds the parameter as the size overload does and then sets Direction, so Output,
        /// InputOutput or ReturnValue parameters can be made and their Value read back after the
        /// command has run.
        /// </summary>
        public static OleDbParameter AddParameter(string name, DataAccess.DataType type, int size, ParameterDirection parameterDirection)
        {
            // Each case assigns op, sets Direction and returns, so this null start value is never
            // returned.
            OleDbParameter op = null;
            switch (type)
            {
                case DataAccess.DataType.Varchar:
                    {
                        op = new OleDbParameter(name, OleDbType.VarChar, size);
                        op.Direction = parameterDirection;
                        return op;
                    }
                case DataAccess.DataType.Integer:
                    {
                        op = new OleDbParameter(name, OleDbType.Integer, size);
                        op.Direction = parameterDirection;
                        return op;
                    }
                case DataAccess.DataType.Decimal:
                    {
                        op = new OleDbParameter(name, OleDbType.Decimal, size);
                        op.Direction = parameterDirection;
                        return op;
                    }
                case DataAccess.DataType.DateTime:
                    {
                        op = new OleDbParameter(name, OleDbType.Date, size);
                        op.Direction = parameterDirection;
                        return op;
                    }
                case DataAccess.DataType.Image:
                    {
                        op = new OleDbParameter(name, OleDbType.Binary, size);
                        op.Direction = parameterDirection;
                        return op;
                    }
                case DataAccess.DataType.Text:
                    {
                        op = new OleDbParameter(name, OleDbType.LongVarChar, size);
                        op.Direction = parameterDirection;
                        return op;
                    }
                // Unmapped types still get VarChar together with the requested size and direction.
                default:
                    {
                        op = new OleDbParameter(name, OleDbType.VarChar, size);
                        op.Direction = parameterDirection;
                        return op;
                    }
            }
        }

        /// <summary>
        /// Only constructs the connection; it is not opened, so the caller must call Open or pass
        /// it to an adapter, which opens and closes a closed connection around Fill.
        /// </summary>
        public static OleDbConnection NewConnection(string connectionString)
        {
            return new OleDbConnection(connectionString);
        }

        public static OleDbCommand NewCommand()
        {
            return new OleDbCommand();
        }

        /// <summary>
        /// Binds the text and connection only; no CommandTimeout is set here, so the OleDbCommand
        /// default of 30 seconds applies.
        /// </summary>
        public static OleDbCommand NewCommand(string commandText, OleDbConnection connection)
        {
            return new OleDbCommand(commandText, connection);
        }

        public static OleDbDataAdapter NewDataAdapater()
        {
            return new OleDbDataAdapter();
        }

        public static OleDbDataAdapter NewDataAdapater(OleDbCommand command)
        {
            return new OleDbDataAdapter(command);
        }

        /// <summary>
        /// The text becomes the adapter's SelectCommand on the given connection.
        /// </summary>
        public static OleDbDataAdapter NewDataAdapater(string commandText, OleDbConnection connection)
        {
            return new OleDbDataAdapter(commandText, connection);
        }

        /// <summary>
        /// The adapter builds its own connection from the string, so each call works on a separate
        /// connection object.
        /// </summary>
        public static OleDbDataAdapter NewDataAdapater(string commandText, string connectionString)
        {
            return new OleDbDataAdapter(commandText, connectionString);
        }
    }
}
