// Stand-in for the outside crash reporter, which is not part of this project. LogicApp starts it
// as: ExceptionReporter.exe "<product>" "<report file>" "<program to restart>". It shows the
// report and, when asked, starts the program again with "restart".
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace ExceptionReporter
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length < 3)
                return;
            string product = args[0];
            string reportFilePath = args[1];
            string restartFilePath = args[2];

            Application.EnableVisualStyles();
            Form form = new Form();
            form.Text = product + " has stopped";
            form.Width = 640;
            form.Height = 400;

            TextBox report = new TextBox();
            report.Multiline = true;
            report.ReadOnly = true;
            report.ScrollBars = ScrollBars.Both;
            report.Dock = DockStyle.Fill;
            report.Text = File.ReadAllText(reportFilePath);

            FlowLayoutPanel buttons = new FlowLayoutPanel();
            buttons.Dock = DockStyle.Bottom;
            buttons.FlowDirection = FlowDirection.RightToLeft;
            buttons.AutoSize = true;

            Button close = new Button();
            close.Text = "Close";
            close.Click += delegate { form.Close(); };

            Button restart = new Button();
            restart.Text = "Restart " + product;
            restart.AutoSize = true;
            restart.Click += delegate
            {
                Process.Start(restartFilePath, "restart");
                form.Close();
            };

            buttons.Controls.Add(close);
            buttons.Controls.Add(restart);
            form.Controls.Add(report);
            form.Controls.Add(buttons);
            Application.Run(form);
        }
    }
}
