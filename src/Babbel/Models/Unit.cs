/*
 * Holds a channel number, an enabled flag and a decimal value that converts to and from a
 * three-character code. GetValue parses codes such as ".25", "2K5", "10K" or "M25" into a value
 * and stores it in Value. GetCode writes Value back in the same forms. The constructor that takes
 * a code leaves IsEnabled false, and the copy constructor copies all three properties.
 */
using System;
using System.Globalization;

namespace Babbel.Models
{
    public class Unit
    {
        public int Channel { get; set; }
        public decimal Value { get; set; }
        public bool IsEnabled { get; set; }
        public Unit(int channel, string code)
        {
            // GetValue already assigns Value itself, so this line stores the same result a second
            // time.
            Value = GetValue(code);
            Channel = channel;
        }
        public Unit(Unit unit)
        {
            Channel = unit.Channel;
            Value = unit.Value;
            IsEnabled = unit.IsEnabled;
        }
        public decimal GetValue(string code)
        {
            // Any failure while indexing or parsing sets Value to zero instead of throwing. This
            // covers a null code, an empty or too-short code, and non-digit characters.
            try
            {
                // A leading dot means the next two digits are hundredths, so ".25" becomes 0.25.
                if (code[0] == '.')
                {
                    Value = Decimal.Parse("0." + code.Substring(1, 2), CultureInfo.InvariantCulture);
                    return Value;
                }
                else if (code[0] == 'M')
                {
                    // The two digits after 'M' count tens of thousands, so "M25" gives 25 × 10000
                    // = 250000.
                    Value = Decimal.Parse(code.Substring(1, 2)) * 10000;
                    return Value;
                }
                else
                {
                    // A 'K' in the middle splits thousands from hundreds, so "2K5" gives 2 × 1000
                    // + 5 × 100 = 2500.
                    if (code[1] == 'K')
                    {
                        Value = Decimal.Parse(code[0].ToString()) * 1000 + Decimal.Parse(code[2].ToString()) * 100;
                        return Value;
                    }
                    else if (code[2] == 'K')
                    {
                        // A trailing 'K' multiplies the two leading digits by 1000, so "25K" gives
                        // 25000.
                        Value = Decimal.Parse(code.Substring(0, 2)) * 1000;
                        return Value;
                    }
                    else
                    {
                        // Plain digits are read as they stand, so "050" gives 50. This branch
                        // falls through to the final return.
                        Value = Decimal.Parse(code);
                    }
                }
            }
            catch { Value = Decimal.Zero; }
            return Value;
        }
        public string GetCode()
        {
            // Matching is by decimal equality, so 1 and 1.0M hit the same case.
            switch (Value)
            {
                // A zero value gives three NUL characters rather than digits.
                case 0: return "\0\0\0";
                case 0.01M: return ".01";
                case 0.02M: return ".02";
                case 0.05M: return ".05";
                case 0.1M: return ".10";
                case 0.2M: return ".20";
                case 0.25M: return ".25";
                case 0.5M: return ".50";
                case 1.0M: return "001";
                case 2.0M: return "002";
                case 5.0M: return "005";
                case 10.0M: return "010";
                case 20.0M: return "020";
                case 25.0M: return "025";
                case 50.0M: return "050";
                case 100.0M: return "100";
                case 200.0M: return "200";
                case 250.0M: return "250";
                case 500.0M: return "500";
                case 1000.0M: return "1K0";
                case 2000.0M: return "2K0";
                case 2500.0M: return "2K5";
                case 5000.0M: return "5K0";
                case 10000.0M: return "10K";
                case 20000.0M: return "20K";
                case 25000.0M: return "25K";
                case 50000.0M: return "50K";
                case 100000.0M: return "M10";
                case 200000.0M: return "M20";
                case 250000.0M: return "M25";
                case 500000.0M: return "M50";
                default:
                    // the other values in the forms that GetValue reads
                    int value = (int)Value;
                    // The int cast drops fractions from 1 upward, so 7.5 gives "007". Other values
                    // map as follows: 0.3 gives ".30", 3500 gives "3K5", 30000 gives "30K" and
                    // 300000 gives "M30".
                    return Value < 1 ? Value.ToString(".00", CultureInfo.InvariantCulture)
                        : Value < 1000 ? value.ToString("000")
                        : Value < 10000 ? value / 1000 + "K" + value / 100 % 10
                        : Value < 100000 ? value / 1000 + "K"
                        : "M" + value / 10000;
            }
        }
    }
}
