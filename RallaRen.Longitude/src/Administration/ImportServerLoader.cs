/*
 * Maps the import server table to server objects and back through stored procedures, on a
 * connection the caller has already opened. Loading builds an ImportServer for a row whose name
 * the injected finder matches to this machine and a RemoteImportServer for every other row, so
 * only the local entry can control services. Saving runs one procedure call per server and writes
 * the order number it returns back onto that server; removal deletes by name.
 */
using System;
using System.Collections.Generic;
using RallaRen.Utils;
using RallaRen.Longitude.Administration;
using Microsoft.Data.SqlClient;
using System.Data;

namespace RallaRen.Longitude.Administration
{
    internal class ImportServerLoader
    {
        private readonly ILocalImportServerFinder m_LocalServerFinder;

        public ImportServerLoader(ILocalImportServerFinder localServerFinder)
        {
            m_LocalServerFinder = localServerFinder;
        }

        public List<BaseImportServer> LoadImportServers(SqlConnection con)
        {
            List<BaseImportServer> servers = new List<BaseImportServer>();

            SqlCommand cmd = new SqlCommand();
            cmd.Connection = con;
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.CommandText = "GetImportServers";

            using (SqlDataReader dr = cmd.ExecuteReader())
            {
                while (dr.Read())
                {
                    // Direct casts need each column non-null and of the matching SQL type; a NULL
                    // raises InvalidCastException and ends the load.
                    string name = (string)dr["ServerName"];
                    int order = (int)dr["Order"];
                    string adminUrl = (string)dr["AdminUrl"];
                    int serviceId = (int)dr["ServiceId"];

                    // Convert to float first because if it came from SQL Server it's a Double:
                    float cpuUsage = Convert.ToSingle(dr["CpuUsage"]);

                    // The column must hold a SQL int; the cast does not check that the number is a
                    // defined ImportServerMode value.
                    var mode = (ImportServerMode)dr["ServerMode"];

                    BaseImportServer server;
                    // The finder decides by name alone; a row naming this machine yields the
                    // object that drives local services and the import task.
                    if (m_LocalServerFinder.IsLocalImportServer(name))
                    {
                        server = new ImportServer(name, order, adminUrl, cpuUsage, serviceId, mode);
                    }
                    else
                    {
                        server = new RemoteImportServer(name, order, adminUrl, cpuUsage, serviceId, mode);
                    }

                    servers.Add(server);
                }
            }

            return servers;
        }

        public void SaveImportServers(List<BaseImportServer> servers, SqlConnection con)
        {
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = con;
            cmd.CommandText = "sp_SaveImportServer";
            cmd.CommandType = CommandType.StoredProcedure;

            // Parameters are added once and their values overwritten for each server; the service
            // id is not sent.
            cmd.Parameters.Add("@name", SqlDbType.NVarChar, 32);
            cmd.Parameters.Add("@order", SqlDbType.Int);
            cmd.Parameters.Add("@adminUrl", SqlDbType.NVarChar, 255);
            cmd.Parameters.Add("@cpuUsage", SqlDbType.Float);
            cmd.Parameters.Add("@mode", SqlDbType.Int);

            foreach (BaseImportServer server in servers)
            {
                cmd.Parameters["@name"].Value = server.Name;
                cmd.Parameters["@order"].Value = server.Order;
                cmd.Parameters["@adminUrl"].Value = server.AdminUrl;
                cmd.Parameters["@cpuUsage"].Value = server.CpuUsage;
                cmd.Parameters["@mode"].Value = (int)server.ServerMode;

                // The procedure's scalar result becomes the server's order, so a local server
                // built with order -1 carries the stored number afterwards.
                int newOrderNo = Convert.ToInt32(cmd.ExecuteScalar());
                server.Order = newOrderNo;
            }
        }

        public void RemoveImportServer(BaseImportServer server, SqlConnection con)
        {
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = con;
            cmd.CommandText = "sp_RemoveImportServer";
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add("@name", SqlDbType.NVarChar, 32).Value = server.Name;

            // Only the name identifies the row to remove.
            cmd.ExecuteNonQuery();
        }
    }
}
