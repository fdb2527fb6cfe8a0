using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Reflection;
using System.Runtime.Remoting;
using System.Threading;
using BraroRo.Data;
using PAMPostProcessAssembly;

namespace PostProcessHost
{
    /// <summary>
    /// The host service's part, for trying the plug-ins: reads DBConfiguration from this program's
    /// .config, asks the database of each program which plug-ins to run, creates them and calls
    /// ProcessElements every checkinterval milliseconds, or once with --once.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            bool once = Array.IndexOf(args, "--once") >= 0;
            // the client channels that the plug-ins look for by name (system.runtime.remoting in the .config)
            RemotingConfiguration.Configure(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, false);
            DBConfiguration config = new DBConfiguration();
            List<IPAMPostProcessPlugIn> plugins = new List<IPAMPostProcessPlugIn>();
            for (int program = 0; program < config.ProgramsCount; program++)
            {
                if (config.ActivePlugin[program] && !string.IsNullOrEmpty(config.connString[program]))
                    plugins.AddRange(LoadPlugins(config, program));
            }
            Console.WriteLine("PostProcessHost >> {0} plug-in(s) loaded", plugins.Count);
            while (true)
            {
                foreach (IPAMPostProcessPlugIn plugin in plugins)
                    plugin.ProcessElements(config.MaxThreadPerPlugin, new int[1]);
                if (once)
                    break;
                Thread.Sleep(config.CheckInterval);
            }
        }

        /// <summary>
        /// The plug-ins that the program's dbgetplugins procedure lists, each created from its
        /// assembly in pluginspath (relative to this program's folder) and set up for the program.
        /// </summary>
        public static List<IPAMPostProcessPlugIn> LoadPlugins(DBConfiguration config, int program)
        {
            DataTable rows;
            using (PamDBConnection conn = new PamDBConnection(config.dbType[program]))
            using (PamDBCommand cmd = new PamDBCommand())
            {
                cmd.Connection = conn;
                cmd.Connection.ConnectionString = config.connString[program];
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandTimeout = config.CommandTimeout[program];
                cmd.CommandText = config.schema[program] + "." + config.GetPlugins(program);
                if (config.dbType[program] == DatabaseType.ORACLE)
                {
                    cmd.AddParameter("RESULTCURSOR", FieldType.CURSOR);
                    cmd.SetParameterDirection("RESULTCURSOR", ParameterDirection.Output);
                }
                PamDBDataAdapter da = new PamDBDataAdapter(conn);
                da.SelectCommand = cmd;
                DataSet ds = new DataSet();
                da.Fill(ds, "PLUGINS");
                rows = ds.Tables[0];
            }

            List<IPAMPostProcessPlugIn> plugins = new List<IPAMPostProcessPlugIn>();
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, config.PluginsPath[program]);
            foreach (DataRow row in rows.Rows)
            {
                Assembly assembly = Assembly.LoadFrom(Path.Combine(folder, row["ASSEMBLYNAME"].ToString()));
                IPAMPostProcessPlugIn plugin = (IPAMPostProcessPlugIn)assembly.CreateInstance(row["CLASSNAME"].ToString(), true);
                plugin.PluginId = Convert.ToInt32(row["PLUGINID"]);
                plugin.Config = config;
                plugin.ProgramId = program;
                plugin.DisplayName = row["DISPLAYNAME"].ToString();
                plugin.Description = row["DESCRIPTION"].ToString();
                plugins.Add(plugin);
            }
            return plugins;
        }
    }
}
