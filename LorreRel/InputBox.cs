using System;
using System.Windows.Forms;

namespace DorroliaUtils
{
    /// <summary>
    /// A dialog with a prompt, a text box and OK/Cancel.
    /// </summary>
    public static class InputBox
    {
        public static DialogResult Show(string title, string prompt, bool masked, ref string value)
        {
            using (Form form = new Form())
            {
                Label label = new Label() { Text = prompt, Left = 10, Top = 10, Width = 380, Height = 40 };
                TextBox textBox = new TextBox() { Text = value, Left = 10, Top = 55, Width = 370, UseSystemPasswordChar = masked };
                Button okButton = new Button() { Text = "OK", DialogResult = DialogResult.OK, Left = 220, Top = 90, Width = 75 };
                Button cancelButton = new Button() { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 305, Top = 90, Width = 75 };

                form.Text = title;
                form.ClientSize = new System.Drawing.Size(390, 125);
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.StartPosition = FormStartPosition.CenterScreen;
                form.MinimizeBox = false;
                form.MaximizeBox = false;
                form.Controls.AddRange(new Control[] { label, textBox, okButton, cancelButton });
                form.AcceptButton = okButton;
                form.CancelButton = cancelButton;

                DialogResult result = form.ShowDialog();
                value = textBox.Text;
                return result;
            }
        }
    }
}
