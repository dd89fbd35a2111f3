/*
 * Builds three fixed lists of value and label pairs for select boxes; in each list a value of 0
 * gets the label Unlimited.
 */
namespace RadZen.Common.UI
{
    /// <summary>Choices of the DICOM server performance settings (0 = unlimited; buffer sizes in bytes).</summary>
    public class ConfigurationSelectItems
    {
        public IEnumerable<KeyValuePair<int, string>> MaxClientsItems { get; } =
            new[] { 0, 1, 2, 3, 4, 5, 10, 15, 20, 25, 50, 100 }.Select(n => Item(n, n.ToString())).ToList();

        public IEnumerable<KeyValuePair<int, string>> MaxBufferSizeItems { get; } =
            Enumerable.Range(10, 15).Select(power => 1 << power)
                .Select(bytes => Item(bytes, bytes < 1 << 20 ? $"{bytes >> 10} KB" : $"{bytes >> 20} MB")).ToList();

        public IEnumerable<KeyValuePair<int, string>> MaxPDVsPerPDUItems { get; } =
            new[] { 0, 1, 2, 4, 8, 16, 32, 64 }.Select(n => Item(n, n.ToString())).ToList();

        private static KeyValuePair<int, string> Item(int value, string text) =>
            new(value, value == 0 ? "Unlimited" : text);
    }
}
