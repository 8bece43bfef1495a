using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Data;
using System.Windows.Forms;

namespace SharpProxyService
{
    /// <summary>
    /// Helper process pointer and support for busy state...
    /// </summary>
    public class HelperProcess
    {
        /// <summary>
        /// The session holding process, null while it could not be started
        /// </summary>
        public System.Diagnostics.Process Helper;

        /// <summary>
        /// the name of the program to run pe
        /// </summary>
        private string FileName;

        /// <summary>
        /// the avaibility status
        /// </summary>
        private bool _Busy;

        /// <summary>
        /// set the busy property if the process is free and let it be for next avaible
        /// </summary>
        public bool Busy
        {
            get
            {
                // Reading Busy on a dead or never-started helper restarts it, so this getter can
                // start a process and can throw.
                if (Helper == null || Helper.HasExited)//if the process has exited or could not be started
                {
                    try
                    {
                        // Helper may be null here; that exception is swallowed.
                        Helper.Dispose();
                    }
                    catch { }
                    try
                    {
                        Helper = new System.Diagnostics.Process();
                        Helper.StartInfo = new ProcessStartInfo(FileName);
                        Helper.StartInfo.RedirectStandardInput = true;
                        Helper.StartInfo.RedirectStandardOutput = true;
                        // Redirecting standard input and output requires UseShellExecute to be
                        // false.
                        Helper.StartInfo.UseShellExecute = false;
                        Helper.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        Helper.StartInfo.CreateNoWindow = true;
                        Helper.Start();
                    }
                    catch
                    {
                        Helper = null;//started again on next read
                        // Rethrown so GetFreeHelper counts this helper as failed instead of
                        // handing it out.
                        throw;
                    }
                    // A freshly started process is always free.
                    _Busy = false;
                    return _Busy;
                }
                else
                {
                    return _Busy;
                }
                
            }
            set
            {
                _Busy = value;
            }
        }

        /// <summary>
        /// constructor of time requested busy process
        /// </summary>
        /// <param name="ProcFileName">self filename</param>
        public HelperProcess(string ProcFileName)
        {
            FileName = ProcFileName;

            try
            {
                Helper = new System.Diagnostics.Process();
                Helper.StartInfo = new ProcessStartInfo(FileName);
                Helper.StartInfo.RedirectStandardInput = true;
                Helper.StartInfo.RedirectStandardOutput = true;
                Helper.StartInfo.UseShellExecute = false;
                Helper.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                Helper.StartInfo.CreateNoWindow = true;
                Helper.Start();
            }
            catch
            {
                // The constructor never throws on a failed start, so the pool keeps its size and
                // the start is retried on the first read of Busy.
                Helper = null;//started on first read of Busy
            }
        }
    }

    /// <summary>
    /// configuration database
    /// </summary>
    public class Config
    {

        /// <summary>
        /// holds all the process
        /// </summary>
        List<HelperProcess> Processes = new List<HelperProcess>();

        /// <summary>
        /// the dataset
        /// </summary>
        DataSet DS;

        /// <summary>
        /// the filename
        /// </summary>
        String FileName;

        /// <summary>
        /// the helper file name
        /// </summary>
        String HelperFileName;

        /// <summary>
        /// get free helper with lock syntax
        /// </summary>
        /// <returns>free helper, null when none of them can be started</returns>
        public HelperProcess GetFreeHelper()
        {
            try
            {
                while (true)
                {
                    // Reading and setting Busy under one lock keeps two callers from taking the
                    // same helper.
                    lock (Processes)
                    {
                        int Failed = 0;
                        foreach (HelperProcess p in Processes)
                        {
                            try
                            {
                                if (p.Busy == false)
                                {
                                    p.Busy = true;
                                    return p;
                                }
                            }
                            catch
                            {
                                Failed++;//this one can't be started, look at the others
                            }
                        }
                        // null only when every helper failed to start; an empty list also gives
                        // null because 0 equals the count.
                        if (Failed == Processes.Count)
                        {
                            return null;
                        }
                    }
                    // The sleep is outside the lock so other threads can release helpers
                    // meanwhile.
                    System.Threading.Thread.Sleep(100);
                }
            }
            catch
            {
                return null;
            }

        }

        /// <summary>
        /// verbose property
        /// </summary>
        public bool UseVerbose
        {
            get
            {
                // Settings are a single row; Rows[0] throws until LoadOrSetDefault has added or
                // loaded it.
                return (bool)DS.Tables["FIELDS"].Rows[0]["UseVerbose"];
            }
            set
            {
                DS.Tables["FIELDS"].Rows[0]["UseVerbose"] = value;
            }
        }

        /// <summary>
        /// processes count
        /// </summary>
        public int ProcessCount
        {
            get
            {
                // PCount is stored as a string column, so it is converted on read.
                return Convert.ToInt32(DS.Tables["FIELDS"].Rows[0]["PCount"]);
            }
            set
            {
                // Zero or negative values are ignored and the current pool is kept.
                if (value > 0)
                {
                    // Every set kills the whole pool and starts new helpers, even when the value
                    // is unchanged.
                    Dispose();
                    lock (Processes)
                    {
                        // HelperProcess does not throw when its process fails to start, so entries
                        // are added until the count is reached.
                        while (Processes.Count != value)
                        {

                            try
                            {
                                Processes.Add(new HelperProcess(HelperFileName));
                            }
                            catch (Exception ex)
                            {
                                MessageBox.Show(ex.ToString());
                            }
                        }
                    }
                    DS.Tables["FIELDS"].Rows[0]["PCount"] = value.ToString();
                }
            }
        }

        /// <summary>
        /// AD use mode
        /// </summary>
        public bool UseAD
        {
            get
            {
                // Always true; the setter ignores its value.
                return true;
            }
            set
            {

            }
        }

        /// <summary>
        /// dispose all from the database object
        /// </summary>
        public void Dispose()
        {
            lock (Processes)
            {
                foreach (HelperProcess p in Processes)
                {
                    try
                    {
                        // Kill on an exited or null process throws; each step is guarded so the
                        // rest of the pool is still cleaned up.
                        p.Helper.Kill();
                    }
                    catch { }
                    try
                    {
                        p.Helper.Dispose();
                    }
                    catch { }
                    p.Helper = null;
                }
                Processes.Clear();
            }
        }

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="_FileName">filename to be used as xml configuration</param>
        /// <param name="_HelperFileName">helper image patch</param>
        public Config(String _FileName, String _HelperFileName)
        {
            FileName = _FileName;
            HelperFileName = _HelperFileName;
            DS = new DataSet("CONFIG");

            DataTable DT = new DataTable("FIELDS");
            DT.Columns.Add(new DataColumn("UseVerbose", true.GetType()));
            DT.Columns.Add(new DataColumn("UseAD", true.GetType()));
            // PCount is kept as a string; ProcessCount converts on read and writes
            // value.ToString().
            DT.Columns.Add(new DataColumn("PCount", "".GetType()));
            DS.Tables.Add(DT);
        }

        /// <summary>
        /// load or set default
        /// </summary>
        public void LoadOrSetDefault()
        {
            if (System.IO.File.Exists(FileName))
            {
                DS.ReadXml(FileName);
                // The self-assignment runs the setter, which starts helpers with the loaded count.
                ProcessCount = ProcessCount;
            }
            else
            {
                DataRow DR = DS.Tables["FIELDS"].NewRow();

                DR["UseVerbose"] = false;
                DR["UseAD"] = true;
                // Matches the ProcessCount = 3 set below.
                DR["PCount"] = "3";

                DS.Tables["FIELDS"].Rows.Add(DR);
                try
                {
                    // Writing the schema with the data keeps the column types in the file.
                    DS.WriteXml(FileName, XmlWriteMode.WriteSchema);
                }
                catch
                {
                    MessageBox.Show("WARNING!\r\nCan't write to " + FileName);
                }
                // Starts three helpers even if the file could not be written.
                ProcessCount = 3;
            }
        }

        /// <summary>
        /// save the configuration
        /// </summary>
        public void Save()
        {
            try
            {
                DS.WriteXml(FileName, XmlWriteMode.WriteSchema);
            }
            catch
            {
                MessageBox.Show("WARNING!\r\nCan't write to " + FileName);
            }
        }
    }
}
