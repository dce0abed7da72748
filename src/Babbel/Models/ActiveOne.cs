namespace Babbel.Models
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Linq;
    using Babbel.Services;
    using Babbel.SerialComunication;

    /// <summary>
    /// Represents an ActiveOne device.
    /// </summary>
    public class ActiveOne : Device
    {
        /// <summary>
        /// Firmware header index.
        /// </summary>
        private const int H_FIRMWARE = 0x1F00;

        /// <summary>
        /// Version header index.
        /// </summary>
        private const int H_VERSION = 0x1F20;

        /// <summary>
        /// Selection header index.
        /// </summary>
        private const int H_SELECTION = 0x1F28;

        /// <summary>
        /// Language names header index.
        /// </summary>
        private const int H_LANG_NAMES = 0x1F39;

        /// <summary>
        /// Currency position header index.
        /// </summary>
        private const int H_CURRENCY_POSITION = 0x1F5B;

        /// <summary>
        /// Two bytes of coin channel enable bits, channels 1 to 8 then 9 to 16.
        /// </summary>
        private const int H_COINS_MASK = 0x1F5C;

        /// <summary>
        /// Two bytes of bill channel enable bits, same layout as the coins.
        /// </summary>
        private const int H_BILLS_MASK = 0x1F5E;

        /// <summary>
        /// A value of 1 enables coins; any other value disables them.
        /// </summary>
        private const int H_COINS_ENABLED = 0x1F60;

        /// <summary>
        /// A value of 1 enables bills; any other value disables them.
        /// </summary>
        private const int H_BILLS_ENABLED = 0x1F61;

        /// <summary>
        /// The language maximum length.
        /// </summary>
        private const int LANG_MAX_LENGTH = 0x1D00;

        /// <summary>
        /// The currencies maximum length.
        /// </summary>
        private const int CURRENCIES_MAX_LENGTH = 0x100;

        /// <summary>
        /// The languages start address in flash.
        /// </summary>
        private const int FLASH_LANGUAGES = 0x8009000;

        /// <summary>
        /// The currencies flash addresses.
        /// </summary>
        private const int FLASH_COINS = 0x8003140;

        /// <summary>
        /// The currencies bills flash addresses.
        /// </summary>
        private const int FLASH_BILLS = 0x80031B0;

        /// <summary>
        /// The language length flash address.
        /// </summary>
        private const int FLASH_LANG_LENGTH = 0x8003300;

        /// <summary>
        /// The length of bytes saved in the device, from index 0 to 0x1FFF.
        /// </summary>
        private const int AREA_LENGTH = 0x2000;

        /// <summary>
        /// The index area of the coins, from 0x1D00 to 0x1E00.
        /// </summary>
        private const int COINS_AREA = 0x1D00;

        /// <summary>
        /// The index area of the bills, from 0x1E00 to 0x1F00.
        /// </summary>
        private const int BILLS_AREA = 0x1E00;

        /// <summary>
        /// The device buffer.
        /// </summary>
        public List<byte> Buffer;

        /// <summary>
        /// The default language buffer.
        /// </summary>
        public List<byte> DefaultLangBuffer;

        /// <summary>
        /// The default coins buffer.
        /// </summary>
        public List<byte> DefaultCoinsBuffer;

        /// <summary>
        /// The default bills buffer.
        /// </summary>
        public List<byte> DefaultBillsBuffer;

        /// <summary>
        /// Initializes a new instance of the <see cref="ActiveOne"/> class.
        /// </summary>
        /// <param name="model">The current model.</param>
        /// <param name="checkCode">Hardware number.</param>
        public ActiveOne(ViewModel model, string checkCode) : base(model, checkCode)
        {
            this.CRC = true;
            this.CurrenciesEnabled = true;
        }

        /// <summary>
        /// Reads the device over COM port.
        /// </summary>
        public override void ReadCom()
        {
            this.Buffer = this.Com.ReadAll(0, AREA_LENGTH, false, true);
            // The last two bytes of the 0x2000-byte area hold a CRC over the preceding 0x1FFE
            // bytes; any mismatch rejects the whole read.
            var crcHeader = this.Buffer.GetRange(AREA_LENGTH - 2, 2).BytesToNumber();
            var crc = this.Buffer.GetRange(0, AREA_LENGTH - 2).CalculateCRC();
            if (crcHeader != crc)
            {
                throw new BabbelException(BrateviaError.CorruptedData);
            }

            this.Read();
        }

        /// <summary>
        /// Reads the device buffer.
        /// </summary>
        public override void Read()
        {
            // Boot mode is entered before reading the factory defaults from flash; the language
            // length comes from a 4-byte flash value.
            this.Com.SetBoot(this.Model.PortName);
            this.LanguageLength = this.Com.ReadFlash(FLASH_LANG_LENGTH, 4).BytesToNumber();
            this.DefaultLangBuffer = this.Com.ReadFlashAll(FLASH_LANGUAGES, this.LanguageLength);
            this.DefaultCoinsBuffer = this.Com.ReadFlashAll(FLASH_COINS, CURRENCY_LENGTH);
            this.DefaultBillsBuffer = this.Com.ReadFlashAll(FLASH_BILLS, CURRENCY_LENGTH);

            // Read header
            this.Firmware = this.Buffer.ReadString(H_FIRMWARE, H_FIRMWARE_LENGTH);
            this.Version = this.Buffer.ReadString(H_VERSION, H_VERSION_LENGTH);
            var selection = this.Buffer.ReadString(H_SELECTION, H_STRING_LENGTH);

            // Read languages
            var currLangBuffer = this.Buffer.GetRange(0, this.LanguageLength);
            // Language slot 0 always holds the flash defaults and slot 1 the current text from the
            // start of the buffer.
            this.Languages[0] = new Language(this, 0, this.DefaultLangBuffer);
            this.Languages[1] = new Language(this, 1, currLangBuffer);
            for (var i = 0; i < LANGUAGES_NUMBER; i++)
            {
                // One '1' or '0' per language; a shorter selection string leaves the remaining
                // languages unselected.
                this.Languages[i].IsSelected = i < selection.Length && selection[i] == '1';
                this.Languages[i].Name = this.Buffer.ReadString(H_LANG_NAMES + (H_STRING_LENGTH * i), H_STRING_LENGTH);
            }

            // Read currencies
            var coinsArea = this.Buffer.GetRange(COINS_AREA, CURRENCIES_MAX_LENGTH);
            var billsArea = this.Buffer.GetRange(BILLS_AREA, CURRENCIES_MAX_LENGTH);

            // Currency 0 always holds the flash defaults.
            this.Currencies = new List<Currency>(2);
            this.Currencies.Add(new Currency(this, 0, this.DefaultCoinsBuffer, this.DefaultBillsBuffer));

            // Currency slots sit back to back every CURRENCY_LENGTH bytes inside the 0x100-byte
            // area, and bills use the same offset as their coins.
            for (var i = 0; i + CURRENCY_LENGTH <= coinsArea.Count; i += CURRENCY_LENGTH)
            {
                var coins = coinsArea.GetRange(i, CURRENCY_LENGTH);
                var bills = billsArea.GetRange(i, CURRENCY_LENGTH);

                // A coin slot of all 0xFF or all zero ends the list, so any slot after the first
                // empty one is never loaded.
                if (coins.All(x => x == 0xFF))
                {
                    break;
                }

                if (coins.All(x => x == 0))
                {
                    break;
                }

                // Position is the slot's byte offset plus one, so position 0 stays free for the
                // flash defaults; Write subtracts the one again.
                this.Currencies.Add(new Currency(this, i + 1, coins, bills));
            }

            // The stored position must match a loaded currency, otherwise the data is treated as
            // corrupted.
            var position = this.Buffer[H_CURRENCY_POSITION];
            this.Currency = this.Currencies.FirstOrDefault(x => x.Position == position);
            if (this.Currency == null)
            {
                throw new BabbelException(BrateviaError.CorruptedData);
            }

            foreach (var coin in this.Currency.Coins)
            {
                // Channels 1 to 8 are in the first mask byte and 9 to 16 in the second, most
                // significant bit first: channel 3 tests 0x20, channel 10 tests 0x40 of the second
                // byte.
                var mask = this.Buffer[H_COINS_MASK + ((coin.Channel <= 8) ? 0 : 1)];
                coin.IsEnabled = (mask & (0x80 >> ((coin.Channel - 1) % 8))) > 0;
            }

            foreach (var bill in this.Currency.Bills)
            {
                var mask = this.Buffer[H_BILLS_MASK + ((bill.Channel <= 8) ? 0 : 1)];
                bill.IsEnabled = (mask & (0x80 >> ((bill.Channel - 1) % 8))) > 0;
            }

            this.CoinsEnabled = this.Buffer[H_COINS_ENABLED] == 1;
            this.BillsEnabled = this.Buffer[H_BILLS_ENABLED] == 1;

            // Credit
            this.Credit = 0;
            this.SetCurrency();
        }

        /// <summary>
        /// Writes to the device buffer.
        /// </summary>
        public override void Write()
        {
            Utility.WriteString(this.Buffer, this.Firmware, H_FIRMWARE, H_FIRMWARE_LENGTH);
            Utility.WriteString(this.Buffer, this.Version, H_VERSION, H_VERSION_LENGTH);

            var selection = string.Empty;
            foreach (var language in this.Languages)
            {
                selection += language.IsSelected ? "1" : "0";
            }

            Utility.WriteString(this.Buffer, selection, H_SELECTION, H_STRING_LENGTH);

            for (var i = 0; i < this.Languages.Length; i++)
            {
                var name = this.Languages[i].Name.CenterString(H_STRING_LENGTH - 1);
                Utility.WriteString(this.Buffer, name, H_LANG_NAMES + (i * H_STRING_LENGTH), H_STRING_LENGTH);
            }

            this.Buffer[H_CURRENCY_POSITION] = (byte)this.Currency.Position;
            // Writes the mask bytes back in the same layout Read uses.
            this.Buffer[H_COINS_MASK] = GetMask(this.Currency.Coins, 0, 8);
            this.Buffer[H_COINS_MASK + 1] = GetMask(this.Currency.Coins, 8, 8);
            this.Buffer[H_BILLS_MASK] = GetMask(this.Currency.Bills, 0, 8);
            this.Buffer[H_BILLS_MASK + 1] = GetMask(this.Currency.Bills, 8, 8);
            this.Buffer[H_COINS_ENABLED] = (byte)(this.CoinsEnabled ? 1 : 0);
            this.Buffer[H_BILLS_ENABLED] = (byte)(this.BillsEnabled ? 1 : 0);

            // Languages
            var currLanguage = this.Languages[1].GetBuffer();
            // The current language occupies the buffer from offset 0.
            Utility.WriteRange(this.Buffer, currLanguage, 0);

            // Currencies
            foreach (var curr in this.Currencies)
            {
                // The default currency lives in flash and is never written to the buffer.
                if (curr.Position == 0)
                {
                    continue;
                }

                var coins = curr.GetCoinsBuffer();
                var bills = curr.GetBillsBuffer();
                Utility.WriteRange(this.Buffer, coins, COINS_AREA + curr.Position - 1);
                Utility.WriteRange(this.Buffer, bills, BILLS_AREA + curr.Position - 1);
            }
        }

        /// <summary>
        /// Writes the buffer over COM port.
        /// </summary>
        public override void WriteCom()
        {
            // The buffer is refreshed from the model before anything is sent.
            this.Write();

            // Delete first pack
            this.Com.Delete(0, 3, true);

            // Update languages and currencies
            var bufferLength = this.Buffer.Count - 2;
            for (var i = 0; i < bufferLength; i += SerialCom.PACK_LENGTH)
            {
                // The final chunk is trimmed so the range never passes the data length.
                var len = (i + SerialCom.PACK_LENGTH) > bufferLength ? bufferLength - i : SerialCom.PACK_LENGTH;
                var action = CRCAction.NextPack;
                var crcLocation = CRCLocation.None;
                if (i == 0)
                {
                    action = CRCAction.FirstPack;
                    crcLocation = CRCLocation.End;
                }

                // This compares against the full count, including the two CRC bytes, so the chunk
                // whose end reaches the buffer end is flagged as last.
                if ((i + SerialCom.PACK_LENGTH) >= this.Buffer.Count)
                {
                    action = CRCAction.LastPack;
                }

                this.Com.Write(i, this.Buffer.GetRange(i, len), action, crcLocation);
            }
        }

        /// <summary>
        /// Writes the buffer on a file.
        /// </summary>
        /// <param name="fileName">The path to source file.</param>
        /// <param name="update">A value indicationg if we must Create an update file.</param>
        public override void WriteFile(string fileName, bool update)
        {
            // 64 bytes per element, so a 0x2000-byte buffer becomes 128 hex elements.
            var maxLen = 64;
            this.Write();
            var doc = new XElement(
                "babbel",
                new XAttribute("checkcode", this.CheckCode),
                new XAttribute("firmware", this.Firmware),
                new XAttribute("version", this.Version),
                new XAttribute("type", update ? "update" : "export"));
            for (var i = 0; i < this.Buffer.Count;)
            {
                // The last element is shorter when the count is not a multiple of 64.
                var len = (i + maxLen) > this.Buffer.Count ? this.Buffer.Count - i : maxLen;
                var buffer = new XElement("buffer", this.Buffer.GetRange(i, len).BytesToHex());
                doc.Add(buffer);
                i += maxLen;
            }

            doc.Save(fileName);
        }

        /// <summary>
        /// Reads the content of a file.
        /// </summary>
        /// <param name="fileName">The path to source file.</param>
        public override void ReadFile(string fileName)
        {
            var xml = XElement.Load(fileName);
            this.Buffer = new List<byte>();
            foreach (var item in xml.Elements())
            {
                // Every child element is appended in document order, whatever its name.
                this.Buffer.AddRange(item.Value.HexToBytes());
            }

            this.Read();
        }
    }
}
