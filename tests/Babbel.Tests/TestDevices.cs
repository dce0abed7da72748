using Babbel.Models;
using Babbel.Services;
using Babbel.Stubs;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Babbel.Tests
{
    /// <summary> Devices for the tests: the stand-in on a port of its own, and configurations made in memory. </summary>
    internal static class TestDevices
    {
        /// <summary>
        /// This runs once, when the test assembly loads and before any test, so every test logs to
        /// a temporary file.
        /// </summary>
        [ModuleInitializer]
        internal static void LogToTempFile()
        {
            Log.FileName = Path.GetTempFileName();
        }

        /// <summary> A started stand-in, and a model that knows its port only. </summary>
        public static DeviceStandIn Start(string checkCode, out ViewModel model, string flash = null)
        {
            string link = TempFile(".port");
            var device = new DeviceStandIn(link, checkCode, flash);
            device.Start();
            model = new ViewModel { PortName = link, SerialPorts = new[] { link } };
            return device;
        }

        public static string TempFile(string extension)
        {
            // Only a path is made; no file is created. A test that needs a path with nothing at it
            // can use this.
            return Path.Combine(Path.GetTempPath(), "babbel-" + Guid.NewGuid() + extension);
        }

        /// <summary> Language strings of 16 characters and a terminating 0. </summary>
        public static List<byte> Strings(params string[] values)
        {
            // Each string is padded with spaces to 16 characters and ends in 0, giving 17 bytes.
            // "CREDIT" gives "CREDIT", 10 spaces and a 0. A longer string is not cut and would
            // push the following strings out of place.
            return values.SelectMany(x => Encoding.ASCII.GetBytes(x.PadRight(16)).Append((byte)0)).ToList();
        }

        /// <summary> A currency buffer of 108 bytes: unit codes, an image line, the name and the id. </summary>
        public static List<byte> Units(string name, params string[] codes)
        {
            var buffer = new byte[108].ToList();
            // Each code takes 3 bytes, padded with 0. An empty code is 3 zero bytes and keeps
            // later codes at their slots: the tenth code starts at byte 27.
            Utility.WriteRange(buffer, Encoding.ASCII.GetBytes(string.Concat(codes.Select(x => x.PadRight(3, '\0')))).ToList(), 0);
            buffer[0x50] = 0x11;
            // The name is centred to 5 characters and written at 94 in a field of 6. The id "EU"
            // goes at 100 in a field of 4. That fills the 108 bytes up to 104.
            Utility.WriteString(buffer, name.CenterString(5), 94, 6);
            Utility.WriteString(buffer, "EU", 100, 4);
            return buffer;
        }

        /// <summary> A CMS-ARM_2 configuration: two languages of three strings, two currencies (the first with units outside Unit.GetCode's table). </summary>
        public static Device Make(ViewModel model)
        {
            var device = new Device(model, "CMS-ARM_2") { HBuffer = new byte[Device.MIN_HEADER + 4].ToList(), Firmware = "CMS TEST", Version = "2.0" };
            for (int i = 0; i < device.LANGUAGES_NUMBER; i++)
            {
                // Only the first two languages get strings and are selected; the rest start empty.
                var strings = i < 2 ? Strings("HELLO " + i, "CREDIT", "INSERT COIN") : new List<byte>();
                device.Languages[i] = new Language(device, i, strings) { Name = "LANGUAGE " + i, IsSelected = i < 2 };
            }
            foreach (var language in device.Languages.Where(x => x.IsCustom))
            {
                language.BaseLanguage = device.Languages[0];
            }
            device.Currencies.Add(new Currency(device, 1, Units("EURO", ".05", ".10", "001", "002", ".03", "003", "015", "", "", "010"), Units("EURO", "005", "010", "020", "3K5", "15K", "M15")));
            device.Currencies.Add(new Currency(device, 2, Units("DOLL", ".25", "001"), Units("DOLL", "001", "005")));
            // The second currency is the one in use, so tests that edit Coins and Bills change
            // DOLL, not EURO.
            device.Currency = device.Currencies[1];
            device.Currency.Coins[0].IsEnabled = true;
            device.SetCurrency();
            device.Credit = 5;
            return device;
        }

        /// <summary> Asserts that two devices hold the same languages and currencies. </summary>
        public static void AssertSame(Device expected, Device actual)
        {
            Assert.Equal(expected.CheckCode, actual.CheckCode);
            Assert.Equal(expected.Languages.Select(Describe), actual.Languages.Select(Describe));
            // Ordering by Position makes the comparison ignore the order of the Currencies lists.
            Assert.Equal(expected.Currencies.OrderBy(x => x.Position).Select(Describe), actual.Currencies.OrderBy(x => x.Position).Select(Describe));
            Assert.Equal(expected.Currency.Position, actual.Currency.Position);
            Assert.Equal(expected.Credit, actual.Credit);
        }

        private static string Describe(Language language)
        {
            return $"{language.Position} {language.Name} {language.IsSelected}: " + string.Join("|", language.Strings.Select(x => x.Value));
        }

        private static string Describe(Currency currency)
        {
            // Each value gets a "+" when enabled, so one Equal compares values, enabled flags and
            // image together.
            return $"{currency.Position} {currency.Name} {currency.Id} " + string.Join(" ", currency.Image.Select(x => x.IsChecked ? 1 : 0))
                + ": " + string.Join(" ", currency.Coins.Concat(currency.Bills).Select(x => x.Value + (x.IsEnabled ? "+" : "")));
        }
    }
}
