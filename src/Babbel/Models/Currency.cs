namespace Babbel.Models
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Linq;
    using Babbel.Services;

    /// <summary>
    /// Represents a currency.
    /// </summary>
    public class Currency
    {
        /// <summary>
        /// The channels number.
        /// </summary>
        public const int CHANNELS_NUMBER = 16;

        /// <summary>
        /// The code length.
        /// </summary>
        private const int CODE_LENGTH = 3;

        /// <summary>
        /// The channels index.
        /// </summary>
        private const int CHANNELS_INDEX = 48;

        /// <summary>
        /// The M index.
        /// </summary>
        private const int M100_INDEX = 0x40;

        /// <summary>
        /// The D index.
        /// </summary>
        private const int D100_INDEX = 0x41;

        /// <summary>
        /// The currency ID length.
        /// </summary>
        private const int ID_LENGTH = 2;

        /// <summary>
        /// The currency name length.
        /// </summary>
        private const int NAME_LENGTH = 5;

        /// <summary>
        /// The image index.
        /// </summary>
        private const int IMAGE_INDEX = 0x50;

        /// <summary>
        /// The parent device.
        /// </summary>
        public Device Device;

        /// <summary>
        /// Gets or sets the position of this currency.
        /// </summary>
        public int Position { get; set; }

        /// <summary>
        /// Gets a value indicating whether this is a custom currency.
        /// </summary>
        public bool IsCustom { get { return this.Position > this.Device.MAX_CURRENCIES; } }

        /// <summary>
        /// Gets the coins buffer.
        /// </summary>
        public List<byte> CoinsBuffer { get; }

        /// <summary>
        /// Gets the bills buffer.
        /// </summary>
        public List<byte> BillsBuffer { get; }

        /// <summary>
        /// Gets or sets the coins.
        /// </summary>
        /// <value>
        /// The coins.
        /// </value>
        public Unit[] Coins { get; set; }

        /// <summary>
        /// Gets or sets the bills.
        /// </summary>
        /// <value>
        /// The bills.
        /// </value>
        public Unit[] Bills { get; set; }

        /// <summary>
        /// Gets or sets the image.
        /// </summary>
        /// <value>
        /// The image.
        /// </value>
        public Pixel[] Image { get; set; }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the identifier.
        /// </summary>
        /// <value>
        /// The identifier.
        /// </value>
        public string Id { get; set; }

        /// <summary>
        /// Gets the active coins.
        /// </summary>
        public IEnumerable<Unit> ActiveCoins { get { return this.Coins.Where(x => x.Value > 0); } }

        /// <summary>
        /// Gets the active bills.
        /// </summary>
        public IEnumerable<Unit> ActiveBills { get { return this.Bills.Where(x => x.Value > 0); } }

        /// <summary>
        /// Initializes a new instance of the <see cref="Currency"/> class.
        /// </summary>
        /// <param name="device">The device.</param>
        /// <param name="position">The position.</param>
        /// <param name="coins">The coins buffer.</param>
        /// <param name="bills">The bills buffer.</param>
        public Currency(Device device, int position, List<byte> coins, List<byte> bills)
        {
            // Read rebuilds Coins, Bills, Image, Name and Id from the buffers, so coins must not
            // be null; bills may be.
            this.Device = device;
            this.Position = position;
            this.CoinsBuffer = coins;
            this.BillsBuffer = bills;
            this.Coins = new Unit[CHANNELS_NUMBER];
            this.Bills = new Unit[CHANNELS_NUMBER];

            // Read takes the name, the ID and the image from the coins buffer only.
            this.Read();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Currency"/> class from an XML element.
        /// </summary>
        /// <param name="device">The device.</param>
        /// <param name="xml">The XML element.</param>
        public Currency(Device device, XElement xml)
        {
            this.Device = device;
            // A missing position attribute throws here, before any buffer is read.
            this.Position = int.Parse(xml.Attribute("position").Value);

            var coinsXml = xml.Element("coins");
            if (coinsXml != null)
            {
                // Each child holds hex and is appended in document order, so together they must
                // give the whole coins buffer, codes first. Without the coins element CoinsBuffer
                // stays null and Read throws.
                this.CoinsBuffer = new List<byte>();
                foreach (var coin in coinsXml.Elements())
                {
                    this.CoinsBuffer.AddRange(coin.Value.HexToBytes());
                }
            }

            var billsXml = xml.Element("bills");
            if (billsXml != null)
            {
                // Bills are optional: without the element BillsBuffer stays null and Read gives
                // every bill the all-zero code.
                this.BillsBuffer = new List<byte>();
                foreach (var bill in billsXml.Elements())
                {
                    this.BillsBuffer.AddRange(bill.Value.HexToBytes());
                }
            }

            this.Read();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Currency"/> class.
        /// </summary>
        /// <param name="device">The device.</param>
        /// <param name="position">The position.</param>
        public Currency(Device device, int position)
        {
            this.Device = device;
            this.Position = position;
            this.Coins = new Unit[CHANNELS_NUMBER];
            this.Bills = new Unit[CHANNELS_NUMBER];
            // The all-zero code gives value 0, so a new currency starts with no active coins or
            // bills.
            for (var i = 0; i < CHANNELS_NUMBER; i++)
            {
                var code = "\0\0\0";
                this.Coins[i] = new Unit(i + 1, code) { IsEnabled = true };
                this.Bills[i] = new Unit(i + 1, code) { IsEnabled = true };
            }

            // There are no buffers here, so GetBuffer returns null and Write writes nothing for
            // this currency.
            this.Image = new Pixel[this.Device.ImageX * this.Device.ImageY];

            for (var i = 0; i < this.Image.Length; i++)
            {
                this.Image[i] = new Pixel { IsChecked = false };
            }

            this.Name = "NEW";
            this.Id = "EU";
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Currency"/> class.
        /// </summary>
        /// <param name="currency">The current currency.</param>
        public Currency(Currency currency)
        {
            // Units and pixels are copied one by one, so editing the copy leaves the source
            // unchanged. Device and the buffers are not copied, so Read, Write and IsCustom need
            // them set first.
            this.Position = currency.Position;
            this.Coins = new Unit[CHANNELS_NUMBER];
            this.Bills = new Unit[CHANNELS_NUMBER];
            for (var i = 0; i < CHANNELS_NUMBER; i++)
            {
                this.Coins[i] = new Unit(currency.Coins[i]);
                this.Bills[i] = new Unit(currency.Bills[i]);
            }

            this.Image = new Pixel[currency.Image.Length];
            for (var i = 0; i < this.Image.Length; i++)
            {
                this.Image[i] = new Pixel { IsChecked = currency.Image[i].IsChecked };
            }

            this.Name = currency.Name;
            this.Id = currency.Id;
        }

        /// <summary>
        /// Reads the buffer to the current coins.
        /// </summary>
        public void Read()
        {
            this.Coins = new Unit[CHANNELS_NUMBER];
            this.Bills = new Unit[CHANNELS_NUMBER];

            for (var i = 0; i < CHANNELS_NUMBER; i++)
            {
                // Channel i takes bytes 3i to 3i+2. For example, channel 5 (i = 4) reads bytes 12
                // to 14, and the 16 codes fill bytes 0 to 47.
                var coin = this.CoinsBuffer.GetRange(i * CODE_LENGTH, CODE_LENGTH).BytesToString();
                var bill = this.BillsBuffer != null
                        ? this.BillsBuffer.GetRange(i * CODE_LENGTH, CODE_LENGTH).BytesToString()
                        : "\0\0\0";
                this.Coins[i] = new Unit(i + 1, coin);
                this.Bills[i] = new Unit(i + 1, bill);
            }

            // Each row is one byte at IMAGE_INDEX + y, and the leftmost pixel is the row's highest
            // bit. With ImageX 8, x 0 tests 0x80 and x 7 tests 0x01.
            this.Image = new Pixel[this.Device.ImageX * this.Device.ImageY];
            for (var y = 0; y < this.Device.ImageY; y++)
            {
                for (var x = 0; x < this.Device.ImageX; x++)
                {
                    var pixel = new Pixel
                    {
                        IsChecked = (this.CoinsBuffer[y + IMAGE_INDEX] & ((1 << (this.Device.ImageX - 1)) >> x)) > 0
                    };
                    this.Image[(y * this.Device.ImageX) + x] = pixel;
                }
            }

            // The upper-case copy is the one read back. BytesToString keeps the centering spaces,
            // so " NEW " comes back as it was written.
            this.Name = this.CoinsBuffer.GetRange(this.Device.CurrencyNameUpperIndex, NAME_LENGTH).BytesToString();
            this.Id = this.CoinsBuffer.GetRange(this.Device.CURR_ID_INDEX, ID_LENGTH).BytesToString();
        }

        /// <summary>
        /// Writes the buffer with the current coins information.
        /// </summary>
        public void Write()
        {
            this.GetBuffer(this.Coins, this.CoinsBuffer);
            this.GetBuffer(this.Bills, this.BillsBuffer);
        }

        /// <summary>
        /// Writes the codes, the two flags, the image, the name and the ID into the buffer in
        /// place, and returns it. A null buffer returns null and nothing is written. Coins and
        /// bills buffers both get the image, name and ID.
        /// </summary>
        public List<byte> GetBuffer(Unit[] units, List<byte> buffer)
        {
            if (buffer == null)
            {
                return null;
            }

            // Write the code of the coins and bills.
            for (int k = 0; k < units.Length; k++)
            {
                var u = units[k].GetCode();
                for (var i = 0; i < CODE_LENGTH; i++)
                {
                    // GetCode gives 3 characters for the listed values, and each is stored as one
                    // byte.
                    buffer[(k * CODE_LENGTH) + i] = (byte)u[i];
                }
            }

            // Unused channels (value 0) count as below 10 for this flag but never as 100000 or
            // more. So the second flag is 1 only when all 16 channels hold such values.
            buffer[M100_INDEX] = (byte)(units.All(x => x.Value < 10) ? 1 : 0);
            buffer[D100_INDEX] = (byte)(units.All(x => x.Value >= 100000) ? 1 : 0);

            // Write image
            for (var i = 0; i < this.Device.ImageY; i++)
            {
                var b = 0;
                for (var k = 0; k < this.Device.ImageX; k++)
                {
                    if (this.Image[(i * this.Device.ImageX) + k].IsChecked)
                    {
                        b |= (1 << (this.Device.ImageX - 1)) >> k;
                    }
                }

                // The byte cast keeps 8 bits, so a row holds at most 8 pixels.
                buffer[IMAGE_INDEX + i] = (byte)b;
            }

            // Centered in 5 characters, "NEW" becomes " NEW ", and WriteString fills the sixth
            // byte with 0. The ID takes 4 bytes: "EU" followed by two 0 bytes.
            var name = this.Name.CenterString(NAME_LENGTH);
            Utility.WriteString(buffer, name.ToLower(), this.Device.CurrencyNameLowerIndex, 6);
            Utility.WriteString(buffer, name.ToUpper(), this.Device.CurrencyNameUpperIndex, 6);
            Utility.WriteString(buffer, this.Id, this.Device.CURR_ID_INDEX, 4);

            return buffer;
        }

        public List<byte> GetCoinsBuffer()
        {
            return this.GetBuffer(this.Coins, this.CoinsBuffer);
        }

        public List<byte> GetBillsBuffer()
        {
            return this.GetBuffer(this.Bills, this.BillsBuffer);
        }
    }
}
