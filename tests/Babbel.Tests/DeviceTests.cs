/*
 * Builds CMS-ARM_2 and TKC-ARM_1 configurations in memory and checks four Device rules. Write and
 * Read keep channel-10 units enabled, and Write cuts an edited string to its slot. SetCredit
 * derives CreditMax and CreditIncrement from the unit values, and a TKC currency image survives
 * Write and Read. Each test starts from a new ViewModel and device, so no state passes between
 * them.
 */
using Babbel.Models;
using Babbel.Services;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Babbel.Tests
{
    /// <summary> The rules of Device that the tasks rest on. </summary>
    public class DeviceTests
    {
        [Fact]
        public void UnitOnChannel10StaysEnabledThroughWriteAndRead()
        {
            var device = TestDevices.Make(new ViewModel());
            // Index 9 is channel 10, counted from one.
            device.Currency.Coins[9].IsEnabled = true;
            device.Currency.Bills[9].IsEnabled = true;

            device.Write();
            // Clearing the flags after Write shows that Read restores them from what Write stored,
            // not from the objects.
            device.Currency.Coins[9].IsEnabled = false;
            device.Currency.Bills[9].IsEnabled = false;
            device.Read();

            Assert.True(device.Currency.Coins[9].IsEnabled);
            Assert.True(device.Currency.Bills[9].IsEnabled);
            // Only Coins[0] is enabled by TestDevices.Make, so Read must not set channel 9 as
            // well.
            Assert.False(device.Currency.Coins[8].IsEnabled);
        }

        [Fact]
        public void EditedStringLongerThanItsSlotShowsWhatTheDeviceGets()
        {
            var device = TestDevices.Make(new ViewModel());
            var value = device.Languages[0].Strings[1];

            // That is 21 characters for a 16-character slot.
            value.Value = "CREDIT IN THE MACHINE";
            device.Write();

            // Write trims the model's value too, so the editor shows the same 16 characters the
            // buffer holds.
            Assert.Equal("CREDIT IN THE MA", value.Value);
            // String 1 starts at 17 because Strings pads each string to 16 characters plus a
            // terminating 0, so string 0 takes bytes 0 to 16.
            Assert.Equal(value.Value, device.Languages[0].Buffer.ReadString(17, 16));
        }

        [Fact]
        public void SetCreditRules()
        {
            var device = TestDevices.Make(new ViewModel());
            var coins = device.Currency.Coins;
            var bills = device.Currency.Bills;

            // These pairs fix SetCredit's results: coin 5 with bill 0.5 gives a maximum of 650 and
            // a step of 1, and coin 10 with bill 20 gives 65000 and 5.
            coins[0].Value = 5;
            bills[0].Value = 0.5M;
            device.SetCredit();
            Assert.Equal(650, device.CreditMax);
            Assert.Equal(1, device.CreditIncrement);

            coins[0].Value = 10;
            bills[0].Value = 20;
            device.SetCredit();
            Assert.Equal(65000, device.CreditMax);
            Assert.Equal(5, device.CreditIncrement);

            // Only bills[2] changes here, so SetCredit's maximum depends on bills beyond bills[0].
            bills[2].Value = 100000;
            device.SetCredit();
            Assert.Equal(6500000, device.CreditMax);

            foreach (var bill in bills)
            {
                bill.Value = 0;
            }
            // With every bill at zero the step falls back to 1.
            device.SetCredit();
            Assert.Equal(1, device.CreditIncrement);
        }

        [Fact]
        public void TkcCurrencyImageKeepsColumnsSixToEightThroughWriteAndRead()
        {
            // A header of MIN_HEADER + 4 zero bytes and empty string lists are enough for Write to
            // run.
            var device = new Device(new ViewModel(), "TKC-ARM_1") { HBuffer = new byte[Device.MIN_HEADER + 4].ToList(), Firmware = "TKC TEST", Version = "1.0" };
            for (int i = 0; i < device.LANGUAGES_NUMBER; i++)
            {
                device.Languages[i] = new Language(device, i, new List<byte>()) { Name = "LANGUAGE " + i, BaseLanguage = device.Languages[0] };
            }
            device.Currency = new Currency(device, 1, new byte[device.CURRENCY_LENGTH].ToList(), null);
            device.Currencies.Add(device.Currency);
            // Each cell's flag is set and recorded: true where its zero-based column, index modulo
            // ImageX, is 5 or more. ToList runs the assignments now; a lazy sequence would only
            // run them at the Assert, after Read.
            var image = device.Currency.Image.Select((x, i) => x.IsChecked = i % device.ImageX >= 5).ToList();

            device.Write();
            // Only the currency is read back, so the check covers its image alone.
            device.Currency.Read();

            Assert.Equal(image, device.Currency.Image.Select(x => x.IsChecked));
        }
    }
}
