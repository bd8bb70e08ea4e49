using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace YL2200ConfiguratorV11.Tests
{
    public class EntryWindowTests
    {
        static void SelectModel(HtmlStyleChipSelectForm form, string text)
        {
            ComboBox combo = TestUi.Field<ComboBox>(form, "modelCombo");
            for (int i = 0; i < combo.Items.Count; i++)
                if (combo.Items[i].ToString() == text)
                    combo.SelectedIndex = i;
        }

        static string Status(HtmlStyleChipSelectForm form)
        {
            return TestUi.Field<StatusLine>(form, "actionStatusLine").Text;
        }

        [Fact]
        public void ChoosingAChipRelabelsTheFieldsAndAHeaderSnapsBack()
        {
            using (HtmlStyleChipSelectForm form = new HtmlStyleChipSelectForm())
            {
                Assert.Equal("PelveVan Configurator", form.Text);
                Assert.Equal("YL2200", TestUi.Field<ComboBox>(form, "modelCombo").SelectedItem.ToString());
                Assert.StartsWith("等待检测", Status(form));
                SelectModel(form, "YL6611B");
                Assert.Equal("速率", TestUi.Field<Label>(form, "baudFieldLabel").Text);
                Assert.Equal("地址", TestUi.Field<Label>(form, "slaveFieldLabel").Text);
                Assert.Equal("YL6611B  三相无感 BLDC 驱动", TestUi.Field<Label>(form, "chipTitleLabel").Text);
                Assert.Equal("USB-I2C #1", TestUi.Field<ComboBox>(form, "portCombo").SelectedItem);

                SelectModel(form, "伺服 / 多电机集成");
                Assert.Equal("YL6611B", TestUi.Field<ComboBox>(form, "modelCombo").SelectedItem.ToString());
                Assert.Equal("速率", TestUi.Field<Label>(form, "baudFieldLabel").Text);
            }
        }

        [Fact]
        public void RefreshListsTheSerialPortsAndScalingFollowsTheWindow()
        {
            using (HtmlStyleChipSelectForm form = new HtmlStyleChipSelectForm())
            {
                ComboBox ports = TestUi.Field<ComboBox>(form, "portCombo");
                ports.Items.Clear();
                TestUi.Click(TestUi.Field<RoundedPillControl>(form, "refreshButton"));
                Assert.Contains(TestUi.DevicePort, ports.Items.Cast<object>());
                Assert.Equal("检测到 " + SerialPort.GetPortNames().Length + " 个串口", TestUi.Field<Label>(form, "connectionTextLabel").Text);

                form.ClientSize = new Size(1260, 845);
                Assert.Equal(230, TestUi.Field<RoundedPillControl>(form, "detectButton").Width);
            }
        }

        [Fact]
        public void AutoConnectChoiceIsSavedAndAppliedOnTheNextStart()
        {
            string data = Path.Combine(Path.GetTempPath(), "yl2200-pref-" + Guid.NewGuid().ToString("N"));
            string previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            try
            {
                string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "YL2200 Configurator", "startup.pref");
                Assert.StartsWith(data, file);
                using (HtmlStyleChipSelectForm form = new HtmlStyleChipSelectForm())
                {
                    Label label = TestUi.Field<Label>(form, "autoConnectLabel");
                    TestUi.Click(label);
                    Assert.Equal("1", File.ReadAllText(file));
                    TestUi.Click(label);
                    Assert.Equal("0", File.ReadAllText(file));
                    TestUi.Click(label);
                }
                using (HtmlStyleChipSelectForm form = new HtmlStyleChipSelectForm())
                {
                    form.Show();
                    Application.DoEvents();
                    Assert.StartsWith("识别成功", Status(form));
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
                Directory.Delete(data, true);
            }
        }

        [Fact]
        public void DetectStopsForAnotherChipAndOpensTheMainWindowForYl2200()
        {
            using (HtmlStyleChipSelectForm form = new HtmlStyleChipSelectForm())
            {
                form.Show();
                RoundedPillControl detect = TestUi.Field<RoundedPillControl>(form, "detectButton");
                SelectModel(form, "YL4984");
                List<Form> seen = TestUi.CloseOtherFormsDuring(delegate { TestUi.Click(detect); }, null, form);
                Assert.StartsWith("识别失败", Status(form));
                Assert.NotEmpty(seen);
                Assert.DoesNotContain(seen, delegate(Form f) { return f is MainForm; });

                SelectModel(form, "YL2200");
                TestUi.Field<ComboBox>(form, "portCombo").SelectedItem = TestUi.DevicePort;
                TestUi.Field<ComboBox>(form, "baudCombo").SelectedItem = "57600";
                TestUi.Field<ComboBox>(form, "slaveCombo").SelectedIndex = 2;
                string log = null;
                bool entryHidden = false;
                seen = TestUi.CloseOtherFormsDuring(delegate { TestUi.Click(detect); }, delegate(Form f)
                {
                    log = TestUi.LogText((MainForm)f);
                    entryHidden = !form.Visible;
                }, form);
                Assert.IsType<MainForm>(Assert.Single(seen));
                Assert.Contains("串口已打开：" + TestUi.DevicePort + " @ 57600，地址 2", log);
                Assert.True(entryHidden);
                Assert.True(form.Visible);
                Assert.StartsWith("识别成功", Status(form));
            }
        }
    }
}
