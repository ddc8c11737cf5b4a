/*
 * Starts the Windows Forms application with visual styles, shows any unhandled exception on the UI
 * thread as an error message box instead of ending the process, then runs the main form until it
 * closes.
 */
using System;
using System.Windows.Forms;

namespace SipCalc {
    static class Program {
        [STAThread]
        static void Main() {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.ThreadException += delegate(object s, System.Threading.ThreadExceptionEventArgs e) {
                MessageBox.Show("Ошибка: " + e.Exception.Message, "СИП-Расчёт", MessageBoxButtons.OK, MessageBoxIcon.Error);
            };
            Application.Run(new MainForm());
        }
    }
}
