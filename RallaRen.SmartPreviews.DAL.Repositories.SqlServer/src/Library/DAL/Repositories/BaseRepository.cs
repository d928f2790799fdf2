using System;
using System.Collections.Generic;
using System.Linq;
using RallaRen.Library.DAL.Configuration;
using RallaRen.Library.Entities;
using RallaRen.SmartPreviews.DAL.Repositories;
using Microsoft.Data.SqlClient;
using System.Data;

namespace RallaRen.Library.DAL.Repositories
{
    /// <summary>
    /// Base repository class which implements the basic CRUD operations.
    /// </summary>
    /// <typeparam name="T">The entity which is supported by the repository.</typeparam>
    public abstract class BaseRepository<T> : IRepository<T> where T : BaseEntity
    {
        #region Private Fields
        /// <summary>
        /// Read once in the constructor, so a change to the provider's connection string after
        /// construction never reaches this repository.
        /// </summary>
        private readonly string m_ConnectionString;      
        #endregion

        #region Protected Properties
        /// <summary>
        /// Return the stored procedure name that provides all entities.
        /// Every implementing class must override this.
        /// </summary>
        protected abstract string GetAllItemsCommandName { get; }
        #endregion

        #region Protected Abstract Methods
        /// <summary>
        /// Generate the concrete item which T is defined to be.
        /// </summary>
        /// <param name="reader"></param>
        /// <returns></returns>
        protected abstract T GenerateItem(SqlDataReader reader);
        #endregion

        #region Constructors
        /// <summary>
        /// Protected constructor for the repository taking in the connection string provider.
        /// </summary>
        /// <param name="connectionStringProvider">This might be for Sql or another technology</param>
        protected BaseRepository(ISqlConnectionStringProvider connectionStringProvider)
        {
            // The provider is asked only here; every connection this instance opens uses the
            // string captured at this point.
            m_ConnectionString = connectionStringProvider.GetConnectionString();
        }
        #endregion

        #region Protected Methods
        /// <summary>
        /// Get the connection string.
        /// </summary>
        /// <returns></returns>
        protected string GetConnectionString()
        {
            return m_ConnectionString;
        }

        /// <summary>
        /// Check the procedure name is not null or empty.
        /// </summary>
        /// <param name="name"></param>
        private static void CheckProcedureName(string name)
        {
            // A null or empty name from a subclass means the operation has no procedure, so it is
            // reported as not implemented rather than sent to the server.
            if (string.IsNullOrEmpty(name))
            {
                // With a null or empty name the message shows nothing in the placeholder, so it
                // carries no procedure name to search for.
                throw new NotImplementedException(string.Format("Procedure with name {0} is not implemented for this repository", name));
            }
        }

        /// <summary>
        /// Open a SQL connection from the connection string.
        /// </summary>
        /// <returns></returns>
        protected SqlConnection OpenConnection()
        {
            // The caller owns the returned connection and must dispose it; each call opens a new
            // connection from the pool.
            var connection = new SqlConnection(m_ConnectionString);
            connection.Open();
            return connection;
        }

        /// <summary>
        /// Execute a procedure which returns a scalar, this can be any procedure where the return value is a single value.
        /// </summary>
        /// <param name="procedureName">The name of the procedure to execute</param>
        /// <param name="parameters">The parameters to pass to the procedure</param>
        protected void ExecuteProcedureScalar(string procedureName, List<SqlParameter> parameters)
        {
            // The name is checked before a connection is opened, so an unsupported procedure never
            // costs a round trip.
            CheckProcedureName(procedureName);
            using (var connection = OpenConnection())
            {
                using (var command = new SqlCommand
                {
                    CommandText = procedureName,
                    Connection = connection,
                    CommandType = CommandType.StoredProcedure
                })
                {
                    // A null list means the procedure takes no parameters; an empty list adds
                    // nothing either.
                    if (parameters != null)
                    {
                        command.Parameters.AddRange(parameters.ToArray());
                    }
                    // The scalar result is discarded, so this only suits procedures run for their
                    // side effects.
                    command.ExecuteScalar();
                }
            }
        }

        /// <summary>
        /// Create a procedure
        /// </summary>
        /// <param name="procedureName">The name of the procedure</param>
        /// <param name="connection">The open connection</param>
        /// <param name="parameters">List of parameters the procedure sill use</param>
        /// <returns></returns>
        protected SqlCommand CreateProcedure(String procedureName, SqlConnection connection, List<SqlParameter> parameters)
        {
            // Unlike ExecuteProcedureScalar, this overload requires a non-null list; passing null
            // fails on ToArray.
            var procedure = CreateProcedure(procedureName, connection);
            // A SqlParameter can belong to only one command, so the same parameter objects cannot
            // be reused in a second command.
            procedure.Parameters.AddRange(parameters.ToArray());
            return procedure;
        }

        /// <summary>
        /// Create a procedure
        /// </summary>
        /// <param name="procedureName">The name of the procedure</param>
        /// <param name="connection">The open connection</param>
        /// <returns></returns>
        protected SqlCommand CreateProcedure(String procedureName, SqlConnection connection)
        {
            CheckProcedureName(procedureName);
            return new SqlCommand(){ CommandText = procedureName, Connection = connection, CommandType = CommandType.StoredProcedure };
        }

        /// <summary>
        /// No connection is attached and the name is not checked; the caller must set Connection
        /// before executing.
        /// </summary>
        protected SqlCommand CreateCommand(string storedProcedureName)
        {
            return new SqlCommand
           {
               CommandText = storedProcedureName,
              
               CommandType = CommandType.StoredProcedure
           };
        }
        #endregion

        #region CRUD Basic Methods
        /// <summary>
        /// Get a single entity. Defaults to not implemented.
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public virtual T GetSingle(int id)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Delete an entity. Will use entity ID. Defaults to not implemented.
        /// </summary>
        /// <param name="entity"></param>
        public virtual void Delete(T entity)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Delete an entity by ID. Defaults to not implemented.
        /// </summary>
        /// <param name="id"></param>
        public virtual void Delete(int id)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Save an entity. Defaults to not implemented.
        /// </summary>
        /// <param name="entity"></param>
        public virtual void Save(T entity)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Generalisation for reading a list of entities from the database.
        /// </summary>
        /// <returns></returns>
        public virtual List<T> GetAll()
        {
            // An empty result set returns an empty list, never null.
            var list = new List<T>();
            using (var connection = OpenConnection())
            {
                // Reading GetAllItemsCommandName is the first step, so subclasses that throw from
                // it make GetAll fail before any procedure runs.
                using (var command = CreateProcedure(GetAllItemsCommandName, connection))
                {
                    // The reader is released when the command and connection are disposed at the
                    // end of the using blocks.
                    var reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        list.Add(GenerateItem(reader));
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Count the number of entities. Defaults to not implemented.
        /// </summary>
        /// <returns></returns>
        public virtual long Count()
        {
            throw new NotImplementedException();
        }
        #endregion
    }
}
