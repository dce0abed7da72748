/*
 * Edits one fixed-width string slot. Setting Value writes characters straight into the slot's byte
 * list and raises change notifications for Value and Chars, while Base keeps comparison text that
 * starts as the decoded value.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;


namespace Babbel.Models
{
    public class LanguageString : INotifyPropertyChanged
    {
        #region overwrite
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        public Language Language { get; }
        /// <summary>
        /// After a Value assignment this is Buffer.Count - 1.
        /// </summary>
        public int MaxLength { get { return Chars.Length; } }
        public string Value
        {
            get
            {
                return _value;
            }
            set
            {
                value = value.Substring(0, Math.Min(value.Length, Buffer.Count - 1)); // what the string slot holds
                string v = value.TrimEnd('\0').PadRight(Buffer.Count - 1); // -1 for the terminating byte
                Chars = v.ToCharArray();
                for (int i = 0; i < Buffer.Count - 1; i++)
                {
                    // Bytes below 0x20 keep their value and show as '@', so space padding never
                    // overwrites them; trailing NUL bytes from the device stay in place.
                    if (Buffer[i] < 0x20)
                    {
                        Chars[i] = '@';
                    }
                    else
                    {
                        // The cast keeps the low 8 bits of each character.
                        Buffer[i] = (byte)Chars[i];
                    }
                }

                if(value.Length <= Buffer.Count -1)
                {
                    _value = value;
                }

                NotifyPropertyChanged("Value");
                NotifyPropertyChanged("Chars");
            }
        }
        private string _value = "";
        public char[] Chars { get; set; }
        public List<byte> Buffer { get; set; }
        public string Base { get; set; }

        public LanguageString(Language language, List<byte> buffer)
        {
            Language = language;
            Buffer = buffer;

            // initializing the object to value from buffer
            string value = "";
            for (int i = 0; i < buffer.Count; i++)
            {
                value += ((char)buffer[i]).ToString();
            }
            // Each byte becomes one character. Trailing NULs and spaces are trimmed for display,
            // then the setter writes the value back into the bytes.
            Value = value.TrimEnd('\0').TrimEnd();
            Base = Value;
        }

        public LanguageString(Language language, LanguageString l)
        {
            Language = language;
            // The byte list is copied, so edits do not reach the source string's buffer.
            Buffer = new List<byte>(l.Buffer);
            string value = "";
            for (int i = 0; i < Buffer.Count; i++)
            {
                value += ((char)Buffer[i]).ToString();
            }
            Value = value.TrimEnd('\0').TrimEnd();
            Base = Value;
        }

        public void NotifyPropertyChanged(String propName)
        {
            if (this.PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propName));

        }
    }
}
