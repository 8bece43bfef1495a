using System;
using System.Windows.Forms;

namespace SharpProxyService
{
    /// <summary>
    /// the plugin setting form
    /// </summary>
    public partial class Form1 : Form
    {
        /// <summary>
        /// the form constructor
        /// </summary>
        public Form1()
        {
            InitializeComponent();
        }

        /// <summary>
        /// show the run-time configuration
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            checkBoxVerbose.Checked = Auth_NTLM.MyConfig.UseVerbose;
            numericProcessCount.Value = Auth_NTLM.MyConfig.ProcessCount;
        }

        /// <summary>
        /// apply and save the configuration, the helpers are restarted at the new count
        /// </summary>
        private void buttonSave_Click(object sender, EventArgs e)
        {
            Auth_NTLM.MyConfig.UseVerbose = checkBoxVerbose.Checked;
            Auth_NTLM.MyConfig.ProcessCount = (int)numericProcessCount.Value;
            Auth_NTLM.MyConfig.Save();
        }
    }
}
