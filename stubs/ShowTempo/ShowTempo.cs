/*
 * Stand-in for the ShowTempo app, which can't be had here: one window that says which version
 * runs and from which folder, so an install can be seen to start it.
 */
using System;
using System.Windows.Forms;

static class ShowTempo {
    [STAThread]
    static void Main() {
        var form = new Form { Text = "ShowTempo", Width = 520, Height = 160 };
        form.Controls.Add(new Label { Dock = DockStyle.Fill, Text = "ShowTempo " + Application.ProductVersion + " (stand-in) runs from " + Application.StartupPath });
        Application.Run(form);
    }
}
