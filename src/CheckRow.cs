using System.Management;

namespace Galnevan
{
    /// <summary>
    /// A key-value row, with Copy kept apart from Value for the clipboard.
    /// </summary>
    public class CheckRow
    {
        public string Key, Value;
        public int Level;
        public string Copy; // what goes to the clipboard for this row
    }
}
