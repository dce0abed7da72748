/*
 * Holds one language's two-page block. The raw buffer comes over serial or from hex XML, Read
 * splits it into fixed-width LanguageString slots, and Write reassembles it from those slots
 * before WriteCom sends it back. The constructors cover an empty slot, parsing a given buffer, a
 * full copy, and a new language derived from an original that also becomes its BaseLanguage.
 */
using Babbel.SerialComunication;
using System.Collections.Generic;
using System.Xml.Linq;

namespace Babbel.Models
{
    public class Language
    {
        public Device Device { get; }
        public int Position { get; }
        /// <summary>
        /// Each language spans two pages: position 1 uses page 1 and position 2 page 3, so with
        /// 0x1000-byte pages position 3 starts at 0x5000.
        /// </summary>
        public int Page { get { return Position * 2 - 1; } }
        public int Address { get { return Page * Device.PAGE_LENGTH; } }
        /// <summary>
        /// Positions above D_LANG_NUMBER are custom, such as 7 to 10 when there are six defaults.
        /// </summary>
        public bool IsCustom { get { return Position > Device.D_LANG_NUMBER; } }
        public List<byte> Buffer { get; set; }
        public string Name { get; set; }
        public bool IsSelected { get; set; }
        public Language BaseLanguage { get; set; }
        public List<LanguageString> Strings { get; set; }

        public Language(Device device, int index)
        {
            Device = device;
            Position = index + 1;
        }

        public Language(Device device, int index, List<byte> buffer)
        {
            Device = device;
            Position = index + 1;
            Buffer = buffer;
            Strings = new List<LanguageString>();
            for (int i = 0; i < buffer.Count; i += Device.STRING_LENGTH)
            {
                List<byte> b = buffer.GetRange(i, Device.STRING_LENGTH);
                Strings.Add(new LanguageString(this, b));
            }
        }

        public Language(Device device, Language language)
        {
            Device = device;
            Position = language.Position;
            Name = language.Name;
            IsSelected = language.IsSelected;
            BaseLanguage = language.BaseLanguage;
            Strings = new List<LanguageString>();            
            foreach (var l in language.Strings)
            {
                Strings.Add(new LanguageString(this, l));
            }
            Buffer = new List<byte>(language.Buffer);
        }
        public Language(int position, Language original)
        {
            Device = original.Device;
            Position = position;
            // The original becomes the base and its strings are copied, so edits here do not touch
            // it.
            BaseLanguage = original;

            Name = "NO_NAME";
            Buffer = new List<byte>(original.Buffer);
            Strings = new List<LanguageString>();

            foreach (var l in BaseLanguage.Strings)
            {
                Strings.Add(new LanguageString(this, l));
            }
        }
        public void CopyBaseLanguage()
        {
            for (int i = 0; i < Strings.Count; i++)
            {
                // Pairs strings by index, so the base must have at least as many strings.
                Strings[i].Base = BaseLanguage.Strings[i].Value;
            }
        }

        public void ReadCom()
        {
            int count = Device.LanguageLength;
            // A LanguageLength of 0 reads the full two pages; the CRC is expected in the last two
            // bytes of the second page.
            Buffer = Device.Com.ReadAll(Address, count==0? 2* Device.PAGE_LENGTH:count, count == 0, Device.CRC);
            if (Buffer.Count > 0 && Device.CRC)
            {
                Device.Com.CheckCRC(Address + (Device.PAGE_LENGTH * 2) - 2, Buffer);
            }
            Read();
        }

        public void ReadFile(XElement xml)
        {
            Buffer = new List<byte>();
            foreach (var item in xml.Elements())
            {
                Buffer.AddRange(Services.Utility.HexToBytes(item.Value));
            }
            Read();
        }

        public void Read()
        {
            Strings = new List<LanguageString>();
            // GetRange needs the buffer length to be a whole multiple of STRING_LENGTH; a
            // remainder throws.
            for (int i = 0; i < Buffer.Count; i += Device.STRING_LENGTH)
            {
                List<byte> b = Buffer.GetRange(i, Device.STRING_LENGTH);
                Strings.Add(new LanguageString(this,b));
            }
        }
        public void Write()
        {
            // Cleared and refilled from the strings, so the slot bytes edited through Value are
            // what gets written.
            Buffer.Clear();
            foreach (var s in Strings)
            {
                Buffer.AddRange(s.Buffer);
            }
        }

        public void WriteCom()
        {
            Device.Com.WriteAll(Buffer, Page, Address, true, Device.CRC);
            if (Buffer.Count > 0 && Device.CRC)
            {
                Device.Com.CheckCRC(Address + (Device.PAGE_LENGTH * 2) - 2, Buffer);
            }
        }

        /// <summary>
        /// Returns the same bytes as Write, but in a new list that leaves Buffer unchanged.
        /// </summary>
        public List<byte> GetBuffer()
        {
            List<byte> buffer = new List<byte>();
            foreach (var i in Strings)
            {
                buffer.AddRange(i.Buffer);
            }
            return buffer;
        }

        public void Delete()
        {
            Buffer.Clear();
            Strings.Clear();
            Name = "NO_NAME";
            IsSelected = false;
        }
    }
}
