/*
 * Models one device's memory image. The constructor picks the page size, string width, language
 * counts and currency page numbers from the check code, then builds one Language per slot. Loading
 * goes through ReadCom (serial pages) or ReadFile (XML). Both fill HBuffer, the language buffers
 * and Currencies before calling Read, which decodes the header and needs Currencies present to
 * resolve the selected currency. Saving runs the reverse: Write encodes the edited state back into
 * HBuffer and every table, then WriteCom sends the pages or WriteFile emits XML. SetCurrency and
 * SetCredit derive presence flags and credit limits from the selected currency.
 */
using Babbel.SerialComunication;
using Babbel.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Babbel.Models
{
    public class Device
    {
        #region ADDRESSES
        public int PAGE_LENGTH { get; }
        public int STRING_LENGTH { get; }
        public int C_LANG_NUMBER { get; }
        public int D_LANG_NUMBER { get; }
        public int CURRENCY_LENGTH { get; }
        public int MAX_CURRENCIES { get; }
        public int D_COINS_PAGE { get; }
        public int D_BILLS_PAGE { get; }
        public int C_COINS_PAGE { get; }
        public int C_BILLS_PAGE { get; }
        public int ImageX { get; }
        public int ImageY { get; }
        public int CurrencyNameLowerIndex { get; }
        public int CurrencyNameUpperIndex { get; }
        public int CURR_ID_INDEX { get; }

        //device dependant constant
        public const int MIN_HEADER = 242;
        // architecture independant constants
        private const int HEADER_LENGTH = MIN_HEADER + 4;
        private const int H_FIRMWARE = 0;
        public const int H_FIRMWARE_LENGTH = 32;
        private const int H_VERSION = 32;
        public const int H_VERSION_LENGTH = 8;
        private const int H_SELECTION = 40;
        private const int H_LANG_NAME = 57;
        /// <summary>
        /// Ten fixed 17-byte name slots start at 57, so this is 57 + 170 = 227. The fields after it
        /// give coin mask 228-229, bill mask 230-231, enable flags 232 and 233, credit 234-237,
        /// base languages 238-241 and the language length at 242, which equals MIN_HEADER.
        /// </summary>
        private const int H_CURRENCY_POS = H_LANG_NAME + 10 * H_STRING_LENGTH;
        private const int H_COINS_MASK = H_CURRENCY_POS + 1;
        private const int H_BILLS_MASK = H_COINS_MASK + 2;
        private const int H_COINS_ENABLED = H_BILLS_MASK + 2;
        private const int H_BILLS_ENABLED = H_COINS_ENABLED + 1;
        private const int H_CREDIT = H_BILLS_ENABLED + 1;
        private const int H_BASE_LANG = H_CREDIT + 4;
        private const int H_LANG_LENGTH = H_BASE_LANG + 4;
        public const int H_STRING_LENGTH = 17;
        #endregion
        #region SERIAL
        public ViewModel Model { get; }
        public SerialCom Com { get { return Model.Com; } }
        #endregion
        public string CheckCode { get; set; }
        public bool CRC { get; set; }
        public string Firmware { get; set; }
        public string Version { get; set; }
        public List<byte> HBuffer { get; set; }
        public Language[] Languages { get; set; }
        public IEnumerable<Language> SelectedLanguages { get { return Languages.Where(x => x.IsSelected); } }
        /// <summary>
        /// Default languages take positions 1 to D_LANG_NUMBER and custom ones follow; for the
        /// CMS/LCS layouts that is 6 + 4 = 10 slots.
        /// </summary>
        public int LANGUAGES_NUMBER { get { return C_LANG_NUMBER + D_LANG_NUMBER; } }
        public int LanguageLength { get; set; }
        public bool CurrenciesEnabled { get; set; }
        public List<Currency> Currencies { get; set; }
        public Currency Currency { get; set; }
        public bool CoinsEnabled { get; set; }
        public bool BillsEnabled { get; set; }
        public bool CoinsPresent { get; set; }
        public bool BillsPresent { get; set; }
        public int Credit { get; set; }
        public int CreditIncrement { get; set; }
        public int CreditMin { get; set; }
        public int CreditMax { get; set; }

        public Device(ViewModel model, string checkCode)
        {
            Model = model;
            CheckCode = checkCode;
            // An unrecognized code matches no case, so every layout value stays 0, CRC stays false
            // and Languages ends up empty.
            switch (checkCode)
            {
                case "CMS-ARM_1":
                case "CMS-ARM_2":
                case "LCS-ARM_2":
                    {
                        // Within this group only CMS-ARM_1 has no CRC.
                        CRC = checkCode != "CMS-ARM_1";
                        CurrenciesEnabled = true;
                        PAGE_LENGTH = 0x1000;
                        STRING_LENGTH = H_STRING_LENGTH;
                        D_LANG_NUMBER = 6;
                        C_LANG_NUMBER = 4;
                        CURRENCY_LENGTH = 108;
                        MAX_CURRENCIES = 37;
                        D_COINS_PAGE = 0x15;
                        D_BILLS_PAGE = 0x17;
                        C_COINS_PAGE = 0x16;
                        C_BILLS_PAGE = 0x18;
                        ImageX = 5;
                        ImageY = 7;
                        CurrencyNameLowerIndex = 88;
                        CurrencyNameUpperIndex = 94;
                        CURR_ID_INDEX = 100;
                        break;
                    }
                case "TKC-ARM_1":
                    {
                        CRC = true;
                        CurrenciesEnabled = true;
                        PAGE_LENGTH = 0x800;
                        STRING_LENGTH = 18;
                        D_LANG_NUMBER = 5;
                        C_LANG_NUMBER = 3;
                        CURRENCY_LENGTH = 112;
                        MAX_CURRENCIES = 12;
                        D_COINS_PAGE = 17;
                        // A page number of 0 means the area is absent: ReadCurrencies and
                        // WriteCurrencies skip it, so this layout has no bill tables.
                        D_BILLS_PAGE = 0;
                        C_COINS_PAGE = 18;
                        C_BILLS_PAGE = 0;
                        ImageX = 8;
                        ImageY = 10;
                        CurrencyNameLowerIndex = 90;
                        CurrencyNameUpperIndex = 96;
                        CURR_ID_INDEX = 102;
                        break;
                    }
                case "ACT-ARM_1":
                    {
                        CRC = true;
                        CurrenciesEnabled = true;
                        PAGE_LENGTH = 0x2000;
                        STRING_LENGTH = H_STRING_LENGTH;
                        D_LANG_NUMBER = 1;
                        C_LANG_NUMBER = 1;
                        CURRENCY_LENGTH = 108;
                        MAX_CURRENCIES = 37;
                        // All four currency pages are 0, so no currency tables are read or written
                        // over serial for this layout.
                        D_COINS_PAGE = 0;
                        D_BILLS_PAGE = 0;
                        C_COINS_PAGE = 0;
                        C_BILLS_PAGE = 0;
                        ImageX = 5;
                        ImageY = 7;
                        CurrencyNameLowerIndex = 88;
                        CurrencyNameUpperIndex = 94;
                        CURR_ID_INDEX = 100;
                        break;
                    }
            }

            // Each Language gets a zero-based index and derives Position = index + 1.
            Languages = new Language[LANGUAGES_NUMBER];
            for (int i = 0; i < LANGUAGES_NUMBER; i++)
            {
                Languages[i] = new Language(this, i);
            }
            Currencies = new List<Currency>();
        }

        /// <summary>
        /// Decodes HBuffer into the properties. It requires HBuffer to reach at least the
        /// base-language bytes, every Language to hold its Strings already, and Currencies to be
        /// filled, since the selected currency is looked up by position.
        /// </summary>
        public virtual void Read()
        {
            //firmware's version
            Firmware = Utility.ReadString(HBuffer, H_FIRMWARE, H_FIRMWARE_LENGTH);
            Version = Utility.ReadString(HBuffer, H_VERSION, H_VERSION_LENGTH);

            //languages' state and names
            string selection = Utility.ReadString(HBuffer, H_SELECTION, H_STRING_LENGTH);
            for (int i = 0; i < Languages.Length; i++)
            {
                Languages[i].Name = Utility.ReadString(HBuffer, H_LANG_NAME + i * H_STRING_LENGTH, H_STRING_LENGTH);
                // Character i of the selection string flags language i, so the string needs at
                // least as many characters as there are languages.
                Languages[i].IsSelected = selection[i] == '1';
            }

            //base languages
            for (int i = D_LANG_NUMBER; i < LANGUAGES_NUMBER; i++)
            {
                // Custom language index i reads byte i - D_LANG_NUMBER of the base block. With
                // D_LANG_NUMBER 6, index 6 (position 7) reads byte 238 and index 9 reads 241. The
                // byte holds a language position, and an unmatched value such as 0 falls back to
                // the first language.
                byte value = HBuffer[H_BASE_LANG + i - D_LANG_NUMBER];
                Languages[i].BaseLanguage = Languages.FirstOrDefault(x => x.Position == value);
                if (Languages[i].BaseLanguage == null)
                {
                    Languages[i].BaseLanguage = Languages[0];
                }
                // Copies the base language's current values into each string's Base, so the
                // strings must already be loaded.
                Languages[i].CopyBaseLanguage();                
            }

            //currenct currency
            byte id = HBuffer[H_CURRENCY_POS];
            Currency = Currencies.FirstOrDefault(x => x.Position == id);
            if (Currency == null)
            {
                // The header names a currency position that no loaded table provides.
                throw new BabbelException(BrateviaError.CorruptedData);
            }

            //coin/bill/credit parameters  
            CoinsEnabled = HBuffer[H_COINS_ENABLED] == 1;
            BillsEnabled = HBuffer[H_BILLS_ENABLED] == 1;

            foreach (var coin in Currency.Coins)
            {
                // Channels 1 to 8 use the first mask byte and 9 to 16 the second, highest bit
                // first: channel 1 tests 0x80 of the first byte, channel 10 tests 0x40 of the
                // second.
                byte mask = HBuffer[H_COINS_MASK + ((coin.Channel <= 8) ? 0 : 1)];
                coin.IsEnabled = (mask & (0x80 >> ((coin.Channel - 1) % 8))) > 0;
            }

            foreach (var bill in Currency.Bills)
            {
                byte mask = HBuffer[H_BILLS_MASK + ((bill.Channel <= 8) ? 0 : 1)];
                bill.IsEnabled = (mask & (0x80 >> ((bill.Channel - 1) % 8))) > 0;
            }

            // Four credit bytes; Write stores them least significant first.
            Credit = Utility.BytesToNumber(HBuffer.GetRange(H_CREDIT, 4));
            // Derives the presence flags and credit limits, and may clear the CoinsEnabled or
            // BillsEnabled just set above.
            SetCurrency();
        }
        public virtual void ReadCom()
        {
            try
            {
                // One step for the header, one per language and one per currency group. With ten
                // languages total is 13, and the first update reports 100 / 13 = 7 percent.
                int total = 1 + LANGUAGES_NUMBER + 2;
                int progress = 0;

                // Reads HEADER_LENGTH (246) bytes from address 0.
                HBuffer = Com.ReadAll(0, HEADER_LENGTH, false, CRC);
                if (CRC)
                {
                    // The checksum sits in the last two bytes of the header page.
                    Com.CheckCRC(PAGE_LENGTH - 2, HBuffer);
                }
                Model.Progress = ++progress * 100 / total;

                Version = Utility.ReadString(HBuffer, H_VERSION, H_VERSION_LENGTH);
                // Bytes 242-245 give each language's byte count; a 0 makes Language.ReadCom read
                // two whole pages instead.
                LanguageLength = Utility.BytesToNumber(HBuffer.GetRange(MIN_HEADER, 4));

                //workaround for v1.1 devices with malformed header
                if (Version.CompareTo("1.1") <= 0)
                {
                    // Versions ordering at or below "1.1" get 0, which forces the two-page
                    // language read.
                    LanguageLength = 0;
                }

                foreach (var language in Languages)
                {
                    language.ReadCom();
                    Model.Progress = ++progress * 100 / total;
                }

                // Cleared so a repeated read does not accumulate duplicates; custom tables are
                // read first, then defaults.
                Currencies.Clear();
                ReadCurrencies(C_COINS_PAGE, C_BILLS_PAGE, true);
                Model.Progress = ++progress * 100 / total;
                ReadCurrencies(D_COINS_PAGE, D_BILLS_PAGE, false);
                Model.Progress = ++progress * 100 / total;

                // Header decoding runs last because it needs languages and currencies in place.
                Read();
            }
            catch
            {
                // Every failure above, including a BabbelException raised inside, is rethrown as
                // CorruptedData without the original exception.
                throw new BabbelException(BrateviaError.CorruptedData);
            }
        }
        /// <summary>
        /// Loads the XML written by WriteFile. Header hex chunks are joined in document order, each
        /// language takes the element whose position attribute matches, and each currency element
        /// becomes one Currency.
        /// </summary>
        public virtual void ReadFile(string fileName)
        {
            var xml = XElement.Load(fileName);

            //#header
            HBuffer = new List<byte>();
            foreach (var hex in xml.Element("header").Elements())
            {
                HBuffer.AddRange(Utility.HexToBytes(hex.Value));
            }

            //#language
            foreach (var lang in Languages)
            {
                // First throws when no element has this position, so a file with fewer language
                // elements stops the load with an exception.
                var element = xml.Elements("language").First(x => x.Attribute("position").Value == lang.Position.ToString());
                lang.ReadFile(element);
            }

            //#currency
            Currencies.Clear();
            foreach (var element in xml.Elements("currency"))
            {
                Currencies.Add(new Currency(this, element));
            }

            //#header
            Read();
        }

        /// <summary>
        /// Encodes the edited state into the existing HBuffer in place, so HBuffer must already
        /// hold a full header from a read; then rebuilds each language and currency buffer.
        /// </summary>
        public virtual void Write()
        {            
            //firmware & version
            Utility.WriteString(HBuffer, Firmware, H_FIRMWARE, H_FIRMWARE_LENGTH);
            Utility.WriteString(HBuffer, Version, H_VERSION, H_VERSION_LENGTH);

            //languages' state and names
            string selection = "";
            for (int i = 0; i < Languages.Length; i++)
            {
                // One '1' or '0' per language; ten languages give a 10-character string in the
                // 17-byte slot.
                selection += Languages[i].IsSelected ? "1" : "0";
            }
            Utility.WriteString(HBuffer, selection, H_SELECTION, H_STRING_LENGTH);

            for (int i = 0; i < Languages.Length; i++)
            {
                // Names are centered to 16 characters inside each 17-byte slot.
                string name = Utility.CenterString(Languages[i].Name, H_STRING_LENGTH - 1);
                Utility.WriteString(HBuffer, name, H_LANG_NAME + i * H_STRING_LENGTH, H_STRING_LENGTH);
            }

            //languages' length
            Utility.WriteRange(HBuffer, Utility.NumberToBytes(LanguageLength,4), MIN_HEADER);

            //base languages
            for (int i = 0; i < 4; i++)
            {
                // Slot i holds the base of position D_LANG_NUMBER + 1 + i, matching Read. A slot
                // with no such language, like the fourth when only three custom languages exist,
                // gets 0.
                Language baseL = Languages.FirstOrDefault(x => x.Position == i+D_LANG_NUMBER+1);
                HBuffer[H_BASE_LANG + i] = baseL != null ? (byte)baseL.BaseLanguage.Position : (byte)0;                
            }

            //current currency
            HBuffer[H_CURRENCY_POS] = (byte)Currency.Position;

            //dependencies
            HBuffer[H_COINS_MASK] = GetMask(Currency.Coins, 0, 8);
            // GetMask indexes units 0 to 15, so the selected currency needs at least 16 coin and
            // 16 bill entries.
            HBuffer[H_COINS_MASK + 1] = GetMask(Currency.Coins, 8, 8);
            HBuffer[H_BILLS_MASK] = GetMask(Currency.Bills, 0, 8);
            HBuffer[H_BILLS_MASK + 1] = GetMask(Currency.Bills, 8, 8);
            HBuffer[H_COINS_ENABLED] = (byte)(CoinsEnabled ? 1 : 0);
            HBuffer[H_BILLS_ENABLED] = (byte)(BillsEnabled ? 1 : 0);

            //credit
            for (int i = 0; i < 4; i++)
            {
                // Least significant byte first: a Credit of 1000 (0x3E8) gives E8 03 00 00.
                int value = (Credit >> (8 * i)) & 0xFF;
                HBuffer[H_CREDIT + i] = (byte)value;
            }

            foreach (var language in Languages)
            {
                // Language and currency buffers are rebuilt last; the header bytes do not depend
                // on them.
                language.Write();
            }
            foreach (var currency in Currencies)
            {
                currency.Write();
            }

        }      
        public virtual void WriteCom()
        {
            // Counts the header, each language and four currency pages; a skipped page 0 still
            // advances the progress.
            int total = 1 + LANGUAGES_NUMBER + 4;
            int progress = 0;

            // Write must run first so that HBuffer and every table buffer reflect the current
            // edits.
            Write();
            Com.WriteAll(HBuffer, 0, 0, false, CRC);
            Model.Progress = ++progress * 100 / total;

            if (CRC)
            {
                Com.CheckCRC(PAGE_LENGTH - 2, HBuffer);
            }

            foreach (var language in Languages)
            {
                language.WriteCom();
                Model.Progress = ++progress * 100 / total;
            }            
            // The order is default coins, custom coins, default bills, custom bills.
            WriteCurrencies(D_COINS_PAGE, true, false);
            Model.Progress = ++progress * 100 / total;
            WriteCurrencies(C_COINS_PAGE, true, true);
            Model.Progress = ++progress * 100 / total;
            WriteCurrencies(D_BILLS_PAGE, false, false);
            Model.Progress = ++progress * 100 / total;
            WriteCurrencies(C_BILLS_PAGE, false, true);
            Model.Progress = ++progress * 100 / total;
        }
        public virtual void WriteFile(string fileName, bool update)
        {
            // Each buffer element carries at most 64 bytes, so the 246-byte header becomes chunks
            // of 64, 64, 64 and 54.
            int maxLineLength = 64;

            Write();
            var xml = new XElement("babbel",
                new XAttribute("checkcode", CheckCode),
                new XAttribute("version", Version),
                new XAttribute("type", update?"update":"export"));

            //header
            var xHeader = new XElement("header");
            for(int i = 0; i < HBuffer.Count;i+=maxLineLength)
            {
                int length = (i + maxLineLength > HBuffer.Count) ? HBuffer.Count - i : maxLineLength;
                XElement buffer = new XElement("buffer", Utility.BytesToHex(HBuffer.GetRange(i, length)));
                xHeader.Add(buffer);                
            }
            xml.Add(xHeader);

            //language
            foreach (var lang in Languages)
            {
                var xLang = new XElement("language", new XAttribute("position", lang.Position));
                foreach(var l in lang.Strings)
                {
                    // Each language string becomes its own buffer element, so ReadFile's
                    // concatenation restores the language buffer in order.
                    var xBuf = new XElement("buffer", Utility.BytesToHex(l.Buffer));
                    xLang.Add(xBuf);
                }
                xml.Add(xLang);
            }

            //currency
            foreach(var currency in Currencies)
            {
                XElement xCurrency = new XElement("currency",
                    new XAttribute("position", currency.Position));
                // A table the device lacks, such as bills on layouts with bill page 0, is left out
                // rather than written empty.
                if(currency.CoinsBuffer != null)
                {
                    XElement coins = new XElement("coins");
                    for (int i = 0; i < currency.CoinsBuffer.Count; i += maxLineLength)
                    {
                        int length = (i + maxLineLength > currency.CoinsBuffer.Count) ? currency.CoinsBuffer.Count - i : maxLineLength;
                        XElement buffer = new XElement("buffer", Utility.BytesToHex(currency.CoinsBuffer.GetRange(i, length)));
                        coins.Add(buffer);
                    }
                    xCurrency.Add(coins);
                }
                
                if (currency.BillsBuffer != null)
                {
                    XElement bills = new XElement("bills");
                    for (int i = 0; i < currency.BillsBuffer.Count; i += maxLineLength)
                    {
                        int length = (i + maxLineLength > currency.BillsBuffer.Count) ? currency.BillsBuffer.Count - i : maxLineLength;
                        XElement buffer = new XElement("buffer", Utility.BytesToHex(currency.BillsBuffer.GetRange(i, length)));
                        bills.Add(buffer);
                    }
                    xCurrency.Add(bills);
                }
                xml.Add(xCurrency);

            }

            //#save
            xml.Save(fileName);
        }

        /// <summary>
        /// Reads a page of coin tables and optionally a page of bill tables, cuts both into
        /// CURRENCY_LENGTH records, and pairs record k of each into one Currency.
        /// </summary>
        public void ReadCurrencies(int cpage, int bpage, bool custom)
        {
            int cAddress = cpage * PAGE_LENGTH;
            int bAddress = bpage * PAGE_LENGTH;
            List<byte> bBuffer = null;

            // Requests MAX_CURRENCIES * CURRENCY_LENGTH bytes: 37 * 108 = 3996 for the CMS/LCS
            // layouts, below the CRC at offset 4094 of a 4096-byte page. Page 0 yields an empty
            // list and no currencies.
            List<byte> cBuffer = cpage > 0 ? Com.ReadAll(cpage * PAGE_LENGTH, CURRENCY_LENGTH * MAX_CURRENCIES, true, CRC) : new List<byte>();
            if (cBuffer.Count > 0)
            {
                if (CRC)
                {
                    Com.CheckCRC(cAddress + PAGE_LENGTH - 2, cBuffer);
                }
                else if (cBuffer.Count % CURRENCY_LENGTH > 0)
                {
                    // Without a CRC the only check is that the data forms whole records.
                    throw new BabbelException(BrateviaError.CorruptedData);
                }
            }
            if (bpage > 0)
            {
                bBuffer = Com.ReadAll(bpage * PAGE_LENGTH, CURRENCY_LENGTH * MAX_CURRENCIES, true, CRC);
                if (bBuffer.Count > 0)
                {
                    if (CRC)
                    {
                        Com.CheckCRC(bAddress + PAGE_LENGTH - 2, bBuffer);
                    }
                    else if (bBuffer.Count % CURRENCY_LENGTH > 0)
                    {
                        throw new BabbelException(BrateviaError.CorruptedData);
                    }
                }
            }

            // Custom currencies are numbered after every default one, starting at 38 when
            // MAX_CURRENCIES is 37, while defaults start at 1. Read later matches the header's
            // currency byte against these ids.
            int id = custom ? MAX_CURRENCIES + 1 : 1;
            for (int i = 0; i < cBuffer.Count; i += CURRENCY_LENGTH)
            {
                var cBuf = cBuffer.GetRange(i, CURRENCY_LENGTH);
                List<byte> bBuf = null;
                if (bpage > 0 && bBuffer.Count > 0)
                {
                    // The bill record at the same offset belongs to the same currency.
                    bBuf = bBuffer.GetRange(i, CURRENCY_LENGTH);
                }
                Currencies.Add(new Currency(this, id++, cBuf, bBuf));
            }
        }
        /// <summary>
        /// Packs the IsEnabled flags of units start to start+length-1 into one byte, the first unit
        /// in the top bit. With length 8 and units 0 and 2 enabled this yields 0x80 | 0x20 = 0xA0,
        /// the layout Read decodes.
        /// </summary>
        public byte GetMask(Unit[] units, int start, int length)
        {
            int value = 0;
            for (int i = start; i < start + length; i++)
            {
                if (units[i].IsEnabled)
                {
                    value |= (1 << (length - 1)) >> (i - start);
                }
            }
            return (byte)value;
        }
        /// <summary>
        /// Concatenates the coin or bill buffers of all currencies whose IsCustom matches, in list
        /// order, and writes them at the page; page 0 writes nothing.
        /// </summary>
        public void WriteCurrencies(int page, bool coins, bool custom)
        {
            if (page > 0)
            {
                List<byte> buffer = new List<byte>();
                foreach (var currency in Currencies)
                {
                    if (currency.IsCustom == custom)
                    {
                        buffer.AddRange(coins ? currency.CoinsBuffer : currency.BillsBuffer);
                    }
                }
                Com.WriteAll(buffer, page, page * PAGE_LENGTH, false, CRC);
                if (CRC && buffer.Count > 0)
                {
                    // The CRC is checked only when something was written.
                    Com.CheckCRC(page * PAGE_LENGTH + PAGE_LENGTH - 2, buffer);
                }
            }
        }

        public void SetCredit()
        {
            // CreditMin becomes the larger of the highest coin value and the highest bill value.
            int minCoin = (int)Currency.Coins.Max(x => x.Value);
            int minBill = (int)Currency.Bills.Max(x => x.Value);
            CreditMin = minCoin > minBill ? minCoin : minBill;

            // Default ceiling 65000. All coins below 10 lower it to 650, and any bill of 100000 or
            // more raises it to 6500000, which wins because it is tested last.
            CreditMax = 65000;
            if (Currency.Coins.All(x => x.Value < 10))
            {
                CreditMax = 650;
            }
            if (Currency.Bills.Any(x => x.Value >= 100000))
            {
                CreditMax = 6500000;
            }

            
            // The increment is the smallest active bill value cut to int, or 1 when no bill is
            // active or the cut value falls below 1.
            CreditIncrement = 1;
            if (Currency.ActiveBills.Count() > 0)
            {
                CreditIncrement = (int)Currency.ActiveBills.Min(x => x.Value);
            }
            if (CreditIncrement < 1)
            {
                CreditIncrement = 1;
            }

        }
        /// <summary>
        /// Presence comes from active units. With none active, the matching acceptance flag is
        /// forced off before the credit limits are recomputed.
        /// </summary>
        public void SetCurrency()
        {
            CoinsPresent = Currency.ActiveCoins.Count() > 0;
            BillsPresent = Currency.ActiveBills.Count() > 0;

            if (Currency.ActiveCoins.Count() == 0)
            {
                CoinsEnabled = false;
            }
            if (Currency.ActiveBills.Count() == 0)
            {
                BillsEnabled = false;
            }
            
            SetCredit();
        }
    }  

}
