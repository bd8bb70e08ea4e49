using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace YL2200ConfiguratorV11.Tests
{
    internal static class TestUi
    {
        public static readonly string DevicePort = Environment.GetEnvironmentVariable("YL2200_PORT") ?? "/dev/ttyUSB0";

        public static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        public static object Call(Type type, object target, string name, params object[] args)
        {
            return type.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).Invoke(target, args);
        }

        public static void Click(Control control)
        {
            Call(typeof(Control), control, "OnClick", EventArgs.Empty);
        }

        public static void Pump(int milliseconds)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (DateTime.UtcNow < end)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Runs action while a timer hands every other visible form to inspect and then closes it,
        /// so that the modal boxes the action opens return.
        /// </summary>
        public static List<Form> CloseOtherFormsDuring(Action action, Action<Form> inspect, params Form[] keep)
        {
            List<Form> seen = new List<Form>();
            Timer timer = new Timer();
            timer.Interval = 300;
            timer.Tick += delegate
            {
                List<Form> open = new List<Form>();
                foreach (Form form in Application.OpenForms)
                    open.Add(form);
                foreach (Form form in open)
                {
                    if (Array.IndexOf(keep, form) >= 0 || !form.Visible)
                        continue;
                    seen.Add(form);
                    if (inspect != null)
                        inspect(form);
                    form.Close();
                }
            };
            timer.Start();
            try
            {
                action();
            }
            finally
            {
                timer.Dispose();
            }
            return seen;
        }

        public static MainForm ShowMainForm(int slave)
        {
            MainForm form = new MainForm();
            form.ConfigureSerialDefaults(DevicePort, "115200", slave);
            form.Show();
            Application.DoEvents();
            return form;
        }

        public static string LogText(MainForm form)
        {
            Application.DoEvents();
            return Field<RichTextBox>(form, "logBox").Text;
        }
    }
}
