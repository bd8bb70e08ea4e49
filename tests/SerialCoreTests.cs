using System;
using System.IO;
using Xunit;

namespace YL2200ConfiguratorV11.Tests
{
    public class SerialCoreTests
    {
        [Fact]
        public void FramesCarryTheCrcOfTheDatagram()
        {
            Assert.Equal(new byte[] { 0x05, 0x00, 0x00, 0x48 }, MainForm.BuildReadFrame(0, 0x00));
            Assert.Equal(new byte[] { 0x05, 0x00, 0x06, 0x6F }, MainForm.BuildReadFrame(0, 0x06));
            Assert.Equal(new byte[] { 0x05, 0x00, 0x80, 0x00, 0x00, 0x00, 0xC0, 0x40 }, MainForm.BuildWriteFrame(0, 0x00, 0xC0));
        }

        [Fact]
        public void ReadsTheDeviceAndLogsBothFrames()
        {
            MainForm form = TestUi.ShowMainForm(0);
            try
            {
                Assert.Equal(0x21U, form.ReadRegisterForWaveform(0x06) >> 24);
                string log = TestUi.LogText(form);
                Assert.Contains("TX      05 00 06 6F", log);
                Assert.Contains("RX      05 FF 06 21 00 00 00", log);
            }
            finally
            {
                form.Close();
            }
        }

        [Fact]
        public void ReadAtAnotherAddressThrowsAndLogsAnError()
        {
            MainForm form = TestUi.ShowMainForm(1);
            try
            {
                Assert.Throws<IOException>(delegate { form.ReadRegisterForWaveform(0x06); });
                string log = TestUi.LogText(form);
                Assert.Contains("TX      05 01 06", log);
                Assert.Contains("ERROR", log);
                Assert.DoesNotContain("RX", log);
            }
            finally
            {
                form.Close();
            }
        }
    }
}
