using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace YL2200ConfiguratorV11.Tests
{
    public class WriteListAndWaveformTests
    {
        static void Add(MainForm form, string name, string value)
        {
            RegisterPanelTests.Select(form, name);
            TestUi.Field<TextBox>(form, "valueBox").Text = value;
            TestUi.Field<Button>(form, "addToListButton").PerformClick();
        }

        static T Find<T>(Control parent, string text) where T : Control
        {
            foreach (Control control in parent.Controls)
                if (control is T && (text == null || control.Text == text))
                    return (T)control;
            return null;
        }

        [Fact]
        public void WriteListReachesTheDeviceInOrder()
        {
            MainForm form = TestUi.ShowMainForm(0);
            try
            {
                uint count = RegisterPanelTests.ReadIfcnt(form);
                Add(form, "GCONF", "000000C4");
                Add(form, "CHOPCONF", "10000055");
                ListView list = TestUi.Field<ListView>(form, "writeList");
                Assert.Equal("05 00 EC 10 00 00 55 BB", list.Items[1].SubItems[3].Text);
                Find<Button>(form, "全部写入").PerformClick();
                string log = TestUi.LogText(form);
                int gconf = log.IndexOf("05 00 80 00 00 00 C4", StringComparison.Ordinal);
                Assert.True(gconf >= 0 && gconf < log.IndexOf("05 00 EC 10 00 00 55", StringComparison.Ordinal));
                Assert.Equal(0xC4U, form.ReadRegisterForWaveform(0x00));
                Assert.Equal(0x10000055U, form.ReadRegisterForWaveform(0x6C));
                Assert.Equal((count + 2) & 0xFF, RegisterPanelTests.ReadIfcnt(form));

                Find<Button>(form, "清空").PerformClick();
                Find<Button>(form, "全部写入").PerformClick();
                Assert.Contains("WARNING", TestUi.LogText(form));
                Assert.Equal((count + 2) & 0xFF, RegisterPanelTests.ReadIfcnt(form));
            }
            finally
            {
                form.Close();
            }
        }

        [Fact]
        public void WaveformAxisAndTenSecondWindow()
        {
            Func<uint, ulong> axis = delegate(uint value)
            {
                return (ulong)TestUi.Call(typeof(WaveformPanel), null, "CalculateAxisMaximum", value);
            };
            Assert.Equal(512UL, axis(255));
            Assert.Equal(1536UL, axis(0x300));
            Assert.Equal(0x1FFFFFFFEUL, axis(0xFFFFFFFF));

            using (WaveformPanel panel = new WaveformPanel())
            {
                DateTime start = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                panel.AddSample(1, start);
                panel.AddSample(2, start.AddSeconds(5));
                panel.AddSample(3, start.AddSeconds(10));
                List<WaveSample> samples = TestUi.Field<List<WaveSample>>(panel, "samples");
                Assert.Equal(3, samples.Count);
                panel.AddSample(4, start.AddSeconds(10.5));
                Assert.Equal(new uint[] { 2, 3, 4 }, samples.ConvertAll(delegate(WaveSample s) { return s.Value; }).ToArray());
            }
        }

        [Fact]
        public void WaveformSamplesMscntAndStopsWhenThePortCloses()
        {
            MainForm form = TestUi.ShowMainForm(0);
            try
            {
                RegisterPanelTests.Select(form, "MSCNT");
                List<Form> seen = TestUi.CloseOtherFormsDuring(delegate { TestUi.Field<Button>(form, "waveformButton").PerformClick(); }, delegate(Form prompt)
                {
                    Find<TextBox>(prompt, null).Text = "50";
                    Find<Button>(prompt, "确定").PerformClick();
                }, form);
                Assert.Single(seen);
                WaveformForm plot = null;
                foreach (Form open in Application.OpenForms)
                    if (open is WaveformForm)
                        plot = (WaveformForm)open;
                TestUi.Pump(800);
                WaveformPanel panel = TestUi.Field<WaveformPanel>(plot, "waveform");
                Assert.Equal(68, panel.Top);
                List<WaveSample> samples = TestUi.Field<List<WaveSample>>(panel, "samples");
                Assert.True(samples.Count >= 5);
                Assert.NotEqual(samples[0].Value, samples[samples.Count - 1].Value);

                seen = TestUi.CloseOtherFormsDuring(delegate
                {
                    TestUi.Field<Button>(form, "connectButton").PerformClick();
                    for (int i = 0; i < 50 && !plot.IsDisposed; i++)
                        TestUi.Pump(100);
                }, null, form, plot);
                Assert.True(plot.IsDisposed);
                Assert.Single(seen);
            }
            finally
            {
                form.Close();
            }
        }

        [Fact]
        public void ClosingTheWaveformDuringAFailingReadEndsItsWorkerQuietly()
        {
            // The stand-in answers address 0 only, so every read at address 1 times out.
            MainForm form = TestUi.ShowMainForm(1);
            try
            {
                WaveformForm plot = new WaveformForm(form, 0x6A, "MSCNT", 50);
                plot.Show();
                TestUi.Pump(100);
                plot.Close();
                Assert.True(plot.IsDisposed);
                Assert.True(TestUi.Field<System.Threading.Thread>(plot, "worker").Join(2000));
                // The worker's loop once more on this thread, where an escaping exception shows:
                // its read was still in flight when the window closed, and it fails.
                typeof(WaveformForm).GetField("running", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(plot, true);
                TestUi.Call(typeof(WaveformForm), plot, "ReadLoop");
            }
            finally
            {
                form.Close();
            }
        }
    }
}
