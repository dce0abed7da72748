using Babbel.Models;
using Babbel.Services;
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Babbel.Tests
{
    /// <summary> The program's tasks, through ViewModel.Start against the device stand-in. </summary>
    public class ViewModelTests
    {
        [Fact]
        public void ConnectToAnErasedDeviceGivesCorrupted()
        {
            using (TestDevices.Start("CMS-ARM_2", out ViewModel model))
            {
                model.Start(AppTask.Connect);

                Assert.Equal(DeviceState.Corrupted, model.State);
                Assert.Equal("CMS-ARM_2", model.Device.CheckCode);
                Assert.NotNull(model.ErrorMessage);
            }
        }

        [Fact]
        public void ConnectWithNothingAnsweringGivesNotConnected()
        {
            // The port file is never created and no ports are listed, so no device can answer.
            var model = new ViewModel { PortName = TestDevices.TempFile(".port"), SerialPorts = new string[0] };

            model.Start(AppTask.Connect);

            Assert.Equal(DeviceState.NotConnected, model.State);
            Assert.Equal("No device answers.", model.ErrorMessage);
        }

        [Fact]
        public void ExportGivesAFileThatImportsToTheSameValues()
        {
            var made = Export(out string file);
            var model = new ViewModel { FileName = file };

            // Reading the export into a new model must rebuild an equal device without an error.
            model.Start(AppTask.ReadFile);

            Assert.Null(model.ErrorMessage);
            TestDevices.AssertSame(made, model.Device);

            // The path lies inside a directory that does not exist, so WriteFile fails; it reports
            // the same message as an unreadable file.
            model.FileName = Path.Combine(TestDevices.TempFile(""), "export.xml");
            model.Start(AppTask.WriteFile);
            Assert.Equal("The file is not a Bratevia Babbel file.", model.ErrorMessage);
        }

        [Fact]
        public void ImportWriteDisconnectConnectReadsTheImportBack()
        {
            var made = Export(out string file);
            using (TestDevices.Start("CMS-ARM_2", out ViewModel model))
            {
                model.Start(AppTask.Connect);
                model.FileName = file;
                // ReadFile loads the export over the connected device, and Write sends it.
                model.Start(AppTask.ReadFile);
                model.Start(AppTask.Write);
                Assert.Null(model.ErrorMessage);
                model.Start(AppTask.Disconnect);
                Assert.Equal(DeviceState.NotConnected, model.State);

                model.Start(AppTask.Connect);

                Assert.Equal(DeviceState.Connected, model.State);
                Assert.Null(model.ErrorMessage);
                TestDevices.AssertSame(made, model.Device);
            }
        }

        [Fact]
        public void ImportRefusesAnotherDevicesFileAndAFileThatIsNotXml()
        {
            using (TestDevices.Start("CMS-ARM_2", out ViewModel model))
            {
                model.Start(AppTask.Connect);
                model.FileName = TestDevices.TempFile(".xml");
                // The file has only a checkcode attribute, and it names TKC-ARM_1 while the
                // connected device is CMS-ARM_2.
                new XElement("babbel", new XAttribute("checkcode", "TKC-ARM_1")).Save(model.FileName);

                model.Start(AppTask.ReadFile);
                Assert.Equal("The file is of another device.", model.ErrorMessage);

                // Text that is not XML must give the message, not an exception out of Start.
                File.WriteAllText(model.FileName, "not xml");
                model.Start(AppTask.ReadFile);
                Assert.Equal("The file is not a Bratevia Babbel file.", model.ErrorMessage);
            }
        }

        [Fact]
        public void WriteFilePutsTheBinsBytesInTheDevice()
        {
            using (TestDevices.Start("TKC-ARM_1", out ViewModel model))
            {
                model.Start(AppTask.Connect);
                model.FileName = TestDevices.TempFile(".bin");
                // TempFile only makes a path, so the .bin does not exist yet; WriteZalteren must
                // fail with the message and leave the device connected.
                model.Start(AppTask.WriteZalteren);
                Assert.Equal("The file is not a Bratevia Babbel file.", model.ErrorMessage);
                Assert.Equal(DeviceState.Connected, model.State);

                // PAGE_LENGTH + 100 bytes make the write reach past one page, and seed 1 keeps the
                // data the same on every run.
                byte[] bin = new byte[model.Device.PAGE_LENGTH + 100];
                new Random(1).NextBytes(bin);
                model.FileName = TestDevices.TempFile(".bin");
                File.WriteAllBytes(model.FileName, bin);

                model.Start(AppTask.WriteZalteren);

                // The bytes are read back from address 0, so the file must land at the start of
                // the device.
                Assert.Equal(bin, model.Com.ReadAll(0, bin.Length, false, true));
            }
        }

        [Fact]
        public void ActiveOneWritesAndReadsBackItsLanguageWithTheDefaultOneFromFlash()
        {
            // The flash image holds the default strings' length at 0x3300, the strings at 0x9000,
            // and EURO unit buffers at 0x3140 and 0x31B0.
            var defaultLanguage = TestDevices.Strings("DEFAULT", "CREDIT");
            var customLanguage = TestDevices.Strings("CUSTOM", "GUTHABEN");
            // It is sized to end exactly after the default strings.
            byte[] flash = new byte[0x9000 + defaultLanguage.Count];
            Utility.NumberToBytes(defaultLanguage.Count, 4).CopyTo(flash, 0x3300);
            defaultLanguage.CopyTo(flash, 0x9000);
            TestDevices.Units("EURO", ".10", ".20", ".50").CopyTo(flash, 0x3140);
            TestDevices.Units("EURO", "005", "010").CopyTo(flash, 0x31B0);
            string flashFile = TestDevices.TempFile(".flash");
            File.WriteAllBytes(flashFile, flash);

            // The area the XML file carries starts erased at 0xFF. It holds the custom strings at
            // 0, firmware and version at 0x1F00 and 0x1F20, and language names from 0x1F39 in
            // 17-byte slots. Two custom currencies put coin buffers at 0x1D00 and bill buffers at
            // 0x1E00.
            var area = Enumerable.Repeat((byte)0xFF, 0x2000).ToList();
            Utility.WriteRange(area, customLanguage, 0);
            Utility.WriteString(area, "ACT TEST", 0x1F00, 32);
            Utility.WriteString(area, "1.0", 0x1F20, 8);
            Utility.WriteString(area, "11", 0x1F28, 17);
            Utility.WriteString(area, "ENGLISH", 0x1F39, 17);
            Utility.WriteString(area, "DEUTSCH", 0x1F39 + 17, 17);
            Utility.WriteRange(area, new byte[] { 0, 0, 0x40, 0, 0, 1, 0 }.ToList(), 0x1F5B);
            Utility.WriteRange(area, TestDevices.Units("CUS_A", "001").Concat(TestDevices.Units("CUS_B", "002")).ToList(), 0x1D00);
            Utility.WriteRange(area, TestDevices.Units("CUS_A", "010").Concat(TestDevices.Units("CUS_B", "020")).ToList(), 0x1E00);
            string file = TestDevices.TempFile(".xml");
            // The file holds only the check code and the area as hex.
            new XElement("babbel", new XAttribute("checkcode", "ACT-ARM_1"), new XElement("buffer", area.BytesToHex())).Save(file);

            using (TestDevices.Start("ACT-ARM_1", out ViewModel model, flashFile))
            {
                model.Start(AppTask.Connect);
                model.FileName = file;
                model.Start(AppTask.ReadFile);
                model.Start(AppTask.Write);
                model.Start(AppTask.Disconnect);

                // This Connect must take language 0 from flash, and language 1, its name and the
                // two custom currencies from what Write stored.
                model.Start(AppTask.Connect);

                Assert.Equal(DeviceState.Connected, model.State);
                Assert.IsType<ActiveOne>(model.Device);
                Assert.Equal(new[] { "DEFAULT", "CREDIT" }, model.Device.Languages[0].Strings.Select(x => x.Value));
                Assert.Equal(new[] { "CUSTOM", "GUTHABEN" }, model.Device.Languages[1].Strings.Select(x => x.Value));
                Assert.Equal("DEUTSCH", model.Device.Languages[1].Name);
                Assert.True(model.Device.Currency.Coins[9].IsEnabled);
                Assert.Equal(new[] { "EURO", "CUS_A", "CUS_B" }, model.Device.Currencies.Select(x => x.Name.Trim()));
                // CUS_B's first bill code is "020" at 0x1E00, read as 20.
                Assert.Equal(20, model.Device.Currencies[2].Bills[0].Value);
            }
        }

        /// <summary>
        /// Saves TestDevices.Make's configuration with WriteFile to a new temporary XML file and
        /// asserts no error. It returns the device so callers can compare what they import with it.
        /// </summary>
        private static Device Export(out string file)
        {
            var model = new ViewModel();
            model.Device = TestDevices.Make(model);
            file = model.FileName = TestDevices.TempFile(".xml");
            model.Start(AppTask.WriteFile);
            Assert.Null(model.ErrorMessage);
            return model.Device;
        }
    }
}
