/*
 * Pairs a display string with either a Guid or a string key; ToString returns the display value,
 * so list controls show it while code reads guid or key.
 */
using System;

namespace SelraNex
{
    public class ComboBoxItem
    {
        public Guid guid;

        public string key;
        public string value;
        public ComboBoxItem(Guid guid, string value)
        {
            this.guid = guid;
            this.value = value;
        }
        public ComboBoxItem(string key, string value)
        {
            this.key = key;
            this.value = value;
        }
        public override string ToString()
        {
            return value;
        }
    }
}
