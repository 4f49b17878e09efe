/*
 * Asks a yes/no question in a message box titled with the product name; only Yes returns true.
 */
using System;
using System.Windows.Forms;

namespace TIDA.Controls
{
    public static class MessageDialog
    {
        public static Boolean Question(String text)
        {
            return DialogResult.Yes == MessageBox.Show(text, Application.ProductName,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        }
    }
}
