/*
 * Starts the Windows Forms app, giving Form1 a flag that is true when any command-line argument
 * equals runatstart.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Collections;

namespace mysql_backup
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(String[] args)
        {
            ArrayList arguments = new ArrayList();

            bool runatstart = false;

            foreach(string arg in args)
            {
                // Lowercasing and trimming make the match ignore case and surrounding spaces, so "
                // RunAtStart " also sets the flag.
                arguments.Add(arg.ToLower().Trim());
            }

            if (arguments.Contains("runatstart"))
            {
                runatstart = true;
            }

            Application.EnableVisualStyles();
            // This must be called before any window is created, so it comes before Form1 is
            // constructed.
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form1(runatstart));
        }
    }
}
