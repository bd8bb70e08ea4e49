using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Xunit;

namespace YL2200ConfiguratorV11.Tests
{
    public class RegisterPanelTests
    {
        static List<string> Listed(MainForm form)
        {
            List<string> names = new List<string>();
            foreach (ListViewItem item in TestUi.Field<ListView>(form, "registerList").Items)
                names.Add(item.Text);
            return names;
        }

        internal static void Select(MainForm form, string name)
        {
            TestUi.Field<TextBox>(form, "searchBox").Text = name;
            ListView list = TestUi.Field<ListView>(form, "registerList");
            foreach (ListViewItem item in list.Items)
                item.Selected = item.Text == name;
            Assert.Equal(name, ((RegisterDef)list.SelectedItems[0].Tag).Name);
        }

        internal static uint ReadIfcnt(MainForm form)
        {
            return form.ReadRegisterForWaveform(0x02);
        }

        [Fact]
        public void SearchAndCommonFilterApplyTogether()
        {
            using (MainForm form = new MainForm())
            {
                TextBox search = TestUi.Field<TextBox>(form, "searchBox");
                Assert.Equal(RegisterDef.CreateAll().Count, Listed(form).Count);
                search.Text = " 6C ";
                Assert.Equal(new List<string> { "CHOPCONF" }, Listed(form));
                search.Text = "toff";
                Assert.Contains("CHOPCONF", Listed(form));
                search.Text = "斩波";
                Assert.Contains("CHOPCONF", Listed(form));
                Assert.Contains("MSCNT", Listed(form));
                TestUi.Field<CheckBox>(form, "commonOnlyBox").Checked = true;
                Assert.Equal(new List<string> { "CHOPCONF" }, Listed(form));
            }
        }

        [Fact]
        public void FieldEditorRewritesOnlyItsBits()
        {
            MainForm form = TestUi.ShowMainForm(0);
            try
            {
                Select(form, "CHOPCONF");
                TextBox value = TestUi.Field<TextBox>(form, "valueBox");
                Assert.Equal("10000053", value.Text);
                NumericUpDown toff = null;
                NumericUpDown mres = null;
                foreach (Control control in TestUi.Field<Panel>(form, "fieldPanel").Controls)
                {
                    BitEditorTag tag = control.Tag as BitEditorTag;
                    if (tag != null && tag.Address == 0x6C && tag.High == 3 && tag.Low == 0)
                        toff = (NumericUpDown)control;
                    if (tag != null && tag.High == 24 && tag.Low == 20)
                        mres = (NumericUpDown)control;
                }
                Assert.Equal(3M, toff.Value);
                toff.Value = 12;
                Assert.Equal("1000005C", value.Text);
                value.Text = "10800051";
                Assert.Equal(1M, toff.Value);
                Assert.Equal(8M, mres.Value);
                Assert.Equal(31M, mres.Maximum);
            }
            finally
            {
                form.Close();
            }
        }

        [Fact]
        public void WrittenValueReadsBackAndABadValueSendsNothing()
        {
            MainForm form = TestUi.ShowMainForm(0);
            try
            {
                Select(form, "GCONF");
                TextBox value = TestUi.Field<TextBox>(form, "valueBox");
                uint count = ReadIfcnt(form);
                value.Text = "000001C4";
                TestUi.Field<Button>(form, "writeButton").PerformClick();
                value.Text = "0";
                TestUi.Field<Button>(form, "readButton").PerformClick();
                Assert.Equal("000001C4", value.Text);
                Assert.Equal((count + 1) & 0xFF, ReadIfcnt(form));

                value.Text = "1C4G";
                TestUi.Field<Button>(form, "writeButton").PerformClick();
                Assert.Equal((count + 1) & 0xFF, ReadIfcnt(form));
                Assert.Contains("WARNING", TestUi.LogText(form));
            }
            finally
            {
                form.Close();
            }
        }
    }
}
