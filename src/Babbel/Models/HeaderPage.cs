/*
 * Holds a raw block of bytes starting at Position times the device page length, filled either by
 * one serial read of Length bytes or by joining hex text from XML child elements.
 */
using Babbel.SerialComunication;
using System.Collections.Generic;
using System.Xml.Linq;

namespace Babbel.Models
{
    public class HeaderPage
    {
        public Device Device { get; }
        public List<byte> Buffer { get; set; }
        public int Position { get; }
        public int Length { get; }
        /// <summary>
        /// Position 2 with 0x1000-byte pages starts at 0x2000.
        /// </summary>
        public int Address { get { return Position * Device.PAGE_LENGTH; } }

        public HeaderPage(Device device, int position, int length)
        {
            Device = device;
            Position = position;
            Length = length;
        }

        public void ReadCom(SerialCom com)
        {
            Buffer = com.ReadAll(Address, Length, false, Device.CRC);
        }

        public void ReadFile(XElement xml)
        {
            Buffer = new List<byte>();
            foreach (var item in xml.Elements())
            {
                Buffer.AddRange(Services.Utility.HexToBytes(item.Value));
            }
        }
    }
}
