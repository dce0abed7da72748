using Babbel.SerialComunication;
using Babbel.Services;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Babbel.Tests
{
    /// <summary> The rules of the serial link, against the device stand-in. </summary>
    public class SerialComTests
    {
        [Fact]
        public void ReadWithUnknownLengthStopsAtErasedMemory()
        {
            using (TestDevices.Start("CMS-ARM_2", out ViewModel model))
            {
                Assert.Equal(SerialComState.Ok, model.Com.Open(model.PortName));
                // There are 70 bytes with 0xFF at index 40, and ReadAll must still return all of
                // them.
                var data = Enumerable.Range(0, 70).Select(x => (byte)(x == 40 ? 0xFF : x)).ToList();
                model.Com.WriteAll(data, 1, 0x1000, false, false);

                Assert.Equal(data, model.Com.ReadAll(0x1000, 0x1000, true, false));
                // An area never written reads back as empty.
                Assert.Empty(model.Com.ReadAll(0x2000, 0x1000, true, false));
            }
        }

        [Fact]
        public void StoredCRCThatDoesNotMatchGivesCorruptedData()
        {
            using (TestDevices.Start("CMS-ARM_2", out ViewModel model))
            {
                model.Com.Open(model.PortName);
                var data = Enumerable.Range(0, 100).Select(x => (byte)x).ToList();
                model.Com.WriteAll(data, 3, 0x3000, true, true);
                // The CRC is read from two bytes below 0x5000.
                model.Com.CheckCRC(0x5000 - 2, data);

                // Changing one byte must make the stored CRC mismatch.
                data[50]++;
                var e = Assert.Throws<BabbelException>(() => model.Com.CheckCRC(0x5000 - 2, data));
                Assert.Equal(BrateviaError.CorruptedData, e.Error);

                var pack = data.GetRange(0, 17);
                // A 17-byte pack at 0x6000 has its CRC two bytes below 0x7000 as well.
                model.Com.WriteAll(pack, 6, 0x6000, false, true);
                model.Com.CheckCRC(0x7000 - 2, pack);
            }
        }

        [Fact]
        public void PortWhereNothingAnswersGivesNoResponse()
        {
            string link = TestDevices.TempFile(".port");
            using (new Babbel.Stubs.DeviceStandIn(link, "CMS-ARM_2", null))
            {
                var com = new SerialCom();
                Assert.Equal(SerialComState.Ok, com.Open(link));

                var e = Assert.Throws<BabbelException>(() => com.ReadCheckCode());
                Assert.Equal(BrateviaError.NoResponse, e.Error);
                com.Close();
            }
        }
    }
}
